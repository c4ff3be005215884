using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace Security.Tests
{
    /// <summary>
    /// Puts the test certificates and their keys into a "MY" store of the test run's own, the
    /// way README does it by hand, before anything in the process opens a store.
    /// </summary>
    static class TestStore
    {
        public static readonly X509Certificate2 Valid;
        public static readonly X509Certificate2 Expired;

        static TestStore()
        {
            string config = Path.Combine(Path.GetTempPath(), "security-tests-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
            foreach (string pfx in new[] { "valido.pfx", "expirado.pfx" })
            {
                Run("certmgr", "-add -c -p teste My " + Pfx(pfx));
                Run("certmgr", "-importKey -c -p teste My " + Pfx(pfx));
            }
            Run("ln", "-s My " + Path.Combine(config, ".mono", "certs", "MY"));
            Valid = new X509Certificate2(Pfx("valido.pfx"), "teste");
            Expired = new X509Certificate2(Pfx("expirado.pfx"), "teste");
        }

        static string Pfx(string name)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Certificados", name);
        }

        static void Run(string file, string arguments)
        {
            Process p = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            if (p.ExitCode != 0) throw new InvalidOperationException(file + " " + arguments);
        }
    }
}
