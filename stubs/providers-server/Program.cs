// Loopback HTTP front of the provider stand-in (see ProviderStandIn.cs):
//   dotnet run --project stubs/providers-server -- <data folder> <port> [page size]
// with the key to accept in the environment variable PROVIDERS_STANDIN_KEY. The download services
// reach it through their HttpMessageHandler seam, with a LoopbackHandler in front of the default
// transport; it keeps the original provider URI in the X-Stand-In-Original header.
using System.Net;
using WelviTor.ProvidersServer;

if (args.Length is < 2 or > 3) { Console.Error.WriteLine("usage: <data folder> <port> [page size]"); return 2; }
var standIn = new ProviderStandIn(Path.GetFullPath(args[0]), Environment.GetEnvironmentVariable("PROVIDERS_STANDIN_KEY") ?? "",
    args.Length == 3 ? int.Parse(args[2], System.Globalization.CultureInfo.InvariantCulture) : 100);
using var listener = new HttpListener();
listener.Prefixes.Add("http://127.0.0.1:" + args[1] + "/");
listener.Start();
Console.WriteLine("Provider stand-in listening on http://127.0.0.1:" + args[1] + "/");
while (true)
{
    var context = await listener.GetContextAsync();
    using var reader = new StreamReader(context.Request.InputStream);
    var body = context.Request.HasEntityBody ? await reader.ReadToEndAsync() : null;
    var original = new Uri(context.Request.Headers["X-Stand-In-Original"] ?? context.Request.Url!.ToString());
    var (status, bytes) = standIn.Answer(original, context.Request.Headers["apikey"] ?? context.Request.Headers["x-api-key"], body);
    context.Response.StatusCode = (int)status;
    context.Response.ContentType = "application/json";
    await context.Response.OutputStream.WriteAsync(bytes);
    context.Response.Close();
}
