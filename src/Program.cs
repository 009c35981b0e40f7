using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

// Nice 3D Maker: modella forme 3D semplici con il mouse e preparale per la stampa.
internal static class Program {
    /// <summary>
    /// Windows Forms and the file dialogs need a single-threaded apartment.
    /// </summary>
    [STAThread]
    static void Main(string[] args) {
        // Modalità di verifica headless (--gizmo, --import, --paint e i test):
        // eseguono la verifica e chiudono, senza lanciare l'app vera.
        if (args.Length > 0 && args[0] == "--gizmo") {
            MainForm f = new MainForm();
            // The window is placed off screen but still shown, so the test gets real handles and a
            // finished layout after DoEvents.
            f.StartPosition = FormStartPosition.Manual; f.Location = new System.Drawing.Point(-5000, 0);
            f.Show(); Application.DoEvents();
            f.GizmoTest();
            // Exiting here means Application.Run never starts in test mode.
            Environment.Exit(0);
        } else if (args.Length > 1 && args[0] == "--import") {
            // Verifica headless dell'import multi-parte: elenca le parti ricavate da un
            // file e le misure della cassa di ciascuna, senza aprire la finestra.
            try {
                string note; List<TexImg> imgs;
                List<SceneObject> objs = Importers.Load(args[1], out note, out imgs);
                Console.WriteLine("OK " + Path.GetFileName(args[1]) + ": " + note);
                foreach (SceneObject o in objs) {
                    Mesh m = Meshes.For(o);
                    // With no vertices, these starting values are printed unchanged as 1e9 and
                    // -1e9.
                    double mn = 1e9, mx = -1e9;
                    // Vertices are transformed first, so the range is the part's Y extent in the
                    // scene, not in the mesh.
                    foreach (V3 p in m.V) { V3 q = Meshes.Transform(p, o); mn = Math.Min(mn, q.Y); mx = Math.Max(mx, q.Y); }
                    Console.WriteLine("  " + o.Name + " facce=" + m.F.Length + " vert=" + m.V.Length
                        + " colore=" + Color.FromArgb(o.ColorArgb).Name + " Y[" + mn.ToString("0.00") + "," + mx.ToString("0.00") + "]");
                }
                Environment.Exit(0);
            } catch (Exception ex) { Console.WriteLine("ERRORE " + ex.Message); Environment.Exit(1); }
        } else if (args.Length > 1 && args[0] == "--paint") {
            // Verifica headless dei pennelli a tempo sulla mesh già costruita.
            MainForm f = new MainForm();
            f.StartPosition = FormStartPosition.Manual; f.Location = new System.Drawing.Point(-5000, 0);
            f.Show(); Application.DoEvents();
            f.PaintTime(args[1]);
            Environment.Exit(0);
        } else if (args.Length > 0 && args[0] == "--csgtest") {
            // The value returned by the test becomes the process exit code.
            Environment.Exit(SelfTests.CsgTest());
        } else if (args.Length > 1 && args[0] == "--bench") {
            MainForm f = new MainForm(); f.StartPosition = FormStartPosition.Manual;
            f.Location = new System.Drawing.Point(-5000, 0); f.Show(); Application.DoEvents();
            f.Bench(args[1]);
            Environment.Exit(0);
        } else if (args.Length > 1 && args[0] == "--mocaptest") {
            Environment.Exit(SelfTests.MocapTest(args[1]));
        } else if (args.Length > 0 && args[0] == "--profile") {
            Environment.Exit(SelfTests.Profile());
        } else if (args.Length > 1 && args[0] == "--shot") {
            Environment.Exit(SelfTests.Shot(args[1]));
        } else if (args.Length > 0 && args[0] == "--editops") {
            Environment.Exit(SelfTests.EditOpsTest());
        } else if (args.Length > 0 && args[0] == "--modelops") {
            Environment.Exit(SelfTests.ModelOpsTest());
        } else if (args.Length > 0 && args[0] == "--rigtools") {
            Environment.Exit(SelfTests.RigToolsTest());
        } else if (args.Length > 0 && args[0] == "--shapetest") {
            Environment.Exit(SelfTests.ShapeTest());
        } else if (args.Length > 0 && args[0] == "--uvtest") {
            Environment.Exit(SelfTests.UvToolsTest());
        } else if (args.Length > 0 && args[0] == "--animadv") {
            Environment.Exit(SelfTests.AnimAdvTest());
        } else if (args.Length > 0 && args[0] == "--retarget") {
            Environment.Exit(SelfTests.RetargetPoseTest());
        } else if (args.Length > 0 && args[0] == "--printtest") {
            Environment.Exit(SelfTests.PrintTest());
        } else if (args.Length > 0 && args[0] == "--animtest") {
            Environment.Exit(SelfTests.AnimRigTest());
        } else if (args.Length > 0 && args[0] == "--self-test") {
            Environment.Exit(SelfTests.Run());
        }

        // A flag that lacks its required argument, such as "--import" alone, falls through to here
        // and starts the normal app.
        Application.EnableVisualStyles();
        // This throws once any window has been created, so it has to stay before the splash and
        // the main form.
        Application.SetCompatibleTextRenderingDefault(false);
        // Offscreen runs show no license dialogs and no splash.
        bool offscreen = Environment.GetEnvironmentVariable("NICE_OFFSCREEN") == "1";
        // Silent must be set before Check so that offscreen runs open no license dialog.
        if (offscreen) NiceLicense.Silent = true;
        if (!NiceLicense.Check("3d", "Nice 3D Maker")) return;
        // Splash at once, then build the main window behind it and close the
        // splash once the window is shown, after at least 1.3 seconds.
        Stopwatch sw = Stopwatch.StartNew();
        SplashForm sp = null;
        // If the splash fails it is skipped, sp stays null, and the Shown handler does nothing.
        if (!offscreen) { try { sp = new SplashForm(); sp.Show(); Application.DoEvents(); } catch { } }
        MainForm mf = new MainForm();
        mf.Shown += delegate {
            if (sp == null) return;
            // For example, if the window is shown after 800 ms it waits another 500 ms; after 2000
            // ms, left is negative and the splash closes at once.
            int left = 1300 - (int)sw.ElapsedMilliseconds;
            // Pumping messages first paints the main window before the blocking sleep.
            if (left > 0) { Application.DoEvents(); Thread.Sleep(left); }
            sp.Close(); mf.Activate();
        };
        // This receives every argument, including unknown flags, before the message loop starts.
        mf.OpenStartupFile(args);
        Application.Run(mf);
    }
}
