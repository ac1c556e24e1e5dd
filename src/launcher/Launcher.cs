/*
 * Resolves a game address from a --url= argument, then url.txt beside the executable, then the
 * built-in default, and normalizes it to an absolute http or https URI. If an installed Edge or
 * Chrome is found, that browser is started in app mode with its own profile folder under local
 * application data. Otherwise the URL is handed to the shell's default handler. With --smoke, it
 * only prints what would be launched and returns 0. It exits with 0 on success, 2 for a bad
 * address and 3 for a failed launch, and each failure is also shown in a warning dialog.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

/// 云衢杀启动器：以独立窗口打开线上对战地址（应用模式，无浏览器标题栏与地址栏）。
internal static class Launcher
{
    private const string DefaultUrl = "https://game.example/web";

    [STAThread]
    private static int Main(string[] args)
    {
        bool smoke = false;
        string urlArg = null;
        // Arguments are trimmed before matching and unknown ones are ignored. If --url= appears
        // more than once, the last one wins.
        foreach (string a in args)
        {
            string t = a.Trim();
            if (t == "--smoke") smoke = true;
            else if (t.StartsWith("--url=", StringComparison.OrdinalIgnoreCase)) urlArg = t.Substring(6);
        }

        // Only null falls through, so an empty --url= value still wins here and is then rejected
        // by Normalize with exit code 2.
        string raw = urlArg ?? ReadConfig() ?? DefaultUrl;
        string url = Normalize(raw);
        if (url == null)
        {
            Fail("地址不对：url.txt 里要写一行网址，例如 https://game.example/web");
            return 2;
        }

        string browser = FindBrowser();
        if (browser == null)
        {
            if (smoke)
            {
                Console.WriteLine("SMOKE fallback url=" + url);
                return 0;
            }
            try
            {
                var psi = new ProcessStartInfo(url);
                psi.UseShellExecute = true;
                Process.Start(psi);
                return 0;
            }
            catch (Exception ex)
            {
                Fail("打不开浏览器：" + ex.Message);
                return 3;
            }
        }

        string userData = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "YunquSha", "profile");
        // If creating the folder fails, the error is ignored and the browser still gets this path.
        try { Directory.CreateDirectory(userData); } catch { }

        string browserArgs =
            "--app=\"" + url + "\"" +
            " --user-data-dir=\"" + userData + "\"" +
            " --window-size=1280,860" +
            " --no-first-run" +
            " --no-default-browser-check" +
            " --disable-features=Translate,msEdgeTranslate";

        if (smoke)
        {
            Console.WriteLine("SMOKE ok browser=" + browser);
            Console.WriteLine("SMOKE args=" + browserArgs);
            return 0;
        }

        try
        {
            var psi = new ProcessStartInfo(browser, browserArgs);
            psi.UseShellExecute = false;
            Process.Start(psi);
            return 0;
        }
        catch (Exception ex)
        {
            Fail("启动失败：" + ex.Message);
            return 3;
        }
    }

    private static string ReadConfig()
    {
        try
        {
            // Application.ExecutablePath：单文件 exe 启动时指向真实 exe 路径，可靠
            string dir = Path.GetDirectoryName(Application.ExecutablePath);
            // GetDirectoryName yields null or empty for a root path, which counts as no config.
            if (string.IsNullOrEmpty(dir)) return null;
            string cfg = Path.Combine(dir, "url.txt");
            if (!File.Exists(cfg)) return null;
            // The whole file is used after trimming. An empty file, a missing file or any read
            // error returns null, so the caller moves on to the default.
            string s = File.ReadAllText(cfg, System.Text.Encoding.UTF8).Trim();
            return string.IsNullOrEmpty(s) ? null : s;
        }
        catch { return null; }
    }

    private static string Normalize(string raw)
    {
        if (string.IsNullOrEmpty(raw)) return null;
        string s = raw.Trim();
        if (!s.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && !s.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            s = "http://" + s;             // 便于测试/无 TLS 时使用
        Uri u;
        if (!Uri.TryCreate(s, UriKind.Absolute, out u)) return null;
        if (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps) return null;
        if (string.IsNullOrEmpty(u.Host)) return null;
        return u.AbsoluteUri;
    }

    private static string FindBrowser()
    {
        // Candidates are checked in order, Edge before Chrome, and the first file that exists
        // wins. Combine gives null when an environment variable is unset, and the loop skips those
        // entries.
        string[] c = new string[] {
            Combine(Environment.GetEnvironmentVariable("ProgramFiles(x86)"),
                @"Microsoft\Edge\Application\msedge.exe"),
            Combine(Environment.GetEnvironmentVariable("ProgramFiles"),
                @"Microsoft\Edge\Application\msedge.exe"),
            Combine(Environment.GetEnvironmentVariable("ProgramFiles"),
                @"Google\Chrome\Application\chrome.exe"),
            Combine(Environment.GetEnvironmentVariable("ProgramFiles(x86)"),
                @"Google\Chrome\Application\chrome.exe"),
            Combine(Environment.GetEnvironmentVariable("LOCALAPPDATA"),
                @"Google\Chrome\Application\chrome.exe")
        };
        foreach (string p in c)
            if (!string.IsNullOrEmpty(p) && File.Exists(p)) return p;
        return null;
    }

    private static string Combine(string root, string rest)
    {
        if (string.IsNullOrEmpty(root)) return null;
        return Path.Combine(root, rest);
    }

    private static void Fail(string message)
    {
        // The dialog is modal, so Main returns its exit code only after the user closes it.
        MessageBox.Show(message, "云衢杀", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }
}
