// Stand-in YouTrack server (console): mono YouTrackStub.exe <port> <seed file>
using System;
using System.Threading;

namespace YouTrackStub
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            YouTrackServer server = YouTrackServer.Start(int.Parse(args[0]), args[1]);
            Console.WriteLine("YouTrack stand-in listening at " + server.BaseUrl);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
