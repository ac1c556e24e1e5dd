/*
 * Runs the built launcher under mono as a child process and checks its exit code and standard
 * output. Each test goes through Run, which clears ProgramFiles(x86) and LOCALAPPDATA, points
 * ProgramFiles at the stub tree, a temporary folder or nothing, then waits for exit. The tests
 * cover a normal launch, URL precedence, the --smoke dry run, and exit codes 2 and 3.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

/// 像用户一样在 mono 下运行构建好的 Launcher.exe；ProgramFiles 指向 stubs/ 里的替身 Edge。
public class LauncherTests
{
    /// <summary>
    /// Goes four levels up from the test output folder, for example
    /// tests/bin/Debug/&lt;framework&gt;/ to the repository root.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    static readonly string Exe = Path.Combine(Root, "src/launcher/bin/Debug/net48/Launcher.exe");
    static readonly string Stubs = Path.Combine(Root, "stubs");

    /// 运行启动器；dialog 为真时不断按回车，关掉警告框。
    static (int Code, string Output) Run(string exe, string? programFiles, string args, bool dialog = false)
    {
        var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { RedirectStandardOutput = true };
        // Removed so the child does not inherit these values from the test host.
        psi.Environment.Remove("ProgramFiles(x86)");
        psi.Environment.Remove("LOCALAPPDATA");
        // The precedence test passes null here, so no stub browser is found and --smoke reports
        // its fallback.
        psi.Environment["ProgramFiles"] = programFiles;
        // Tells mono to map Windows-style backslash paths and mismatched case onto the real files.
        psi.Environment["MONO_IOMAP"] = "all";
        using var p = Process.Start(psi)!;
        // Output is read asynchronously before waiting, so a full pipe cannot stall the child.
        var output = p.StandardOutput.ReadToEndAsync();
        // Waits at most 60 × 500 ms = 30 s; with dialog set, Return is pressed once per poll.
        for (int i = 0; i < 60 && !p.WaitForExit(500); i++)
            if (dialog) Process.Start("xdotool", "key Return").WaitForExit();
        // Kills a hung launcher, then waits so ExitCode can be read.
        if (!p.HasExited) p.Kill();
        p.WaitForExit();
        return (p.ExitCode, output.Result);
    }

    [Fact]
    public void LaunchStartsEdgeInAppModeWithOwnProfile()
    {
        var (code, output) = Run(Exe, Stubs, "--url=game.example/room1");
        Assert.Equal(0, code);
        Assert.StartsWith("msedge --app=http://game.example/room1 --user-data-dir=", output);
        Assert.Contains("YunquSha/profile --window-size=1280,860", output);
    }

    [Fact]
    public void UrlArgumentBeatsUrlTxtWhichBeatsDefault()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        string exe = Path.Combine(dir, "Launcher.exe");
        File.Copy(Exe, exe);
        // With no url.txt and no argument, the built-in https default is used.
        Assert.Equal("SMOKE fallback url=https://game.example/web", Run(exe, null, "--smoke").Output.Trim());
        File.WriteAllText(Path.Combine(dir, "url.txt"), "saved.example/room2\n");
        Assert.Equal("SMOKE fallback url=http://saved.example/room2", Run(exe, null, "--smoke").Output.Trim());
        Assert.Equal("SMOKE fallback url=http://game.example/room1",
            Run(exe, null, "--smoke --url=game.example/room1").Output.Trim());
    }

    [Fact]
    public void SmokeNamesBrowserAndArgsAndStartsNothing()
    {
        // 找不到浏览器时的 SMOKE fallback 见上一个测试
        var (code, output) = Run(Exe, Stubs, "--smoke");
        Assert.Equal(0, code);
        string[] lines = output.Trim().Split('\n');
        Assert.Equal(2, lines.Length);
        // The path mixes separators because the Windows-style suffix is appended to a Unix
        // ProgramFiles.
        Assert.Equal("SMOKE ok browser=" + Stubs + @"/Microsoft\Edge\Application\msedge.exe", lines[0]);
        Assert.StartsWith("SMOKE args=--app=\"https://game.example/web\" --user-data-dir=", lines[1]);
    }

    [Fact, System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    public void BadUrlExits2AndBrowserThatWontStartExits3()
    {
        var (code, output) = Run(Exe, Stubs, "--url=", dialog: true);
        Assert.Equal(2, code);
        Assert.Equal("", output);

        string programFiles = Directory.CreateTempSubdirectory().FullName;
        string edge = Path.Combine(programFiles, "Microsoft/Edge/Application/msedge.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(edge)!);
        File.Copy(Path.Combine(Stubs, "Microsoft/Edge/Application/msedge.exe"), edge);
        // Dropping the execute bit keeps the stub from starting, which should give exit code 3.
        File.SetUnixFileMode(edge, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        Assert.Equal(3, Run(Exe, programFiles, "", dialog: true).Code);
    }
}
