using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

/// <summary>
/// The built program started as a user starts it with --control (under xvfb-run, MONO_IOMAP=all),
/// driven through its remote control: the port and key come from control.json in its data folder.
/// Use it as an xunit class fixture; Dispose stops the program.
/// </summary>
public sealed class ProgramRunner : IDisposable
{
    public static string Exe { get { return typeof(MainForm).Assembly.Location; } }
    static string ControlFile { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Nice3DMaker", "control.json"); } }

    Process xvfb;
    readonly StringBuilder log = new StringBuilder();
    public int Port, Pid;
    public string Token;

    public ProgramRunner()
    {
        // a control.json left by an earlier run has another key: wait for the new one
        string old = File.Exists(ControlFile) ? File.ReadAllText(ControlFile) : "";
        var psi = new ProcessStartInfo("xvfb-run", "-a -s \"-screen 0 1600x1000x24\" mono \"" + Exe + "\" --control")
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Path.GetDirectoryName(Exe) };
        psi.EnvironmentVariables["MONO_IOMAP"] = "all";
        xvfb = Process.Start(psi);
        xvfb.OutputDataReceived += (s, e) => { lock (log) log.AppendLine(e.Data); };
        xvfb.ErrorDataReceived += (s, e) => { lock (log) log.AppendLine(e.Data); };
        xvfb.BeginOutputReadLine(); xvfb.BeginErrorReadLine();
        for (int i = 0; i < 600; i++)
        {
            string now = "";
            try { if (File.Exists(ControlFile)) now = File.ReadAllText(ControlFile); } catch (IOException) { }
            if (now.Length > 0 && now != old && now.EndsWith("}"))
            {
                var d = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(now);
                // another copy of the program started meanwhile writes the same file: only this exe counts
                string cmd = "";
                try { cmd = File.ReadAllText("/proc/" + d["pid"] + "/cmdline"); } catch (IOException) { }
                if (cmd.Contains(Exe)) { Port = (int)d["port"]; Token = (string)d["token"]; Pid = (int)d["pid"]; return; }
                old = now;
            }
            if (xvfb.HasExited) break;
            Thread.Sleep(200);
        }
        Dispose();
        throw new InvalidOperationException("il programma non ha scritto control.json:\n" + Log);
    }

    public string Log { get { lock (log) return log.ToString(); } }

    /// <summary>
    /// The main window built in this process as an offscreen run of Program.Main builds it:
    /// behind the licence check, placed off screen.
    /// </summary>
    public static MainForm Window()
    {
        NiceLicense.Silent = true;
        if (!NiceLicense.Check("3d", "Nice 3D Maker")) throw new InvalidOperationException("licenza scaduta");
        return new MainForm { StartPosition = System.Windows.Forms.FormStartPosition.Manual, Location = new System.Drawing.Point(-5000, 0) };
    }

    /// <summary>
    /// Real clicks and keys on this process's display (xdotool), handled by the program's message
    /// loop (Application.Run), which gives Tab and the shortcuts to the window as the program does.
    /// A window that a wrong key opened meanwhile (Importa) is closed, so the test goes on and fails.
    /// </summary>
    public static void Xdo(System.Windows.Forms.Form main, string args)
    {
        // a window that never appears (search --sync) ends the wait after 30 s
        var x = Process.Start("timeout", "30 xdotool " + args);
        var ctx = new System.Windows.Forms.ApplicationContext();
        var t = new System.Windows.Forms.Timer { Interval = 50 };
        int after = 0;
        t.Tick += delegate
        {
            if (!x.HasExited || ++after <= 8) return;
            var open = new List<System.Windows.Forms.Form>();
            foreach (System.Windows.Forms.Form d in System.Windows.Forms.Application.OpenForms) if (d != main) open.Add(d);
            foreach (System.Windows.Forms.Form d in open) d.Close();
            if (open.Count == 0) { t.Dispose(); ctx.ExitThread(); }
        };
        t.Start(); System.Windows.Forms.Application.Run(ctx);
    }

    /// <summary>GET on the program's server; returns the status code and the body.</summary>
    public int Get(string route, string token, out byte[] body)
    {
        var rq = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + Port + route);
        rq.Headers["X-Token"] = token; rq.Timeout = 120000; rq.Proxy = null;
        HttpWebResponse rs;
        try { rs = (HttpWebResponse)rq.GetResponse(); }
        catch (WebException ex) when (ex.Response != null) { rs = (HttpWebResponse)ex.Response; }
        using (rs)
        using (var ms = new MemoryStream())
        {
            rs.GetResponseStream().CopyTo(ms);
            body = ms.ToArray();
            return (int)rs.StatusCode;
        }
    }

    byte[] Ok(string route)
    {
        byte[] b;
        int code = Get(route, Token, out b);
        if (code != 200) throw new InvalidOperationException(route + " -> " + code + ": " + Encoding.UTF8.GetString(b));
        return b;
    }

    /// <summary>Runs command lines (separated by ';') and returns the replies, one a line.</summary>
    public string Cmd(string line) { return Encoding.UTF8.GetString(Ok("/cmd?c=" + Uri.EscapeDataString(line))).Trim(); }

    /// <summary>/state, parsed: objects as Dictionary, arrays as object[].</summary>
    public Dictionary<string, object> State()
    {
        return (Dictionary<string, object>)new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(Encoding.UTF8.GetString(Ok("/state")));
    }

    public byte[] Screenshot(bool onlyView) { return Ok("/screenshot" + (onlyView ? "?view=1" : "")); }

    public void Stop() { Dispose(); }

    public void Dispose()
    {
        try { if (Pid > 0) Process.GetProcessById(Pid).Kill(); } catch (ArgumentException) { } catch (InvalidOperationException) { }
        if (xvfb != null && !xvfb.WaitForExit(15000)) try { xvfb.Kill(); } catch (InvalidOperationException) { }
        // killed, the program cannot remove its own control.json
        try { if (Token != null && File.Exists(ControlFile) && File.ReadAllText(ControlFile).Contains(Token)) File.Delete(ControlFile); } catch (IOException) { }
        Pid = 0;
    }
}
