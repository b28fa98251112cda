// Stands in for EldaNex's web service, which cannot be had here: runs the in-memory
// stand-in (ApiServerApp) from the command line; its "mail" (confirmation links) is this console.
//   dotnet run --project stubs/ApiServer -- --urls http://127.0.0.1:5080

var urls = "http://127.0.0.1:5080";
for (var i = 0; i < args.Length; i++)
{
    if (args[i] == "--urls" && i + 1 < args.Length) urls = args[++i];
    else if (args[i].StartsWith("--urls=")) urls = args[i]["--urls=".Length..];
}

var app = EldaNex.ApiServer.ApiServerApp.Create(urls);
await app.StartAsync();
Console.WriteLine("EldaNex stand-in web service listening on " + string.Join(", ", app.Urls) + " (Ctrl+C stops it)");
await app.WaitForShutdownAsync();
