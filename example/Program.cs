/*
 * Starts the host from the KSP root and scenario arguments, then runs commands read from standard
 * input. It exits with 2 when arguments are missing, otherwise 0 even if commands failed.
 */
using System;

namespace Example
{
    // dotnet run --project example -- <KSP root> <scenario.cfg> < <commands>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: Example <KSP root> <scenario.cfg> < commands");
                return 2;
            }
            Host host = Host.Start(args[0], args[1]);
            host.RunCommands(Console.In);
            return 0;
        }
    }
}
