/*
 * Starts the message loop on a CertApplicationContext rather than a form.
 */
using System;
using System.Windows.Forms;

namespace EMCERTORIGEM
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new CertApplicationContext());
        }
    }
}
