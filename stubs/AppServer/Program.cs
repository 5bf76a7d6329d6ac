// Stand-in for the application server: `dotnet run --project stubs/AppServer -- PORT` listens on
// 127.0.0.1:PORT until the process is stopped.
using System;
using System.Threading;

namespace AppServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var host = new AppServerHost(int.Parse(args[0]));
            host.Start();
            Console.WriteLine("Servidor de aplicaciones (stand-in) en 127.0.0.1:" + host.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
