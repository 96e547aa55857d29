// Starts the vStrips hub stand-in (HubServer.cs): Hub.exe [prefix [data folder]].
using System;
using System.Threading;

namespace Hub
{
    static class Program
    {
        static void Main(string[] args)
        {
            var prefix = args.Length > 0 ? args[0] : "http://localhost:8800/";
            var folder = args.Length > 1 ? args[1] : "hubdata";

            new HubServer(prefix, folder).Start();
            Console.WriteLine("Hub stand-in on " + prefix + " with its data in " + folder);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
