/*
 * Serves one GET endpoint that returns a fixed greeting after a 100 ms delay, and records a span,
 * a counter increment, a histogram value and a log line for each call. The meter and activity
 * source are created once at startup and shared by every request. Their names must match the
 * AddMeter and AddSource registrations, or their data is not collected. Traces go to the console
 * and to two OTLP exporters, metrics go to debug output every 5 seconds and to OTLP, and logs go
 * to the console.
 */
using OpenTelemetry;
using OpenTelemetry.Exporter;
using OpenTelemetry.Logs;
using OpenTelemetry.Metrics;
using OpenTelemetry.Resources;
using OpenTelemetry.Trace;
using System.Diagnostics;
using System.Diagnostics.Metrics;

var builder = WebApplication.CreateBuilder(args);

var greeterMeter = new Meter("GreeterMeter", "1.0.0");
var greeterActivitySource = new ActivitySource("GreeterActivitySource");
var countGreetings = greeterMeter.CreateCounter<int>("greeting.count", description: "Counts the number of greetings");
var histogram = greeterMeter.CreateHistogram<int>("sample.histogram");
// The callback reads the current thread-pool size each time a metric reader collects, so no value
// is stored between exports.
greeterMeter.CreateObservableGauge<int>("threadpool.thread.count", () => new List<Measurement<int>> { new Measurement<int>(ThreadPool.ThreadCount) });

builder.Logging.AddOpenTelemetry(options =>
{
    options.SetResourceBuilder(ResourceBuilder.CreateDefault().AddService(serviceName: builder.Environment.ApplicationName, serviceVersion: "7.0.0"));
    options.AddConsoleExporter();
});
builder.Services.AddOpenTelemetry().WithTracing(options =>
{
    options.AddSource("GreeterActivitySource");
    // The default sampler drops spans whose parent, here the request activity, is not recorded.
    options.SetSampler(new AlwaysOnSampler());
    options.AddConsoleExporter();
    options.AddOtlpExporter(otlpOptions =>
    {
        otlpOptions.Endpoint = new Uri("http://localhost:4317");
    });
    // This second trace exporter sends over HTTP instead of the default gRPC, so its endpoint
    // spells out the full traces path.
    options.AddOtlpExporter(otlpOptions =>
    {
        otlpOptions.Protocol = OtlpExportProtocol.HttpProtobuf;
        otlpOptions.Endpoint = new Uri("http://localhost:4318/v1/traces");
    });
});
builder.Services.AddOpenTelemetry().WithMetrics(options =>
{
    options.AddMeter("GreeterMeter");
    options.AddConsoleExporter("metrics", (exporterOptions, metricReaderOptions) =>
    {
        exporterOptions.Targets = ConsoleExporterOutputTargets.Debug;
        metricReaderOptions.PeriodicExportingMetricReaderOptions.ExportIntervalMilliseconds = 5000;
    });
    options.AddOtlpExporter(otlpOptions =>
    {
        otlpOptions.Endpoint = new Uri("http://localhost:4317");
    });
});

var app = builder.Build();

app.MapGet("/greeter", async (ILogger<Program> logger) =>
{
    // Disposing at the end of the handler ends the span, so its duration covers the delay.
    using var activity = greeterActivitySource.StartActivity("greeting activity");
    var greeting = "Hello OpenTelemetry!";

    // Record the latency of the operation, with the outcome of the operation
    var stopWatch = Stopwatch.StartNew();
    await Task.Delay(100);
    countGreetings.Add(1, new KeyValuePair<string, object?>("greeting", greeting));
    // The elapsed time is about 100 ms because of the delay.
    histogram.Record((int)stopWatch.ElapsedMilliseconds, new KeyValuePair<string, object?>("outcome", "success"));
    logger.LogInformation("Returning greeting {greeting}. Execution time {duration}", greeting, stopWatch.ElapsedMilliseconds);
    return greeting;
});

app.Run();
