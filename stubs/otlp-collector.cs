// Stand-in for an OpenTelemetry Collector: it takes OTLP/gRPC on localhost:4317 and OTLP/HTTP on
// localhost:4318, and prints the span or metric names of each request.
#:sdk Microsoft.NET.Sdk.Web
#:package Google.Protobuf@3.36.2

using Google.Protobuf;
using Microsoft.AspNetCore.Server.Kestrel.Core;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.ListenLocalhost(4317, listen => listen.Protocols = HttpProtocols.Http2);
    kestrel.ListenLocalhost(4318);
});
var app = builder.Build();

app.MapPost("/{**path}", async (HttpContext context) =>
{
    var body = new MemoryStream();
    await context.Request.Body.CopyToAsync(body);
    var grpc = context.Request.ContentType?.StartsWith("application/grpc") == true;
    // A gRPC message comes behind a 5-byte header.
    var request = ByteString.CopyFrom(body.ToArray()[(grpc ? 5 : 0)..]);
    // Both requests nest resource (1), scope (2) and span or metric (2); a span's name is field 5,
    // a metric's field 1.
    var nameField = context.Request.Path.Value!.Contains("metrics", StringComparison.OrdinalIgnoreCase) ? 1 : 5;
    var names = from resource in Fields(request, 1)
                from scope in Fields(resource, 2)
                from item in Fields(scope, 2)
                from name in Fields(item, nameField)
                select name.ToStringUtf8();
    Console.WriteLine($"{context.Connection.LocalPort} {context.Request.Path}: {string.Join(", ", names)}");
    if (grpc)
    {
        context.Response.ContentType = "application/grpc";
        context.Response.AppendTrailer("grpc-status", "0");
        await context.Response.Body.WriteAsync(new byte[5]);
    }
});

app.Run();

static IEnumerable<ByteString> Fields(ByteString message, int number)
{
    var input = message.CreateCodedInput();
    for (uint tag; (tag = input.ReadTag()) != 0;)
    {
        if (WireFormat.GetTagFieldNumber(tag) == number && WireFormat.GetTagWireType(tag) == WireFormat.WireType.LengthDelimited)
        {
            yield return input.ReadBytes();
        }
        else
        {
            input.SkipLastField();
        }
    }
}
