using System.Diagnostics;

namespace LanvaNo.GUI.Tests;

/// <summary>
/// Runs the built program in its own process under Mono, the way a user or the updater starts it.
/// </summary>
internal static class GuiProcess
{
    public static string Executable => Path.Combine(AppContext.BaseDirectory, "LanvaNo.GUI.exe");

    public static (int ExitCode, string Error) Run(params string[] arguments)
    {
        var startInfo = new ProcessStartInfo("mono", string.Join(" ", new[] { Executable }.Concat(arguments).Select(argument => "\"" + argument + "\"")))
        {
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardOutput = true
        };
        using var process = Process.Start(startInfo)!;
        var error = process.StandardError.ReadToEndAsync();
        process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(60_000), "the program did not finish within a minute");
        return (process.ExitCode, error.Result);
    }
}
