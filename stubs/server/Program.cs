// Stand-in for the maker's book-cloud API server (stubs/server): command line.
// mono BookCloudServer.exe <port> [dataDir]   (dataDir defaults to the "data" folder beside the program)
using System;
using System.Threading;

namespace BookCloud
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port;
            if (args.Length < 1 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("usage: mono BookCloudServer.exe <port> [dataDir]");
                return 1;
            }
            var server = new BookCloudServer(args.Length > 1 ? args[1] : null);
            server.Start(port);
            Console.WriteLine("Book-cloud stand-in listening; client ServerUrl: " + server.ApiUrl);
            new ManualResetEvent(false).WaitOne();
            return 0;
        }
    }
}
