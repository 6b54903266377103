/*
 * Runs one of two command-line modes. "find" prints each address returned by the mDNS finder, one
 * per line. "update" unpacks a firmware archive, prints the four component versions read from it,
 * and then serves the unpacked folder over HTTP on the given port. Any other argument count or
 * verb prints usage and returns 1.
 */
using cytelio.Finder;
using cytelio.Finder.Updating;
using System;
using System.Net;

namespace cytelio
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length == 1 && args[0] == "find")
            {
                foreach (IPAddress address in new MdnsRpsFinder().FindMdnsLxiDevices())
                {
                    Console.WriteLine(address);
                }
                return 0;
            }

            if (args.Length == 3 && args[0] == "update")
            {
                UpdateArchiveProcessor processor = new UpdateArchiveProcessor();
                // The version properties are printed only after this call succeeds; on false the
                // program exits with 1 before any server is started.
                if (!processor.UnzipArchive(args[1]))
                {
                    Console.Error.WriteLine("The update archive {0} could not be read.", args[1]);
                    return 1;
                }

                Console.WriteLine("RPS: {0}", processor.RpsUpdateFileVersion);
                Console.WriteLine("MSX: {0}", processor.MsxUpdateFileVersion);
                Console.WriteLine("FPGA: {0}", processor.MsxFpgaUpdateFileVersion);
                Console.WriteLine("IO board: {0}", processor.MsxIoxUpdateFileVersion);
                Console.WriteLine("Serving {0} on port {1}; Ctrl+C stops.", UpdateArchiveProcessor.folderPath, args[2]);
                // A port that is not a number makes int.Parse throw here, after the versions are
                // already printed, rather than falling through to the usage message.
                new HttpServer(int.Parse(args[2])).listen();
                return 0;
            }

            Console.Error.WriteLine("Usage: cytelio.exe find | update <archive.zip> <port>");
            return 1;
        }
    }
}
