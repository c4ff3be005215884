/*
 * Drives CertApplicationContext directly to check three things: the tray icon it raises at start,
 * double-clicks that bring back the hidden main view, and the close entry's confirmation, which
 * either keeps the program running or ends it. Each test builds its own context and disposes the
 * tray icon, so no icon is left behind in the notification area.
 */
using EMCERTORIGEM;
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Security.Tests
{
    public class CertApplicationContextTests
    {
        /// <summary>
        /// NotifyIcon has no public way to raise DoubleClick, so this calls its non-public
        /// OnDoubleClick through reflection and runs the handlers a real double-click would.
        /// </summary>
        static void DoubleClick(NotifyIcon icon)
        {
            typeof(NotifyIcon).GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(icon, new object[] { EventArgs.Empty });
        }

        [Fact]
        public void StartShowsOnlyTheTrayIcon()
        {
            CertApplicationContext context = new CertApplicationContext();
            Assert.True(context.TrayIcon.Visible);
            Assert.Equal("Emissor de Certificado de Origem Pelvatia", context.TrayIcon.Text);
            Assert.NotNull(context.TrayIcon.Icon);
            Assert.False(context.FMainView.Visible);
            // Start announces itself through a separate visible form with this title, while
            // FMainView stays hidden.
            Assert.Contains(Application.OpenForms.Cast<Form>(), f => f.Visible && f.Text == "Emissor de Certificado de Origem PelvatiaSP Iniciado");
            context.TrayIcon.Dispose();
        }

        [Fact]
        public void DoubleClickShowsTheMainViewAgainAfterMinimizeAndClose()
        {
            CertApplicationContext context = new CertApplicationContext();
            DoubleClick(context.TrayIcon);
            Assert.True(context.FMainView.Visible);
            context.FMainView.WindowState = FormWindowState.Minimized;
            DoubleClick(context.TrayIcon);
            // A double-click must also restore a minimized window to Normal, not only make it
            // visible.
            Assert.Equal(FormWindowState.Normal, context.FMainView.WindowState);
            context.FMainView.Close();
            // Closing only hides the main view, because the same FMainView instance is shown again
            // by the next double-click.
            Assert.False(context.FMainView.Visible);
            DoubleClick(context.TrayIcon);
            Assert.True(context.FMainView.Visible);
            context.FMainView.Hide();
            context.TrayIcon.Dispose();
        }

        [Fact]
        public void CloseAnsweredNoKeepsRunning()
        {
            CertApplicationContext context = new CertApplicationContext();
            bool ended = false;
            context.ThreadExit += (s, e) => ended = true;
            // Items[0] is the close entry, and the box it raises is answered No.
            string caption = MessageBoxes.Answer(DialogResult.No, () => context.TrayIcon.ContextMenuStrip.Items[0].PerformClick());
            Assert.Equal("Certificado de Origem PelvatiaSP", caption);
            Assert.False(ended);
            Assert.True(context.TrayIcon.Visible);
            context.TrayIcon.Dispose();
        }

        [Fact]
        public void CloseAnsweredYesEndsTheProgram()
        {
            CertApplicationContext context = new CertApplicationContext();
            Timer timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                MessageBoxes.Answer(DialogResult.Yes, () => context.TrayIcon.ContextMenuStrip.Items[0].PerformClick());
            };
            timer.Start();
            // Application.Run blocks until the context exits its thread, so the click must come
            // from a timer inside the running loop. If Yes did not end the context, this call
            // would never return.
            Application.Run(context);
            Assert.False(context.TrayIcon.Visible);
        }
    }
}
