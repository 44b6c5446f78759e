// Stand-in for rfid2net's cloud server: HTTPS on 127.0.0.1 with the self-signed localhost
// certificate beside this file. POST /scanner-ep takes a JSON packet with the server's secret
// (403 otherwise) and prints it as one line; POST /scanner-log prints the text as one line.
// Usage: Server PORT SECRET
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;

public static class CloudServer
{
    // The packets received, as printed.
    public static readonly ConcurrentQueue<string> Packets = new();

    public static void Main(string[] args) => Start(int.Parse(args[0]), args[1]).WaitForShutdown();

    public static WebApplication Start(int port, string secret)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        var certificate = X509Certificate2.CreateFromPemFile(Path.Combine(AppContext.BaseDirectory, "localhost.pem"),
            Path.Combine(AppContext.BaseDirectory, "localhost.key"));
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(certificate)));
        var app = builder.Build();
        app.MapPost("/scanner-ep", async (HttpRequest request) =>
        {
            var packet = await JsonNode.ParseAsync(request.Body);
            if ((string?)packet?["Secret"] != secret)
            {
                Console.WriteLine("403: wrong secret");
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            }
            var line = packet["Transponders"] is JsonArray transponders
                ? $"scanner '{packet["Serial"]}' transponders {string.Join(" ", transponders)}"
                : $"scanner '{packet["Serial"]}' {packet["Status"]}";
            Packets.Enqueue(line);
            Console.WriteLine(line);
            return Results.Ok();
        });
        app.MapPost("/scanner-log", async (HttpRequest request) =>
        {
            Console.WriteLine("log " + (await new StreamReader(request.Body).ReadToEndAsync()).ReplaceLineEndings(" "));
            return Results.Ok();
        });
        app.Start();
        Console.WriteLine($"listening on https://localhost:{port}");
        return app;
    }
}
