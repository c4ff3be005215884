using System.Runtime.InteropServices;

namespace DLLNFE
{
    /// <summary>
    /// The COM interface of RPS.
    /// </summary>
    [Guid("D0E73778-3683-4ACC-B84E-D0A3FBB6AD60")]
    public interface IRPS
    {
        string RemoveControlCharacters(string inString);

        string AssinarRPS(string serial, string _AXML, string _ATag);
    }
}
