// An API server on 127.0.0.1 with a handler of its own; it sends itself one request, prints the answer and stops.
// Usage: dotnet run --project examples/ApiExample [port]
using System;
using System.Net.Http;
using System.Text;
using cytevio.communication;
using cytevio.communication.server;
using cytevio.data.common;
using cytevio.interfaces;

var port = args.Length > 0 ? int.Parse(args[0]) : 8765;
var url = $"http://127.0.0.1:{port}/api/";
var factory = new ConfigurationFactory();
var server = ApiServer.Create(factory, new GreetingHandler(factory)).Start(url);
Console.WriteLine($"Listening on {url}");
try
{
    using var client = new HttpClient();
    var body = new JsonFormatter(factory).Serialize(factory.Create().Set("name", "World"));
    var rsp = client.PostAsync(url + "greet", new StringContent(body, Encoding.UTF8, "application/json")).Result;
    Console.WriteLine($"POST {url}greet {body} -> {(int)rsp.StatusCode} {rsp.Content.ReadAsStringAsync().Result}");
    return rsp.IsSuccessStatusCode ? 0 : 1;
}
finally
{
    server.Stop();
}

class GreetingHandler : RequestHandler
{
    public GreetingHandler(IConfigurationFactory factory) : base(factory)
    {
    }

    /// <summary>Answers POST {url}greet with a greeting for the name in the request</summary>
    [Handler]
    public IData Greet(IData request) => factory.Create().Set("greeting", $"Hello, {request.Str("name") ?? "stranger"}!");
}
