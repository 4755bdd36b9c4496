// Stand-in for SQL Server: dotnet run --project stubs/SqlServer -- <schema.sql> <port>
int port = new SqlServer.TdsServer(args[0]).Start(int.Parse(args[1]));
Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + port);
Thread.Sleep(Timeout.Infinite);
