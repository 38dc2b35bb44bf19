using System.Text;
using Terminal.App;
using Xunit;

public class ShellSessionTests
{
    private static readonly TerminalProfile Shell = new("sh", "/bin/sh");

    // Waits until the output contains the text.
    private static async Task<string> Expect(StringBuilder output, string text)
    {
        for (var waited = 0; waited < 10000 && !output.ToString().Contains(text); waited += 50) await Task.Delay(50);
        lock (output) return output.ToString();
    }

    private static async Task<(ShellSession, StringBuilder)> Start(int columns = 80, int rows = 24)
    {
        var session = new ShellSession(Shell, false);
        var output = new StringBuilder();
        session.Output += text => { lock (output) output.Append(text); };
        await session.StartAsync(columns, rows);
        return (session, output);
    }

    [Fact]
    public async Task SentCommandGivesItsOutput()
    {
        var (session, output) = await Start();
        using var _ = session;
        await session.SendAsync("echo $((6 * 7))\n");
        Assert.Contains("42", await Expect(output, "42"));
        Assert.Equal("sh", session.ProcessName);
    }

    [Fact]
    public async Task ResizeReachesThePty()
    {
        var (session, output) = await Start(100, 30);
        using var _ = session;
        await session.SendAsync("stty size\n");
        Assert.Contains("30 100", await Expect(output, "30 100"));
        session.Resize(120, 40);
        await session.SendAsync("stty size\n");
        Assert.Contains("40 120", await Expect(output, "40 120"));
    }

    [Fact]
    public async Task ExitCodeComesThroughExitedThenCompleted()
    {
        var (session, output) = await Start();
        using var _ = session;
        var events = new List<string>();
        var completed = new TaskCompletionSource();
        session.Exited += code => events.Add($"exited {code} {session.HasEnded}");
        session.Completed += () => { events.Add("completed"); completed.TrySetResult(); };
        await session.SendAsync("exit 3\n");
        await completed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(["exited 3 True", "completed"], events);
    }

    [Fact]
    public async Task MultiByteCharactersArriveWhole()
    {
        var (session, output) = await Start();
        using var _ = session;
        // The shell quadruples the text six times into one write of about 50 kB, far more than one read takes.
        await session.SendAsync("s=äö€😀; s=$s$s$s$s; s=$s$s$s$s; s=$s$s$s$s; s=$s$s$s$s; s=$s$s$s$s; s=$s$s$s$s; printf '%s\\n' $s; echo DO''NE\n");
        var received = await Expect(output, "DONE");
        Assert.Contains(string.Concat(Enumerable.Repeat("äö€😀", 4096)), received);
        Assert.DoesNotContain('\uFFFD', received);
    }
}
