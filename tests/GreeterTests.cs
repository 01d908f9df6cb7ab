/*
 * Starts the app in memory through WebApplicationFactory, calls /greeter, and checks the text it
 * writes: console output in two tests, and trace-listener output in the third. Each test sets up
 * its capture before creating the factory, so output from the app's start onward is caught.
 */
using System.Diagnostics;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

// The tests of one class run one at a time, so each may take over the console and the trace listeners.
public class GreeterTests
{
    [Fact]
    public async Task GreetingIsAnsweredAndLoggedThroughOpenTelemetry()
    {
        var (writer, read) = Capture();
        Console.SetOut(writer);
        await using var factory = new WebApplicationFactory<Program>();

        Assert.Equal("Hello OpenTelemetry!", await factory.CreateClient().GetStringAsync("/greeter"));
        Assert.Matches(@"LogRecord\.Body: +Returning greeting \{greeting\}", read());
    }

    [Fact]
    public async Task GreetingIsTracedToStdout()
    {
        var (writer, read) = Capture();
        Console.SetOut(writer);
        await using var factory = new WebApplicationFactory<Program>();

        await factory.CreateClient().GetStringAsync("/greeter");
        // The (.|\n)* part lets the match span lines, since . alone stops at a newline.
        Assert.Matches(@"Activity\.DisplayName: +greeting activity(.|\n)*Name: GreeterActivitySource", read());
    }

    [Fact]
    public async Task GreetingMetricsReachTheDebugOutput()
    {
        var (writer, read) = Capture();
        var listener = new TextWriterTraceListener(writer);
        Trace.Listeners.Add(listener);
        try
        {
            await using var factory = new WebApplicationFactory<Program>();
            await factory.CreateClient().GetStringAsync("/greeter");

            // Metrics are exported every 5 seconds.
            for (var wait = Stopwatch.StartNew(); !read().Contains("sample.histogram") && wait.Elapsed.TotalSeconds < 20;)
            {
                await Task.Delay(200);
            }
            Assert.Contains("Metric Name: greeting.count", read());
            Assert.Contains("Metric Name: sample.histogram", read());
        }
        finally
        {
            // Trace.Listeners is global, so a listener left behind would keep writing into this
            // test's capture.
            Trace.Listeners.Remove(listener);
        }
    }

    static (TextWriter Writer, Func<string> Read) Capture()
    {
        var text = new StringWriter();
        var writer = TextWriter.Synchronized(text);
        // Reading locks the same wrapper the synchronized writer locks on, so a read never
        // overlaps a write from the app's threads.
        return (writer, () => { lock (writer) return text.ToString(); });
    }
}
