/*
 * Runs real sessions of /bin/sh in a pseudo console and checks command output, resizing, the exit
 * events and UTF-8 decoding across reads, polling the collected output for each expected text.
 */
using System.Text;
using Terminal.App;
using Xunit;

public class ShellSessionTests
{
    private readonly StringBuilder output = new();

    private async Task<ShellSession> Start(int columns = 80, int rows = 24)
    {
        var session = new ShellSession(new("sh", "/bin/sh"), false);
        // Output arrives on the session's reader thread, so appends are locked.
        session.Output += text => { lock (output) output.Append(text); };
        await session.StartAsync(columns, rows);
        return session;
    }

    // Waits until the output contains the text.
    private async Task<string> Expect(string text)
    {
        // Polls every 50 ms for up to ten seconds and then returns what arrived, so a missing text
        // fails at the assertion.
        for (var waited = 0; waited < 10000 && !output.ToString().Contains(text); waited += 50) await Task.Delay(50);
        lock (output) return output.ToString();
    }

    [Fact]
    public async Task SentCommandGivesItsOutput()
    {
        using var session = await Start();
        await session.SendAsync("echo $((6 * 7))\n");
        Assert.Contains("42", await Expect("42"));
    }

    [Fact]
    public async Task ResizeReachesThePty()
    {
        using var session = await Start(100, 30);
        await session.SendAsync("stty size\n");
        // stty size prints rows before columns.
        Assert.Contains("30 100", await Expect("30 100"));
        session.Resize(120, 40);
        await session.SendAsync("stty size\n");
        Assert.Contains("40 120", await Expect("40 120"));
    }

    [Fact]
    public async Task ExitCodeComesThroughExitedThenCompleted()
    {
        using var session = await Start();
        var events = new List<string>();
        var completed = new TaskCompletionSource();
        // HasEnded is recorded as Exited fires, and the session sets it before raising the event.
        session.Exited += code => events.Add($"exited {code} {session.HasEnded}");
        session.Completed += () => { events.Add("completed"); completed.TrySetResult(); };
        await session.SendAsync("exit 3\n");
        await completed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(["exited 3 True", "completed"], events);
    }

    [Fact]
    public async Task MultiByteCharactersArriveWhole()
    {
        using var session = await Start();
        // The shell quadruples the text six times into one write of about 50 kB, far more than one read takes.
        await session.SendAsync("s=äö€😀; s=$s$s$s$s; s=$s$s$s$s; s=$s$s$s$s; s=$s$s$s$s; s=$s$s$s$s; s=$s$s$s$s; printf '%s\\n' $s; echo DO''NE\n");
        // The quotes keep the echoed command line from holding DONE, so only the shell's own echo
        // ends the wait.
        var received = await Expect("DONE");
        // Six quadruplings give 4^6 = 4096 copies.
        Assert.Contains(string.Concat(Enumerable.Repeat("äö€😀", 4096)), received);
        Assert.DoesNotContain('\uFFFD', received);
    }
}
