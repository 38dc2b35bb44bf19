using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using Porta.Pty;

namespace Terminal.App;

/// <summary>
/// A shell in a pseudo console. An Administrator session runs it in an elevated copy of this program
/// (see RunElevated) and relays input, output, resizes and the exit code over a named pipe.
/// </summary>
public sealed class ShellSession(TerminalProfile profile, bool administrator) : IDisposable
{
    private const string ElevatedMode = "--elevated-session";
    private IPtyConnection? pty;
    private NamedPipeServerStream? pipe;
    private BinaryWriter? relay;

    public bool IsAdministrator => administrator;
    public bool HasEnded { get; private set; }
    public string? ProcessName { get; private set; }
    public event Action<string>? Output;
    public event Action<int>? Exited;
    public event Action? Completed;

    public async Task StartAsync(int columns, int rows)
    {
        if (administrator) await StartElevatedAsync(columns, rows);
        else
        {
            var exited = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
            pty = await PtyProvider.SpawnAsync(new() { App = profile.Program, CommandLine = profile.Arguments, Cols = columns, Rows = rows,
                Cwd = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) }, CancellationToken.None);
            pty.ProcessExited += (_, e) => exited.TrySetResult(e.ExitCode);
            // A shell that ended before the handler was added raised no event.
            if (pty.WaitForExit(0)) exited.TrySetResult(pty.ExitCode);
            var reading = Task.Run(() => Read(pty.ReaderStream));
            _ = Task.Run(async () =>
            {
                var code = await exited.Task;
                HasEnded = true;
                Exited?.Invoke(code);
                // ConPTY keeps its output pipe open after the shell ends: the rest gets a moment to arrive.
                await Task.WhenAny(reading, Task.Delay(1000));
                Completed?.Invoke();
            });
        }
        ProcessName = Path.GetFileNameWithoutExtension(profile.Program);
    }

    private void Read(Stream stream)
    {
        var decoder = Encoding.UTF8.GetDecoder();
        var bytes = new byte[4096];
        var chars = new char[Encoding.UTF8.GetMaxCharCount(bytes.Length)];
        try
        {
            for (int count; (count = stream.Read(bytes)) > 0;)
                Output?.Invoke(new string(chars, 0, decoder.GetChars(bytes, 0, count, chars, 0)));
        }
        catch (Exception error) when (error is IOException or ObjectDisposedException) { }
    }

    public async Task SendAsync(string text)
    {
        if (relay is not null) { Post(relay, 'i', text); return; }
        await pty!.WriterStream.WriteAsync(Encoding.UTF8.GetBytes(text));
        await pty.WriterStream.FlushAsync();
    }

    public void Resize(int columns, int rows)
    {
        if (relay is not null) Post(relay, 'r', "", columns, rows);
        else pty?.Resize(columns, rows);
    }

    private async Task StartElevatedAsync(int columns, int rows)
    {
        var name = $"TildeDock-{Guid.NewGuid():N}";
        pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        try
        {
            Process.Start(new ProcessStartInfo(Environment.ProcessPath!, [ElevatedMode, name, $"{columns}", $"{rows}", profile.Program, .. profile.Arguments])
                { UseShellExecute = true, Verb = "runas" });
        }
        catch (Win32Exception error) when (error.NativeErrorCode == 1223) { throw new OperationCanceledException(error.Message); }
        await pipe.WaitForConnectionAsync();
        relay = new BinaryWriter(pipe);
        _ = Task.Run(() =>
        {
            try
            {
                for (var reader = new BinaryReader(pipe); ;)
                {
                    var (type, text, code, _) = Receive(reader);
                    if (type == 'o') Output?.Invoke(text);
                    else { HasEnded = true; Exited?.Invoke(code); }
                }
            }
            catch (Exception error) when (error is IOException or ObjectDisposedException) { }
            // The elevated copy closes the pipe once its shell has ended.
            Completed?.Invoke();
        });
    }

    // The elevated copy's mode, which App.Main enters first: relays an ordinary session of the parent's
    // profile through the parent's pipe until the shell ends or the parent closes the pipe.
    public static bool RunElevated(string[] args)
    {
        if (args is not [ElevatedMode, var name, var columns, var rows, var program, .. var arguments]) return false;
        using var pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        pipe.Connect(30000);
        using var session = new ShellSession(new(program, program, arguments), false);
        var writer = new BinaryWriter(pipe);
        var ended = new TaskCompletionSource();
        session.Output += text => Post(writer, 'o', text);
        session.Exited += code => Post(writer, 'x', "", code);
        session.Completed += () => ended.TrySetResult();
        session.StartAsync(int.Parse(columns), int.Parse(rows)).Wait();
        Task.Run(() =>
        {
            try
            {
                for (var reader = new BinaryReader(pipe); ;)
                {
                    var (type, text, width, height) = Receive(reader);
                    if (type == 'i') session.SendAsync(text).Wait();
                    else session.Resize(width, height);
                }
            }
            catch { ended.TrySetResult(); }
        });
        ended.Task.Wait();
        return true;
    }

    // One frame of the relay: its type ('i'nput, 'r'esize, 'o'utput or e'x'it), a text and two numbers.
    private static void Post(BinaryWriter writer, char type, string text, int first = 0, int second = 0)
    {
        lock (writer) { writer.Write(type); writer.Write(text); writer.Write(first); writer.Write(second); writer.Flush(); }
    }

    private static (char, string, int, int) Receive(BinaryReader reader) => (reader.ReadChar(), reader.ReadString(), reader.ReadInt32(), reader.ReadInt32());

    public void Dispose()
    {
        pty?.Dispose();
        pipe?.Dispose();
    }
}
