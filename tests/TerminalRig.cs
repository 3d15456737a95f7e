using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Starts terminal stand-ins in a fresh temporary folder and runs the built tool against them as a user
/// does, with the Windows API stand-ins on LD_LIBRARY_PATH and the application-data folder in that folder.
/// </summary>
internal sealed class TerminalRig : IDisposable
{
    private static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "stubs", "build"));
    private readonly List<Process> terminals = new List<Process>();

    public readonly string Root = Directory.CreateTempSubdirectory("mt5algo-").FullName;

    /// <summary>
    /// Starts a terminal: portable, from a copy of its executable in a folder of its own, or with its data
    /// folder under the application-data folder when an id is given. A given Enabled value is written to
    /// its common.ini first. Returns once its window is open.
    /// </summary>
    public (int Pid, string Ini) Start(string title, string appDataId = null, string enabled = null)
    {
        string data = appDataId != null ? Path.Combine(Root, "config", "MetaQuotes", "Terminal", appDataId)
            : Path.Combine(Root, string.Format(CultureInfo.InvariantCulture, "portable{0}", terminals.Count));
        ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(Stubs, "terminal"));
        psi.ArgumentList.Add(title);
        if (appDataId != null) psi.ArgumentList.Add(data);
        else
        {
            Directory.CreateDirectory(data);
            psi.FileName = Path.Combine(data, "terminal");
            File.Copy(Path.Combine(Stubs, "terminal"), psi.FileName);
        }
        string ini = Path.Combine(data, "config", "common.ini");
        if (enabled != null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ini));
            WriteIni(ini, enabled);
        }
        Process p = Process.Start(Environ(psi));
        terminals.Add(p);
        string window = Path.Combine(Root, "windows", p.Id.ToString(CultureInfo.InvariantCulture));
        for (int i = 0; i < 100 && !File.Exists(window); i++) Thread.Sleep(50);
        return (p.Id, ini);
    }

    public (int Code, string Out, string Err) Run(params string[] args)
    {
        ProcessStartInfo psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "MT5AlgoControl.dll"));
        foreach (string a in args) psi.ArgumentList.Add(a);
        using (Process p = Process.Start(Environ(psi)))
        {
            Task<string> err = p.StandardError.ReadToEndAsync();
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return (p.ExitCode, output, err.Result);
        }
    }

    public static void WriteIni(string path, string enabled)
    {
        File.WriteAllText(path, "[Experts]\r\nEnabled=" + enabled + "\r\n", Encoding.Unicode);
    }

    public static string ReadIni(string path)
    {
        return File.ReadAllText(path, Encoding.Unicode);
    }

    private ProcessStartInfo Environ(ProcessStartInfo psi)
    {
        psi.Environment["LD_LIBRARY_PATH"] = Stubs;
        psi.Environment["WINSTUB_WINDOWS"] = Path.Combine(Root, "windows");
        psi.Environment["XDG_CONFIG_HOME"] = Path.Combine(Root, "config");
        return psi;
    }

    public void Dispose()
    {
        foreach (Process p in terminals)
        {
            p.Kill();
            p.WaitForExit();
        }
        Directory.Delete(Root, true);
    }
}
