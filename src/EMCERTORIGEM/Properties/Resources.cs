/*
 * Builds a new Icon from the embedded favicon2.ico manifest stream on every read.
 */
using System.Drawing;

namespace EMCERTORIGEM.Properties
{
    internal static class Resources
    {
        internal static Icon favicon2
        {
            get { return new Icon(typeof(Resources).Assembly.GetManifestResourceStream("EMCERTORIGEM.favicon2.ico")); }
        }
    }
}
