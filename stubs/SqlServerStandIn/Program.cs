// Stand-in for SQL Server, for the tests only: starts TdsServer from the command line.
// dotnet run --project stubs/SqlServerStandIn -- --port 14330 --user sa --password secret
//     --instance SLABS --database Slabs50=Schema/Common.sql+Schema/Slabs50.sql --database Slabs61=Schema/Common.sql+Schema/Slabs61.sql
using SqlServerStandIn;

var options = args.Select((arg, i) => (arg, i)).Where(a => a.arg.StartsWith("--") && a.i + 1 < args.Length).Select(a => (Name: a.arg[2..], Value: args[a.i + 1])).ToList();
string Option(string name, string fallback) => options.LastOrDefault(o => o.Name == name).Value ?? fallback;

using var server = new TdsServer(Option("folder", Path.Combine(Path.GetTempPath(), "sqlserver-standin")), Option("user", "sa"), Option("password", "standin"));
foreach (var (_, value) in options.Where(o => o.Name == "database"))
{
    var parts = value.Split('=', 2);
    server.AddDatabase(parts[0], string.Concat(parts[1].Split('+').Select(File.ReadAllText)));
}
server.Start(int.Parse(Option("port", "14330")), Option("instance", null));
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1,{server.Port}");
Console.In.ReadToEnd();
