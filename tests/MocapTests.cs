using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

/// <summary>
/// Motion capture: the trackers run small ONNX models made here (inputs as the MediaPipe models,
/// constant outputs) through OnnxModel and onnxruntime; a clip made with ffmpeg stands in for the
/// camera.
/// </summary>
public class MocapTests
{
    // ---- modelli ONNX minimi: un ingresso float, uscite costanti (nodi Constant) ----

    static void Varint(Stream s, ulong v) { while (v >= 0x80) { s.WriteByte((byte)(v | 0x80)); v >>= 7; } s.WriteByte((byte)v); }
    static void Field(Stream s, int field, byte[] b) { Varint(s, (ulong)(field << 3 | 2)); Varint(s, (ulong)b.Length); s.Write(b, 0, b.Length); }
    static void Field(Stream s, int field, string t) { Field(s, field, Encoding.UTF8.GetBytes(t)); }
    static void Field(Stream s, int field, long v) { Varint(s, (ulong)(field << 3)); Varint(s, (ulong)v); }
    static byte[] Msg(Action<Stream> w) { var m = new MemoryStream(); w(m); return m.ToArray(); }

    static byte[] ValueInfo(string name, long[] dims)
    {
        // ValueInfoProto { name, type { tensor_type { elem_type FLOAT, shape { dim { dim_value } } } } }
        return Msg(s => { Field(s, 1, name); Field(s, 2, Msg(t => Field(t, 1, Msg(tt => { Field(tt, 1, 1); Field(tt, 2, Msg(sh => { foreach (long d in dims) Field(sh, 1, Msg(dd => Field(dd, 1, d))); })); })))); });
    }

    /// <summary>An ONNX model with one float input of shape inDims and outputs[k] as constant output k, shape [1, n].</summary>
    internal static void WriteModel(string path, long[] inDims, params float[][] outputs)
    {
        byte[] graph = Msg(g =>
        {
            for (int k = 0; k < outputs.Length; k++)
            {
                var raw = new byte[outputs[k].Length * 4];
                Buffer.BlockCopy(outputs[k], 0, raw, 0, raw.Length);
                byte[] tensor = Msg(t => { Field(t, 1, 1); Field(t, 1, outputs[k].Length); Field(t, 2, 1); Field(t, 9, raw); });
                byte[] attr = Msg(a => { Field(a, 1, "value"); Field(a, 5, tensor); Field(a, 20, 4); });
                Field(g, 1, Msg(n => { Field(n, 2, "out" + k); Field(n, 4, "Constant"); Field(n, 5, attr); }));
            }
            Field(g, 2, "test");
            Field(g, 11, ValueInfo("input", inDims));
            for (int k = 0; k < outputs.Length; k++) Field(g, 12, ValueInfo("out" + k, new long[] { 1, outputs[k].Length }));
        });
        File.WriteAllBytes(path, Msg(m => { Field(m, 1, 7); Field(m, 8, Msg(o => { Field(o, 1, ""); Field(o, 2, 13); })); Field(m, 7, graph); }));
    }

    static float[] Fill(int n, float v) { var a = new float[n]; for (int i = 0; i < n; i++) a[i] = v; return a; }

    /// <summary>Detector outputs with one anchor found: its box (w,h) and key points as offsets from the anchor, in input pixels.</summary>
    static float[][] Detection(int anchors, int nkp, int hit, float w, float h, params float[] kp)
    {
        int stride = 4 + 2 * nkp;
        float[] reg = new float[anchors * stride], cls = Fill(anchors, -10);
        cls[hit] = 10;
        reg[hit * stride + 2] = w; reg[hit * stride + 3] = h;
        Array.Copy(kp, 0, reg, hit * stride + 4, kp.Length);
        return new[] { reg, cls };
    }

