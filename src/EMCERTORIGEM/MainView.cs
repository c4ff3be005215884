using System.Windows.Forms;

namespace EMCERTORIGEM
{
    /// <summary>
    /// The context shows this same instance on every double-click, so a close by the user only
    /// hides it.
    /// </summary>
    public class MainView : Form
    {
        public MainView()
        {
            this.Text = "Emissor de Certificado de Origem PelvatiaSP";
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                this.Hide();
            }
            base.OnFormClosing(e);
        }
    }
}
