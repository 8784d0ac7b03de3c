// Stand-in Spira server (console): mono SpiraStub.exe <port> <seed file>
using System;
using System.Threading;

namespace SpiraStub
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            SpiraServer server = SpiraServer.Start(int.Parse(args[0]), args[1]);
            Console.WriteLine("Spira stand-in listening at " + server.ServiceUrl);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
