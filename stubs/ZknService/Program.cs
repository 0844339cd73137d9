// Stand-in for the StUF-ZKN 0310 case system that the plug-in talks to.
using System;
using System.Threading;

namespace ZknService
{
    /// <summary>
    /// Serves the case system on the loopback prefix given as argument until the process is stopped.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8080/";
            ZknServer server = new ZknServer(prefix);
            server.Start();
            Console.WriteLine("ZknService listening on " + prefix + " (Ctrl+C stops it)");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
