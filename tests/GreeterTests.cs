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

    static (TextWriter Writer, Func<string> Read) Capture()
    {
        var text = new StringWriter();
        var writer = TextWriter.Synchronized(text);
        return (writer, () => { lock (writer) return text.ToString(); });
    }
}
