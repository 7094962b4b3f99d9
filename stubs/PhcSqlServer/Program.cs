// Stand-in for Microsoft SQL Server (the PHC database) for local runs and tests; not part of the product.
// Usage: dotnet run --project stubs/PhcSqlServer [-- --port N] [--settings FILE]
using PhcSqlServer;

var settings = PhcSqlServerSettings.Load(args);
await using var host = PhcSqlServerHost.Start(settings);
Console.WriteLine($"PhcSqlServer (substituto do SQL Server) em 127.0.0.1,{host.Port}, base de dados {settings.Database}.");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.TrySetResult();
await stop.Task;
