using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

// Fotogrammi da una telecamera o da un file video, letti con FFmpeg come RGB grezzo 640×480.
// Un thread legge l'uscita di ffmpeg e tiene solo l'ultimo fotogramma; Next lo consegna una volta.
public sealed class VideoSource : IDisposable {
    public const int W = 640, H = 480;
    static bool Win { get { return Environment.OSVersion.Platform == PlatformID.Win32NT; } }

    readonly string input;
    Process proc;
    Thread reader;
    readonly object sync = new object();
    Frame last;
    long gen;
    volatile bool running;
    volatile string error;
    readonly Queue<string> log = new Queue<string>();

    public string Label { get; private set; }
    public bool Running { get { return running; } }
    /// <summary>Why the source could not start or stopped; empty while all is well.</summary>
    public string Error { get { return error ?? ""; } }

    VideoSource(string input, string label) { this.input = input; Label = label; }

    /// <summary>ffmpeg beside the program, else on PATH; null when there is none.</summary>
    public static string FindFfmpeg() {
        string exe = Win ? "ffmpeg.exe" : "ffmpeg";
        string local = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe);
        if (File.Exists(local)) return local;
        foreach (string d in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)) {
            try { string p = Path.Combine(d.Trim('"'), exe); if (d.Length > 0 && File.Exists(p)) return p; } catch (ArgumentException) { }
        }
        return null;
    }

    /// <summary>
    /// The cameras: DirectShow video devices as ffmpeg lists them on Windows, the v4l2 capture
    /// nodes (/dev/videoN) elsewhere. None found gives an empty list.
    /// </summary>
    public static List<string> ListCameras() {
        var list = new List<string>();
        if (!Win) {
            if (!Directory.Exists("/dev")) return list;
            foreach (string d in Directory.GetFiles("/dev", "video*")) {
                // Ogni telecamera ha anche nodi di soli metadati: si tiene quello con indice 0.
                string idx = "/sys/class/video4linux/" + Path.GetFileName(d) + "/index";
                if (!File.Exists(idx) || File.ReadAllText(idx).Trim() == "0") list.Add(d);
            }
            list.Sort(StringComparer.Ordinal);
            return list;
        }
        string ff = FindFfmpeg();
        if (ff == null) return list;
        try {
            var psi = new ProcessStartInfo(ff, "-hide_banner -list_devices true -f dshow -i dummy") { UseShellExecute = false, RedirectStandardError = true, CreateNoWindow = true };
            using (Process p = Process.Start(psi)) {
                string all = p.StandardError.ReadToEnd();
                p.WaitForExit(5000);
                // Righe come: [dshow @ ...] "Nome telecamera" (video)
                foreach (string line in all.Split('\n')) {
                    int a = line.IndexOf('"'), b = line.LastIndexOf('"');
                    if (line.Contains("(video)") && a >= 0 && b > a) list.Add(line.Substring(a + 1, b - a - 1));
                }
            }
        } catch (Exception) { }
        return list;
    }

    public static VideoSource Camera(string name) {
        string inp = Win ? "-f dshow -i video=\"" + name + "\"" : "-f v4l2 -i \"" + name + "\"";
        string label = name;
        // Su Linux il nome leggibile della telecamera sta in sysfs.
        string sys = "/sys/class/video4linux/" + Path.GetFileName(name) + "/name";
        if (!Win && File.Exists(sys)) label = File.ReadAllText(sys).Trim() + " (" + name + ")";
        return new VideoSource(inp, label);
    }

    /// <summary>A video file, read at its own speed (-re) like a live camera.</summary>
    public static VideoSource FromFile(string path) { return new VideoSource("-re -i \"" + path + "\"", Path.GetFileName(path)); }

    /// <summary>
    /// Starts ffmpeg and waits up to 10 s for the first frame. False, with Error set, when ffmpeg is
    /// missing, fails to start or ends before any frame.
    /// </summary>
    public bool Start() {
        string ff = FindFfmpeg();
        if (ff == null) { error = "FFmpeg non trovato."; return false; }
        // Adattato a 640×480 senza deformare: bande nere dove il formato non coincide.
        string args = "-hide_banner -loglevel error " + input + " -an -vf \"scale=" + W + ":" + H + ":force_original_aspect_ratio=decrease,pad="
                      + W + ":" + H + ":(ow-iw)/2:(oh-ih)/2\" -pix_fmt rgb24 -f rawvideo -";
        try {
            proc = new Process { StartInfo = new ProcessStartInfo(ff, args) { UseShellExecute = false, RedirectStandardOutput = true,
                                                                             RedirectStandardError = true, RedirectStandardInput = true, CreateNoWindow = true } };
            proc.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e) {
                if (string.IsNullOrEmpty(e.Data)) return;
                lock (log) { log.Enqueue(e.Data); while (log.Count > 4) log.Dequeue(); }
            };
            proc.Start();
            proc.BeginErrorReadLine();
        } catch (Exception ex) { error = ex.Message; return false; }
        running = true;
        reader = new Thread(ReadLoop) { IsBackground = true };
        reader.Start();
        var sw = Stopwatch.StartNew();
        while (running && gen == 0 && sw.ElapsedMilliseconds < 10000) Thread.Sleep(10);
        if (gen > 0) return true;
        if (string.IsNullOrEmpty(error)) error = "Nessun fotogramma dalla sorgente.";
        Dispose();
        return false;
    }

    void ReadLoop() {
        Process p = proc;
        Stream s = p.StandardOutput.BaseStream;
        try {
            while (running) {
                var f = new Frame(W, H);
                int got = 0;
                while (got < f.Rgb.Length) {
                    int n = s.Read(f.Rgb, got, f.Rgb.Length - got);
                    if (n <= 0) break;
                    got += n;
                }
                if (got < f.Rgb.Length) break;
                lock (sync) { last = f; gen++; }
            }
            // Fine del flusso: un errore di ffmpeg (non la fine normale di un file) diventa Error.
            if (running && p.WaitForExit(2000) && p.ExitCode != 0) {
                Thread.Sleep(100);
                lock (log) error = log.Count > 0 ? string.Join("\n", log.ToArray()) : "FFmpeg terminato (codice " + p.ExitCode + ").";
            }
        } catch (Exception ex) { if (running) error = ex.Message; }
        running = false;
    }

    /// <summary>
    /// The newest frame if it came after generation (which is then updated), else null. Each frame
    /// is a new object, so the caller may change it.
    /// </summary>
    public Frame Next(ref long generation) {
        lock (sync) {
            if (last == null || gen == generation) return null;
            generation = gen;
            return last;
        }
    }

    public void Dispose() {
        running = false;
        try { if (proc != null && !proc.HasExited) proc.Kill(); } catch (Exception) { }
        if (reader != null && reader != Thread.CurrentThread) reader.Join(2000);
        if (proc != null) { proc.Dispose(); proc = null; }
    }
}
