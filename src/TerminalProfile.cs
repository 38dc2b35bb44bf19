namespace Terminal.App;

/// <summary>A shell that a tab runs: its name, and the program and arguments that start it.</summary>
public sealed record TerminalProfile(string Name, string Program, params string[] Arguments)
{
    // The prompt writes OSC 133;D;<exit code of the last command> before the usual prompt, so the page
    // can report completed commands.
    public static TerminalProfile PowerShell { get; } = new("PowerShell", "powershell.exe", "-NoLogo", "-NoExit", "-Command",
        "function prompt { $code = if ($?) { 0 } elseif ($LASTEXITCODE) { $LASTEXITCODE } else { 1 }; '{0}]133;D;{1}{2}PS {3}> ' -f [char]27, $code, [char]7, $PWD }");
}