    static string NewDir()
    {
        string d = Path.Combine(Path.GetTempPath(), "n3d-mocap-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>Face, body and hand models in dir, each with the given landmark outputs.</summary>
    static void WriteAll(string dir)
    {
        // Corpo: ancora 0 dello strato a passo 8 nella cella (13,14); punto 1 a destra del punto 0 (ritaglio ruotato di 90°).
        float[][] pd = Detection(2254, 4, (14 * 28 + 13) * 2, 50, 50, 0, 0, 40, 0, 0, 0, 0, 0);
        WriteModel(Path.Combine(dir, "pose_detector.onnx"), new long[] { 1, 224, 224, 3 }, pd[0], pd[1]);
        var lm = new float[39 * 5];
        for (int i = 0; i < 39; i++) { lm[i * 5] = 128; lm[i * 5 + 1] = 128; lm[i * 5 + 3] = 5; lm[i * 5 + 4] = 5; }
        lm[1] = 64; lm[34 * 5 + 1] = 64;    // punto 0 e punto 34 a un quarto sopra il centro del ritaglio
        var world = new float[39 * 3]; world[1] = -1;
        // Corpo in piedi con le braccia alzate (x a sinistra del soggetto, y in giu', metri), scritto
        // ruotato di -90° perche' il tracker lo gira con il ritaglio.
        float[] body = { 11, .2f, -.5f, 12, -.2f, -.5f, 13, .2f, -.8f, 14, -.2f, -.8f, 15, .2f, -1.1f, 16, -.2f, -1.1f,
                         17, .18f, -1.2f, 18, -.18f, -1.2f, 19, .22f, -1.2f, 20, -.22f, -1.2f, 23, .1f, 0, 24, -.1f, 0,
                         25, .1f, .4f, 26, -.1f, .4f, 27, .1f, .8f, 28, -.1f, .8f, 31, .1f, .8f, 32, -.1f, .8f };
        for (int k = 0; k < body.Length; k += 3) { world[(int)body[k] * 3] = body[k + 2]; world[(int)body[k] * 3 + 1] = -body[k + 1]; }
        world[31 * 3 + 2] = world[32 * 3 + 2] = -.1f;
        WriteModel(Path.Combine(dir, "pose_landmarks.onnx"), new long[] { 1, 256, 256, 3 }, lm, new float[] { 1 }, new float[1], new float[1], world);

        // Volto: occhi (punti 0 e 1) in orizzontale, riquadro 20×20 nell'ingresso da 128.
        float[][] fd = Detection(896, 6, (9 * 16 + 7) * 2, 20, 20, -5, 0, 5, 0, 0, 0, 0, 0, 0, 0, 0, 0);
        WriteModel(Path.Combine(dir, "face_detector.onnx"), new long[] { 1, 128, 128, 3 }, fd[0], fd[1]);
        var fp = Fill(478 * 3, 128);
        for (int i = 0; i < 478; i++) fp[i * 3 + 2] = 0;
        fp[3] = 192; fp[5] = 10;                         // punto 1 (naso): un quarto a destra, z 10
        fp[33 * 3] = 96; fp[263 * 3] = 160;              // occhi
        fp[10 * 3 + 1] = 64; fp[152 * 3 + 1] = 192;      // fronte e mento
        WriteModel(Path.Combine(dir, "face_landmarks.onnx"), new long[] { 1, 256, 256, 3 }, fp, new float[] { 5 });
        var bl = new float[52]; for (int i = 0; i < 52; i++) bl[i] = i / 100f;
        WriteModel(Path.Combine(dir, "face_blendshapes.onnx"), new long[] { 1, 146, 2 }, bl);

        // Mani: un palmo 30×30 nell'ingresso da 192, polso sotto e medio sopra il centro.
        float[][] hd = Detection(2016, 7, (12 * 24 + 10) * 2, 30, 30, 0, 10, 0, 0, 0, -10, 0, 0, 0, 0, 0, 0, 0, 0);
        WriteModel(Path.Combine(dir, "palm_detector.onnx"), new long[] { 1, 192, 192, 3 }, hd[0], hd[1]);
        var hl = Fill(21 * 3, 112); hl[1] = 168; hl[2] = 0;   // polso a un quarto sotto il centro
        WriteModel(Path.Combine(dir, "hand_landmarks.onnx"), new long[] { 1, 224, 224, 3 }, hl, new float[] { 0.9f }, new float[] { 1 }, new float[21 * 3]);
    }

    static void Near(double want, double got, string what) { Assert.True(Math.Abs(want - got) < 0.05, what + ": atteso " + want + ", trovato " + got); }

    [Fact]
    public void PoseLandsWhereTheRotatedCropMapsIt()
    {
        string dir = NewDir();
        WriteAll(dir);
        using (var t = new PoseTracker(dir, 1))
        {
            var f = new Frame(640, 480);
            PoseResult r = t.Process(f);
            Assert.True(r.Ok);
            // Letterbox 640×480 → 224: s = 0.35, py = 28. Ancora (13.5, 14.5)/28; punto 1 a +40 px.
            double cx = 13.5 * 8 / 0.35, cy = (14.5 * 8 - 28) / 0.35, size = 2.5 * 40 / 0.35;
            // Il ritaglio e' ruotato di 90°: il suo "sopra" punta a destra nel fotogramma.
            Near(cx + size / 4, r.Screen[0], "punto 0 x"); Near(cy, r.Screen[1], "punto 0 y");
            Near(cx, r.Screen[2], "punto 1 x"); Near(cy, r.Screen[3], "punto 1 y");
            Near(Vision.Sigmoid(5), r.Vis[11], "visibilita'");
            Near(1, r.World[0], "mondo x"); Near(0, r.World[1], "mondo y");
            Assert.Equal(33 * 2, r.Screen.Length);
            // Fotogramma seguente: il ritaglio viene dai punti 33 e 34 (lato 2.5 × size/4), non dal rilevatore.
            r = t.Process(f);
            Near(cx + 2.5 * size / 4 / 4, r.Screen[0], "punto 0 x seguito");
            t.Reset();
            Near(cx + size / 4, t.Process(f).Screen[0], "punto 0 x dopo Reset");
        }
        Directory.Delete(dir, true);
    }

    [Fact]
    public void FaceLandsInTheCropWithBlendshapesAndHead()
    {
        string dir = NewDir();
        WriteAll(dir);
        using (var t = new FaceTracker(dir, 1))
        {
            FaceResult r = t.Process(new Frame(640, 480));
            Assert.True(r.Ok);
            // Letterbox → 128: s = 0.2, py = 16. Riquadro 20/0.2 = 100 px, ritaglio 1.5 volte.
            double cx = 7.5 * 8 / 0.2, cy = (9.5 * 8 - 16) / 0.2, size = 150;
            Near(cx, r.Pts[0], "punto 0 x"); Near(cy, r.Pts[1], "punto 0 y");
            Near(cx + size / 4, r.Pts[3], "naso x"); Near(10 * size / 256, r.Pts[5], "naso z");
            Assert.Equal(52, r.Blend.Length);
            Near(0.25, r.Blend[25], Mocap.BlendNames[25]);
            Assert.Equal("jawOpen", Mocap.BlendNames[25]);
            Near(1, Math.Abs(r.Head[3]), "testa dritta");
        }
        Directory.Delete(dir, true);
    }

    [Fact]
    public void HandsFollowThePalmAtTheWristElseThePosePoints()
    {
        string dir = NewDir();
        WriteAll(dir);
        using (var t = new HandTracker(dir, 1))
        {
            var f = new Frame(640, 480);
            List<Vision.Det> palms = t.Palms(f);
            Assert.Single(palms);
            // Letterbox → 192 con 0..1: s = 0.3, py = 24. Palmo di 100 px centrato sull'ancora.
            double ax = 10.5 * 8 / 0.3, ay = (12.5 * 8 - 24) / 0.3;
            Near(ax - 50, palms[0].Box[0], "palmo x0");
            var p = new PoseResult { Ok = true };
            p.Vis[15] = p.Vis[16] = 1;
            p.Screen[30] = ax; p.Screen[31] = ay + 33;                                    // polso 15 sul palmo
            p.Screen[32] = 100; p.Screen[33] = 300;                                       // polso 16 lontano
            p.Screen[36] = 120; p.Screen[37] = 240; p.Screen[40] = 90; p.Screen[41] = 240; // mignolo 18, indice 20
            HandResult[] h = t.Process(f, p);
            Assert.True(h[0].Ok && h[1].Ok);
            Near(0.9, h[0].Conf, "conf");
            // Dal palmo: centro spostato di mezzo riquadro verso le dita, lato 260; polso a un quarto sotto.
            Near(ax, h[0].Screen[0], "mano 0 x"); Near(ay - 50 + 65, h[0].Screen[1], "mano 0 y");
            // Dal corpo: centro sul medio (100,240), lato 2.7 × 60.
            Near(100, h[1].Screen[0], "mano 1 x"); Near(240 + 2.7 * 60 / 4, h[1].Screen[1], "mano 1 y");
            // Senza corpo e senza mani seguite non c'e' niente da cercare.
            t.Reset();
            HandResult[] none = t.Process(f, new PoseResult());
            Assert.False(none[0].Ok || none[1].Ok);
            Assert.Equal(42, none[0].Screen.Length);
        }
        Directory.Delete(dir, true);
    }

    [Fact]
    public void MocaptestPrintsFaceBodyAndHands()
    {
        // I modelli vanno dove li cerca il programma: models/mocap accanto all'exe.
        string dir = Path.Combine(Path.GetDirectoryName(ProgramRunner.Exe), "models", "mocap");
        Directory.CreateDirectory(dir);
        string png = Path.Combine(Path.GetTempPath(), "n3d-mocap-" + Guid.NewGuid().ToString("N") + ".png");
        try
        {
            WriteAll(dir);
            using (var b = new System.Drawing.Bitmap(640, 480)) b.Save(png);
            string output;
            int rc = CheckModeTests.Exec(out output, 120000, "--mocaptest", png);
            Assert.True(rc == 0, output);
            Assert.Contains("immagine 640x480", output);
            Assert.Contains("volto: ok=True", output);
            Assert.Contains("espressioni: noseSneerRight=0.510", output);
            Assert.Contains("corpo: ok=True", output);
            Assert.Contains("mani: sx ok=True", output);
        }
        finally { Directory.Delete(dir, true); File.Delete(png); }
    }

    static object Call(MainForm f, string name, params object[] args)
    {
        return typeof(MainForm).GetMethod(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(f, args);
    }

    static void Pump(int ms)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < ms) { System.Windows.Forms.Application.DoEvents(); System.Threading.Thread.Sleep(5); }
    }

    [Fact]
    public void CaptureFromAClipMovesTheFigureAndRecordsKeys()
    {
        string dir = Path.Combine(Path.GetDirectoryName(ProgramRunner.Exe), "models", "mocap"), tmp = NewDir();
        Directory.CreateDirectory(dir);
        var f = ProgramRunner.Window();
        try
        {
            WriteAll(dir);
            string clip = Clip(tmp, "320x240", 4);
            f.Show(); System.Windows.Forms.Application.DoEvents();
            // Una figura (il cubo appena aggiunto resta scelto) con scheletro umanoide e pesi.
            string cube = ((string)Call(f, "RunCommand", "add cubo")).Substring(3);
            Assert.StartsWith("ok", (string)Call(f, "RunCommand", "rig on"));
            Call(f, "RunCommand", "humanoid");
            Call(f, "RunCommand", "autoweights");
            var scene = (SceneData)typeof(MainForm).GetField("scene", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(f);
            Assert.True(Rig.IsRigged(scene.Objects.Find(o => o.Name == cube)));
            // Un'immagine sola dal controllo remoto (mocapimage) muove gia' la figura.
            string png = Path.Combine(tmp, "a.png");
            using (var b = new System.Drawing.Bitmap(640, 480)) b.Save(png);
            int up = scene.Bones.FindIndex(b => b.Name == "L_Upperarm");
            Assert.Contains("corpo ok", (string)Call(f, "RunCommand", "mocapimage " + png));
            Assert.True(Math.Abs(scene.Bones[up].PoseR[3]) < 0.99, "mocapimage non ha mosso il braccio");
            scene.Bones[up].PoseR = new double[] { 0, 0, 0, 1 };
            // Senza telecamera il pulsante apre il menù Sorgente al puntatore: «Da un file video…» è la
            // seconda voce, poi il nome del video nella finestra dei file (clic e tasti veri, xdotool).
            f.Location = System.Drawing.Point.Empty; System.Windows.Forms.Application.DoEvents();
            var cam = (System.Windows.Forms.Control)typeof(MainForm).GetField("camBtn", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(f);
            System.Drawing.Point b0 = cam.PointToScreen(new System.Drawing.Point(cam.Width / 2, cam.Height / 2));
            string xdo = Path.Combine(tmp, "sorgente.xdo");
            File.WriteAllText(xdo, "mousemove " + b0.X + " " + b0.Y + " click 1\nsleep 1.5\nmousemove_relative 70 40 click 1\n"
                + "search --sync --name \"Video da cui\"\nmousemove --window %1 40 40\nsleep 0.5\ntype --delay 10 " + clip + "\nkey Return\n");
            ProgramRunner.Xdo(f, xdo);
            Pump(800);
            Assert.True(Math.Abs(scene.Bones[up].PoseR[3]) < 0.99, "il braccio non si e' mosso");
            Call(f, "ToggleRecord");
            Pump(1000);
            Call(f, "ToggleRecord");
            string st = (string)Call(f, "RunCommand", "animstate");
            Assert.StartsWith("Registrazione", st);
            Assert.True(st.Substring(st.IndexOf("chiavi:") + 7).Trim().Split(' ').Length >= 3, st);
            Call(f, "StopCapture");
        }
        finally { f.Dispose(); Directory.Delete(dir, true); Directory.Delete(tmp, true); }
    }

    internal static string Clip(string dir, string size, int seconds = 1)
    {
        string clip = Path.Combine(dir, "clip.mp4");
        var psi = new System.Diagnostics.ProcessStartInfo("ffmpeg", "-loglevel error -y -f lavfi -i testsrc=size=" + size + ":rate=10 -t " + seconds + " -pix_fmt yuv420p \"" + clip + "\"") { UseShellExecute = false };
        using (var p = System.Diagnostics.Process.Start(psi)) p.WaitForExit();
        return clip;
    }

    [Fact]
    public void VideoSourceReadsTheClipAt640x480KeepingItsShape()
    {
        string dir = NewDir();
        // 16:9 → 640×360 con bande nere di 60 px sopra e sotto.
        using (var v = VideoSource.FromFile(Clip(dir, "320x180")))
        {
            Assert.True(v.Start(), v.Error);
            long gen = 0; int n = 0; Frame last = null;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            while ((v.Running || n == 0) && sw.ElapsedMilliseconds < 10000)
            {
                Frame f = v.Next(ref gen);
                if (f == null) { System.Threading.Thread.Sleep(5); continue; }
                n++; last = f;
            }
            Assert.True(n >= 5, "fotogrammi " + n);
            Assert.Equal(640, last.W); Assert.Equal(480, last.H);
            Assert.Equal(0, last.Rgb[(10 * 640 + 320) * 3] + last.Rgb[(10 * 640 + 320) * 3 + 1] + last.Rgb[(10 * 640 + 320) * 3 + 2]);
            int mid = 0; for (int i = 240 * 640 * 3; i < 241 * 640 * 3; i++) mid += last.Rgb[i];
            Assert.NotEqual(0, mid);
            Assert.Equal("", v.Error);
        }
        using (var bad = VideoSource.FromFile(Path.Combine(dir, "manca.mp4")))
        {
            Assert.False(bad.Start());
            Assert.NotEqual("", bad.Error);
        }
        Directory.Delete(dir, true);
    }
}
