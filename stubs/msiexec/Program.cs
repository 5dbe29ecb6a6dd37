// Stand-in for Windows Installer's msiexec.exe, which only Windows has. It takes
// [/passive] /i "package": it exits 0 after reading the package and saying what it installed,
// 1619 when the package can't be read and 1639 when no package is given.
using System;
using System.IO;

namespace MsiExec
{
    internal static class Program
    {
        private const int invalidCommandLine = 1639;
        private const int packageOpenFailed = 1619;

        private static int Main(string[] args)
        {
            int install = Array.IndexOf(args, "/i");
            if (install < 0 || install + 1 >= args.Length)
            {
                Console.WriteLine("msiexec: no package given.");
                return invalidCommandLine;
            }
            string package = args[install + 1];
            try
            {
                File.ReadAllBytes(package);
            }
            catch (Exception e)
            {
                Console.WriteLine("msiexec: can't open package \"{0}\": {1}", package, e.Message);
                return packageOpenFailed;
            }
            Console.WriteLine("msiexec: installed \"{0}\".", package);
            return 0;
        }
    }
}
