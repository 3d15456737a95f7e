using System.Globalization;
using System.IO;
using System.Threading;
using Xunit;

public sealed class JobTests
{
    private static string Line(int pid, string login, string server, int enabled, string ini)
    {
        // The trailing newline lets Contains match a whole output line rather than a prefix of a
        // longer one.
        return string.Format(CultureInfo.InvariantCulture, "pid={0} login={1} server='{2}' enabled={3} ini='{4}'\n", pid, login, server, enabled, ini);
    }

    [Fact]
    public void ListShowsPortableAndAppDataTerminalsAndFiltersByLogin()
    {
        using (TerminalRig rig = new TerminalRig())
        {
            (int Pid, string Ini) portable = rig.Start("12345678 - Demo-Server: Hedge");
            (int Pid, string Ini) appData = rig.Start("87654321 - Live-Server", "ABC123");
            (int Code, string Out, string Err) all = rig.Run("list");
            Assert.Equal(0, all.Code);
            // The title "12345678 - Demo-Server: Hedge" yields login 12345678 and server
            // "Demo-Server", dropping the text after the colon. No Enabled value was written, so
            // enabled reads 0.
            Assert.Contains(Line(portable.Pid, "12345678", "Demo-Server", 0, portable.Ini), all.Out);
            Assert.Contains(Line(appData.Pid, "87654321", "Live-Server", 0, appData.Ini), all.Out);
            // With a login filter, exactly one line remains, so the whole output is compared
            // instead of using Contains.
            Assert.Equal(Line(appData.Pid, "87654321", "Live-Server", 0, appData.Ini), rig.Run("list", "--login", "87654321").Out);
        }
    }

    [Fact]
    public void StatusJsonPrintsTheTerminalAskedFor()
    {
        using (TerminalRig rig = new TerminalRig())
        {
            rig.Start("12345678 - Demo-Server");
            (int Pid, string Ini) wanted = rig.Start("87654321 - Live \"EU\": Hedge", null, "1");
            (int Code, string Out, string Err) r = rig.Run("status", "--json", "--login", "87654321");
            Assert.Equal(0, r.Code);
            // Braces are doubled for string.Format. The title's server part, Live "EU", appears
            // with its quotes escaped, and Enabled=1 becomes algoTrading true.
            Assert.Equal(string.Format(CultureInfo.InvariantCulture,
                "{{\"pid\":{0},\"login\":\"87654321\",\"server\":\"Live \\\"EU\\\"\",\"algoTrading\":true,\"ini\":\"{1}\"}}\n", wanted.Pid, wanted.Ini), r.Out);
        }
    }

    [Fact]
    public void OnAndOffReachTheStateInTheTerminalsFile()
    {
        using (TerminalRig rig = new TerminalRig())
        {
            (int Pid, string Ini) t = rig.Start("12345678 - Demo-Server");
            (int Code, string Out, string Err) on = rig.Run("on");
            Assert.Equal(0, on.Code);
            // Only the prefix is checked, because the text after "after " varies between runs.
            Assert.StartsWith("ok: Algo Trading now ON (login=12345678, after ", on.Out);
            // ReadIni decodes UTF-16, the same encoding WriteIni uses, so the substring check sees
            // plain text.
            Assert.Contains("Enabled=1", TerminalRig.ReadIni(t.Ini));
            (int Code, string Out, string Err) off = rig.Run("off");
            Assert.Equal(0, off.Code);
            Assert.StartsWith("ok: Algo Trading now OFF (login=12345678, after ", off.Out);
            Assert.Contains("Enabled=0", TerminalRig.ReadIni(t.Ini));
        }
    }

    [Fact]
    public void ToggleFlipsFromTheStateRead()
    {
        using (TerminalRig rig = new TerminalRig())
        {
            (int Pid, string Ini) t = rig.Start("12345678 - Demo-Server");
            // With no common.ini the state reads as off, so the first toggle turns it ON and the
            // second turns it OFF.
            Assert.StartsWith("ok: Algo Trading now ON", rig.Run("toggle").Out);
            Assert.Contains("Enabled=1", TerminalRig.ReadIni(t.Ini));
            Assert.StartsWith("ok: Algo Trading now OFF", rig.Run("toggle").Out);
            Assert.Contains("Enabled=0", TerminalRig.ReadIni(t.Ini));
        }
    }

