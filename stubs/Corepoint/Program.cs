// Stand-in for the integration engine: the program. Corepoint.exe --port N [--data FILE] listens on
// 127.0.0.1 until it is stopped.
using System;
using System.Threading;

namespace Corepoint
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 0;
            string data = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port")
                {
                    port = int.Parse(args[i + 1]);
                }
                else if (args[i] == "--data")
                {
                    data = args[i + 1];
                }
            }
            if (port == 0)
            {
                Console.Error.WriteLine("usage: Corepoint.exe --port N [--data FILE]");
                return 2;
            }
            using (CorepointServer server = new CorepointServer(port))
            {
                if (data != null)
                {
                    server.LoadData(data);
                }
                Console.WriteLine("Corepoint stand-in listening on " + server.Url);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
