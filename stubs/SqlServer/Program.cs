// Stand-in for Microsoft SQL Server: starts the TDS listener of TdsServer on 127.0.0.1.
// Usage: dotnet run --project stubs/SqlServer -- <port, 0 for any free one> <SQLite database file>
using System;
using System.Threading;

namespace Stubs.SqlServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length != 2 || !int.TryParse(args[0], out var port))
            {
                Console.Error.WriteLine("usage: SqlServer <port> <database file>");
                Environment.Exit(2);
                return;
            }
            using (var server = new TdsServer(port, args[1]))
            {
                Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{server.Port}, database {args[1]}");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