    [Fact]
    public void OnWhenAlreadyOnPostsNothing()
    {
        using (TerminalRig rig = new TerminalRig())
        {
            (int Pid, string Ini) t = rig.Start("12345678 - Demo-Server", null, "1");
            (int Code, string Out, string Err) r = rig.Run("on");
            Assert.Equal(0, r.Code);
            // No change is still a success, so the exit code is 0.
            Assert.Equal("already ON (no change)\n", r.Out);
            // An unreadable file is no state: neither "off" may claim it nor "on" flip the terminal.
            string missing = Path.Combine(rig.Root, "missing.ini");
            // The tuple comparison checks the exit code and both streams at once, and standard
            // output must be empty.
            Assert.Equal((3, "", "cannot read the Algo Trading state from '" + missing + "'\n"), rig.Run("off", "--ini", missing));
            Assert.Equal(3, rig.Run("on", "--ini", missing).Code);
            // A posted command is handled after the tool has ended, so give it time to show.
            Thread.Sleep(500);
            // Enabled=1 still present shows that neither failed command changed the terminal.
            Assert.Contains("Enabled=1", TerminalRig.ReadIni(t.Ini));
        }
    }

    [Fact]
    public void IniOptionIsReadForEveryTerminalAndTimesOutWhenItNeverChanges()
    {
        using (TerminalRig rig = new TerminalRig())
        {
            (int Pid, string Ini) a = rig.Start("111 - A", null, "1");
            (int Pid, string Ini) b = rig.Start("222 - B");
            string other = Path.Combine(rig.Root, "other.ini");
            TerminalRig.WriteIni(other, "0");
            string list = rig.Run("list", "--ini", other).Out;
            // --ini replaces each terminal's own file: terminal A wrote Enabled=1, yet both lines
            // report 0 and the path of other.ini.
            Assert.Contains(Line(a.Pid, "111", "A", 0, other), list);
            Assert.Contains(Line(b.Pid, "222", "B", 0, other), list);
            (int Code, string Out, string Err) on = rig.Run("on", "--ini", other, "--timeout-ms", "400");
            // The terminals never write to other.ini, so it stays at 0 and "on" gives up after 400
            // ms with exit code 3.
            Assert.Equal(3, on.Code);
            Assert.Equal("state did not reach ON within 400 ms\n", on.Err);
            Assert.Contains("Enabled=0", TerminalRig.ReadIni(other));
        }
    }

    [Fact]
    public void NoTerminalOrNoSuchLoginExitsTwo()
    {
        using (TerminalRig rig = new TerminalRig())
        {
            (int Code, string Out, string Err) none = rig.Run("status");
            Assert.Equal(2, none.Code);
            // With no terminal started, the window folder is empty.
            Assert.StartsWith("No MetaTrader 5 terminal window found", none.Err);
            rig.Start("12345678 - Demo-Server");
            (int Code, string Out, string Err) unknown = rig.Run("on", "--login", "999");
            Assert.Equal(2, unknown.Code);
            // A terminal exists here, but none has login 999, so the message names the login.
            Assert.Equal("No terminal with login 999\n", unknown.Err);
        }
    }

    [Fact]
    public void UsageErrorsExitFour()
    {
        using (TerminalRig rig = new TerminalRig())
        {
            rig.Start("12345678 - Demo-Server");
            Assert.Equal((4, "", "unknown option: --bogus\n"), rig.Run("list", "--bogus"));
            // "5s" is not a bare number of milliseconds, so it is rejected.
            Assert.Equal((4, "", "invalid --timeout-ms: 5s\n"), rig.Run("on", "--timeout-ms", "5s"));
            // An unknown command also exits 4.
            Assert.Equal(4, rig.Run("frob").Code);
        }
    }

    [Fact]
    public void TitleWithoutLoginShowsQuestionMarkAndOtherEnabledValueReadsOff()
    {
        using (TerminalRig rig = new TerminalRig())
        {
            (int Pid, string Ini) t = rig.Start("MetaTrader 5", null, "true");
            // A title with no " - " part gives login "?" and an empty server, and an Enabled value
            // of "true" rather than "1" reads as 0.
            Assert.Equal(Line(t.Pid, "?", "", 0, t.Ini), rig.Run("list").Out);
        }
    }
}
