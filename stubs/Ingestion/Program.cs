using System;
using System.Threading;

namespace Ingestion
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: Ingestion http://127.0.0.1:<port>/");
                return 1;
            }
            using var server = new IngestionServer(args[0]);
            server.Start();
            Console.WriteLine("ingestion stand-in listening on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
