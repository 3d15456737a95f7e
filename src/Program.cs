/*
 * Finds running MetaTrader 5 terminal windows by their window class, works out each one's
 * config\common.ini, and reads the Algo Trading flag from its Experts section. Main parses the
 * arguments, discovers terminals through FindTerminals, optionally narrows them to one login, and
 * then lists them or hands the first match to Apply. Apply re-reads the flag, posts the toggle
 * command only when the state differs, and polls the same ini until the flag matches or the
 * timeout ends. The ini file is the only channel back from the terminal. Exit codes are 0 for
 * success, 2 when no terminal matches, 3 when the state cannot be read or reached, and 4 for bad
 * usage.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// MT5AlgoControl — toggles the MT5 terminal's own Algo Trading (Expert Advisors) switch.
///
/// The switch is flipped by posting the terminal's "Algo Trading" WM_COMMAND to the main
/// frame window (class "MetaQuotes::MetaTrader::5.00"). Only windows of that class are used.
///
/// Verification reads Experts/Enabled from the terminal's config\common.ini, either next to
/// the terminal executable or under %APPDATA%\MetaQuotes\Terminal\&lt;installId&gt;\config.
/// </summary>
internal sealed class Terminal
{
    /// <summary>
    /// Top-level frame handle that receives the posted WM_COMMAND.
    /// </summary>
    public IntPtr Hwnd;
    public uint Pid;
    public string Title = "";
    public string Login = "";
    public string Server = "";
    public string ExePath = "";
    public string IniPath = "";
    /// <summary>
    /// Last value read from the ini; it stays false when discovery could not read the file.
    /// </summary>
    public bool Enabled;
    public override string ToString()
    {
        // An unknown login prints as "?" so the line never has an empty field.
        return string.Format(CultureInfo.InvariantCulture, "pid={0} login={1} server='{2}' enabled={3} ini='{4}'",
            Pid, string.IsNullOrEmpty(Login) ? "?" : Login, Server, Enabled ? "1" : "0", IniPath);
    }
}

internal static class Program
{
    private static int Main(string[] args)
    {
        // With no arguments the command defaults to "list"; the command word is case-insensitive,
        // but the options are matched exactly.
        string cmd = args.Length > 0 ? args[0].ToLowerInvariant() : "list";
        string loginFilter = null, iniOverride = null;
        int timeoutMs = 5000;
        bool json = false;
        for (int i = 1; i < args.Length; i++)
        {
            string a = args[i];
            switch (a)
            {
                // A value option given as the last argument, with nothing after it, is silently
                // ignored rather than rejected.
                case "--login": if (i + 1 < args.Length) loginFilter = args[++i]; break;
                case "--ini": if (i + 1 < args.Length) iniOverride = args[++i]; break;
                case "--timeout-ms": if (i + 1 < args.Length && !int.TryParse(args[++i], NumberStyles.Integer, CultureInfo.InvariantCulture, out timeoutMs)) { Console.Error.WriteLine("invalid --timeout-ms: " + args[i]); return 4; } break;
                case "--json": json = true; break;
                default:
                    Console.Error.WriteLine("unknown option: " + a);
                    return 4;
            }
        }
        List<Terminal> all = FindTerminals(iniOverride);
        if (all.Count == 0)
        {
            Console.Error.WriteLine("No MetaTrader 5 terminal window found (class MetaQuotes::MetaTrader::5.00).");
            return 2;
        }
        if (!string.IsNullOrEmpty(loginFilter))
        {
            // Exact string comparison against the login parsed from the window title, so a
            // terminal whose title gave no login can never match.
            all = all.FindAll(t => t.Login == loginFilter);
            if (all.Count == 0) { Console.Error.WriteLine("No terminal with login " + loginFilter); return 2; }
        }
        switch (cmd)
        {
            case "list":
                foreach (Terminal t in all) Console.WriteLine(t.ToString());
                return 0;
            case "status":
                // In JSON mode only the first terminal is written, whereas the text mode prints
                // every match.
                if (json) Console.WriteLine(ToJson(all[0]));
                else foreach (Terminal t in all) Console.WriteLine(t.ToString());
                return 0;
            case "on":
                // Only the first terminal left after filtering is changed; pass --login to pick a
                // particular one when several are open.
                return Apply(all[0], true, timeoutMs, json);
            case "off":
                return Apply(all[0], false, timeoutMs, json);
            case "toggle":
                // Toggle aims at the opposite of the state read during discovery; Apply refuses a
                // terminal whose file could not be read.
                return Apply(all[0], !all[0].Enabled, timeoutMs, json);
            default:
                Console.Error.WriteLine("usage: MT5AlgoControl.exe {list|status|on|off|toggle} [--login N] [--ini path] [--timeout-ms N] [--json]");
                return 4;
        }
    }

    private static int Apply(Terminal t, bool target, int timeoutMs, bool json)
    {
        // A file that cannot be read gives no state to compare, and a flip then could turn the terminal
        // the wrong way.
        if (!ReadEnabled(t.IniPath, out t.Enabled))
        {
            Console.Error.WriteLine(string.Format(CultureInfo.InvariantCulture, "cannot read the Algo Trading state from '{0}'", t.IniPath));
            return 3;
        }
        if (t.Enabled == target)
        {
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "already {0} (no change)", target ? "ON" : "OFF"));
            if (json) Console.WriteLine(ToJson(t));
            return 0;
        }
        // PostMessage is asynchronous, so success can be observed only when the terminal rewrites
        // common.ini, which is why the polling loop follows.
        Native.PostMessage(t.Hwnd, Native.WM_COMMAND, (IntPtr)Native.MT_WMCMD_EXPERTS, IntPtr.Zero);
        int waited = 0;
        // The ini is polled every 200 ms and the check happens after each sleep, so the wait can
        // exceed the timeout. For example, 300 ms gives polls at 200 and 400 ms, and 5000 ms gives
        // up to 25 polls. A zero or negative timeout posts the command but skips polling, then
        // reports failure.
        while (waited < timeoutMs)
        {
            System.Threading.Thread.Sleep(200);
            waited += 200;
            bool now;
            // A failed read inside the loop is not fatal: the file may be mid-write, so the loop
            // just tries again on the next tick.
            if (ReadEnabled(t.IniPath, out now))
            {
                t.Enabled = now;
                if (now == target)
                {
                    Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "ok: Algo Trading now {0} (login={1}, after {2} ms)",
                        target ? "ON" : "OFF", string.IsNullOrEmpty(t.Login) ? "?" : t.Login, waited));
                    if (json) Console.WriteLine(ToJson(t));
                    return 0;
                }
            }
        }
        Console.Error.WriteLine(string.Format(CultureInfo.InvariantCulture, "state did not reach {0} within {1} ms", target ? "ON" : "OFF", timeoutMs));
        return 3;
    }

    private static List<Terminal> FindTerminals(string iniOverride)
    {
        List<Terminal> found = new List<Terminal>();
        // The callback returns true in every case so that enumeration continues over all top-level
        // windows; non-matching classes are skipped.
        Native.EnumWindows(delegate(IntPtr hWnd, IntPtr lParam)
        {
            StringBuilder cls = new StringBuilder(256);
            Native.GetClassName(hWnd, cls, cls.Capacity);
            if (cls.ToString() != "MetaQuotes::MetaTrader::5.00") return true;
            StringBuilder title = new StringBuilder(512);
            Native.GetWindowText(hWnd, title, title.Capacity);
            uint pid;
            Native.GetWindowThreadProcessId(hWnd, out pid);
            Terminal t = new Terminal();
            t.Hwnd = hWnd;
            t.Pid = pid;
            t.Title = title.ToString();
            ParseTitle(t.Title, out t.Login, out t.Server);
            t.ExePath = GetProcessPath(pid);
            t.IniPath = ResolveIniPath(t, iniOverride);
            bool en;
            // An unresolved or unreadable ini leaves Enabled at false, while the terminal is still
            // added to the list.
            if (!string.IsNullOrEmpty(t.IniPath) && ReadEnabled(t.IniPath, out en)) t.Enabled = en;
            found.Add(t);
            return true;
        }, IntPtr.Zero);
        return found;
    }

    /// <summary>
    /// Expects a title that starts with a numeric account followed by " - ". For example, "12345 -
    /// Example-Server: Hedge" yields login "12345" and server "Example-Server". A non-numeric
    /// prefix, or a title with no " - " after the first character, leaves both values empty.
    /// </summary>
    private static void ParseTitle(string title, out string login, out string server)
    {
        login = ""; server = "";
        if (string.IsNullOrEmpty(title)) return;
        int sep = title.IndexOf(" - ", StringComparison.Ordinal);
        if (sep <= 0) return;
        string acct = title.Substring(0, sep).Trim();
        long l;
        if (!long.TryParse(acct, NumberStyles.Integer, CultureInfo.InvariantCulture, out l)) return;
        login = acct;
        string rest = title.Substring(sep + 3);
        int colon = rest.IndexOf(':');
        server = (colon > 0 ? rest.Substring(0, colon) : rest).Trim();
    }

    private static string GetProcessPath(uint pid)
    {
        IntPtr h = Native.OpenProcess(Native.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (h == IntPtr.Zero) return "";
        try
        {
            // size is passed in as the buffer length in characters, and the call updates it to the
            // length written. Any failure, including access denied at OpenProcess, yields an empty
            // path.
            uint size = 1024;
            StringBuilder sb = new StringBuilder((int)size);
            if (Native.QueryFullProcessImageName(h, 0, sb, ref size)) return sb.ToString();
            return "";
        }
        finally { Native.CloseHandle(h); }
    }

    // Prefer the exe's own config\common.ini; else scan
    // %APPDATA%\MetaQuotes\Terminal\<id>\config\ and match login.
    private static string ResolveIniPath(Terminal t, string iniOverride)
    {
        // --ini replaces the lookup for every discovered terminal, so all of them read the same
        // file.
        if (!string.IsNullOrEmpty(iniOverride)) return iniOverride;
        if (!string.IsNullOrEmpty(t.ExePath))
        {
            string dir = System.IO.Path.GetDirectoryName(t.ExePath);
            string local = System.IO.Path.Combine(dir, System.IO.Path.Combine("config", "common.ini"));
            if (System.IO.File.Exists(local)) return local;
        }
        string appdata = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            System.IO.Path.Combine("MetaQuotes", "Terminal"));
        if (System.IO.Directory.Exists(appdata))
        {
            foreach (string dir in System.IO.Directory.GetDirectories(appdata))
            {
                string ini = System.IO.Path.Combine(dir, System.IO.Path.Combine("config", "common.ini"));
                if (!System.IO.File.Exists(ini)) continue;
                // With no login to match, the first folder that has a common.ini is taken,
                // whichever terminal it belongs to.
                if (string.IsNullOrEmpty(t.Login)) return ini;
                string login = ReadIniValue(ini, "Common", "Login");
                if (login == t.Login) return ini;
            }
        }
        // An empty result makes ReadEnabled fail, and Apply then exits with code 3.
        return "";
    }

    private static string ReadIniValue(string path, string section, string key)
    {
        // Only IOException, which includes a missing or locked file, is retried: up to 5 reads,
        // 100 ms apart, after which the method returns null. Other exceptions reach the caller.
        for (int attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                // The file is read as UTF-16 (Encoding.Unicode).
                string[] lines = System.IO.File.ReadAllLines(path, Encoding.Unicode);
                bool inSection = false;
                foreach (string raw in lines)
                {
                    string line = raw.Trim();
                    // A header sets inSection for the lines that follow it, with the name compared
                    // case-insensitively, so the key is matched only inside the requested section.
                    if (line.StartsWith("[") && line.EndsWith("]")) { inSection = line.Substring(1, line.Length - 2).Equals(section, StringComparison.OrdinalIgnoreCase); continue; }
                    if (!inSection) continue;
                    int eq = line.IndexOf('=');
                    if (eq <= 0) continue;
                    if (line.Substring(0, eq).Trim().Equals(key, StringComparison.OrdinalIgnoreCase)) return line.Substring(eq + 1).Trim();
                }
                return null;
            }
            catch (System.IO.IOException) { System.Threading.Thread.Sleep(100); }
        }
        return null;
    }

    private static bool ReadEnabled(string iniPath, out bool enabled)
    {
        enabled = false;
        if (string.IsNullOrEmpty(iniPath)) return false;
        string v = ReadIniValue(iniPath, "Experts", "Enabled");
        if (v == null) return false;
        // Only the exact text "1" counts as enabled; any other value is read successfully as
        // disabled.
        enabled = (v == "1");
        return true;
    }

    private static string ToJson(Terminal t)
    {
        return string.Format(CultureInfo.InvariantCulture, "{{\"pid\":{0},\"login\":\"{1}\",\"server\":\"{2}\",\"algoTrading\":{3},\"ini\":\"{4}\"}}",
            t.Pid, t.Login, Escape(t.Server), t.Enabled ? "true" : "false", Escape(t.IniPath));
    }

    /// <summary>
    /// Backslashes are doubled before quotes are escaped; the reverse order would double the
    /// backslash just added for each quote. For example, C:\a"b becomes C:\\a\"b.
    /// </summary>
    private static string Escape(string s) { return s == null ? "" : s.Replace("\\", "\\\\").Replace("\"", "\\\""); }
}

internal static class Native
{
    public const uint WM_COMMAND = 0x0111;
    public const int MT_WMCMD_EXPERTS = 32851; // 0x8053 "Algo Trading"
    public const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

    /// <summary>
    /// Returning false from the callback would stop EnumWindows early.
    /// </summary>
    public delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);
    [DllImport("user32.dll")] public static extern bool EnumWindows(EnumWindowsProc cb, IntPtr lParam);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern int GetClassName(IntPtr hWnd, StringBuilder s, int n);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern int GetWindowText(IntPtr hWnd, StringBuilder s, int n);
    [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern IntPtr PostMessage(IntPtr hWnd, uint msg, IntPtr w, IntPtr l);
    [DllImport("user32.dll")] public static extern bool IsWindow(IntPtr hWnd);
    [DllImport("kernel32.dll", SetLastError = true)] public static extern IntPtr OpenProcess(uint access, bool inherit, uint pid);
    [DllImport("kernel32.dll", SetLastError = true)] public static extern bool CloseHandle(IntPtr h);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] public static extern bool QueryFullProcessImageName(IntPtr h, uint flags, StringBuilder name, ref uint size);
}
