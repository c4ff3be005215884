using DLLNFE;
using System;
using System.IO;

namespace AssinarRPS
{
    /// <summary>
    /// Does a COM client's part: AssinarRPS.exe SERIAL ARQUIVO.xml TAG prints what AssinarRPS returns.
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            IRPS rps = new RPS();
            Console.WriteLine(rps.AssinarRPS(args[0], File.ReadAllText(args[1]), args[2]));
        }
    }
}
