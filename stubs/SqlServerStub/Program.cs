// Stand-in for Microsoft SQL Server, which can't be had on this machine: a small TDS 7.4 server
// that speaks the part of the protocol System.Data.SqlClient uses with the program's connection strings
// (SQL Server authentication, no encryption, no MARS) and runs every statement for real on SQLite,
// one SQLite file per database in the data folder. It is not part of the program.
using System;
using System.Threading;

namespace SqlServerStub
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            int port = 1433;
            string data = "data", login = null, password = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--data": data = args[i + 1]; break;
                    case "--login": login = args[i + 1]; break;
                    case "--password": password = args[i + 1]; break;
                    default: return Usage();
                }
            }
            if (login == null || password == null) return Usage();

            var server = new TdsServer(port, data, login, password);
            server.Start();
            Console.WriteLine($"SqlServerStub: 127.0.0.1:{server.Port}, data: {data}, login: {login}");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        private static int Usage()
        {
            Console.Error.WriteLine("usage: SqlServerStub.exe --port 1433 --data <folder> --login <login> --password <password>");
            return 2;
        }
    }
}
