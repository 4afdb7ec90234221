// Starts the stand-ins that the tests use in place of servers that can't be had here:
// Program <sqlPort> [<arcgisPort>], both on 127.0.0.1. It runs until it is stopped.
using System;
using System.Threading;

namespace Stubs
{
    public class Program
    {
        public static void Main(string[] args)
        {
            new SqlServerStub(int.Parse(args[0])).Start();
            Console.WriteLine("SQL Server stand-in on 127.0.0.1:" + args[0]);
            if (args.Length > 1)
            {
                new ArcGISStub(int.Parse(args[1])).Start();
                Console.WriteLine("ArcGIS Server stand-in on 127.0.0.1:" + args[1]);
            }
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
