/*
 * Runs a call that shows a modal dialog, and from a Windows Forms timer, which the dialog's
 * message loop keeps ticking, answers the first modal open form and records its caption.
 */
using System;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    /// <summary>
    /// Answers the message box that a call shows, as a user would, and tells its caption.
    /// </summary>
    static class MessageBoxes
    {
        public static string Answer(DialogResult answer, Action call)
        {
            string caption = null;
            Timer timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                foreach (Form f in Application.OpenForms)
                {
                    if (f.Modal)
                    {
                        // Stopping first keeps later ticks from answering another dialog the call
                        // shows.
                        timer.Stop();
                        caption = f.Text;
                        f.DialogResult = answer;
                        return;
                    }
                }
            };
            timer.Start();
            call();
            timer.Dispose();
            // Null if no modal form appeared before the call returned.
            return caption;
        }
    }
}
