/*
 * Runs the program as a system tray icon instead of a main window. The constructor builds the icon
 * and its one-item menu, shows a three-second balloon tip and creates MainView without showing it.
 * Double-clicking the icon restores and shows that view. Closing from the menu asks for
 * confirmation first, and on application exit the icon is hidden so it does not stay in the tray.
 */
using EMCERTORIGEM.Properties;
using System;
using System.Windows.Forms;

namespace EMCERTORIGEM
{
    public class CertApplicationContext : ApplicationContext
    {
        public MainView FMainView;

        //Menu do system tray (baixo a direita)
        public NotifyIcon TrayIcon;
        private ContextMenuStrip TrayIconContextMenu;
        private ToolStripMenuItem CloseMenuItem;

        public CertApplicationContext()
        {
            Application.ApplicationExit += new EventHandler(this.OnApplicationExit);
            InitializeComponent();
            this.TrayIcon.Visible = true;
            this.TrayIcon.ShowBalloonTip(3000);
            // The view is created here but first shown only on double-click.
            FMainView = new MainView();
        }
        private void InitializeComponent()
        {
            //  Instancia componentes de tela
            this.TrayIcon = new NotifyIcon();
            this.TrayIconContextMenu = new ContextMenuStrip();
            this.CloseMenuItem = new ToolStripMenuItem();

            // O ícone do tray icon
            this.TrayIcon.BalloonTipIcon = ToolTipIcon.Info;
            this.TrayIcon.BalloonTipText = "Emissor de Certificado de Origem PelvatiaSP Iniciado";
            this.TrayIcon.BalloonTipTitle = "Emissor de Certificado de Origem PelvatiaSP";
            this.TrayIcon.Text = "Emissor de Certificado de Origem Pelvatia";
            this.TrayIcon.Icon = Resources.favicon2;

            // Ao clicar duas vezes no ícone
            this.TrayIcon.DoubleClick += new EventHandler(this.TrayIcon_DoubleClick);

            // Opções do menu ao clicar com o botão direito no ícone
            this.TrayIconContextMenu.SuspendLayout();
            this.TrayIconContextMenu.Items.AddRange(
                    new System.Windows.Forms.ToolStripItem[] { this.CloseMenuItem });
            this.TrayIconContextMenu.Name = "TrayIconContextMenu";
            this.TrayIconContextMenu.Size = new System.Drawing.Size(153, 70);

            // Opções do menu
            this.CloseMenuItem.Name = "CloseMenuItem";
            this.CloseMenuItem.Size = new System.Drawing.Size(152, 22);
            this.CloseMenuItem.Text = "Fechar Emissor Certificado de Origem PelvatiaSP";
            this.CloseMenuItem.Click += new EventHandler(this.CloseMenuItem_Click);

            this.TrayIconContextMenu.ResumeLayout(false);
            this.TrayIcon.ContextMenuStrip = this.TrayIconContextMenu;
        }

        private void OnApplicationExit(object sender, EventArgs e)
        {
            this.TrayIcon.Visible = false;
        }

        //Ao clicar duas vezes no ícone do tray
        private void TrayIcon_DoubleClick(object sender, EventArgs e)
        {
            // Restoring the window state first brings back a view that was left minimized.
            FMainView.WindowState = FormWindowState.Normal;
            FMainView.Show();
        }

        private void CloseMenuItem_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show("Deseja realmente fechar o Certificado de Origem PelvatiaSP?", "Certificado de Origem PelvatiaSP", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
            {
                Application.ExitThread();
            }
        }
    }
}
