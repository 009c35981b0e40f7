/*
 * Drives a rigged figure from a camera or video file and builds the keyframe animation bar.
 * StartCapture checks the requirements, binds the retargeter to the selected figure, starts the
 * video source and then starts a background thread (CaptureLoop) and a 30 ms UI timer (CapTick).
 * The worker reads frames, runs the pose, face and hand trackers and publishes only the latest
 * result in capPacket. The timer applies each new packet to the bones on the UI thread and, while
 * recording, writes a key per frame. Worker errors travel back through capError, and StopCapture
 * clears capRun before joining the thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

// Cattura del movimento: la telecamera (o un video) comanda la figura scelta.
//
// I fotogrammi arrivano da FFmpeg; corpo, volto e mani vengono riconosciuti dai modelli
// ONNX di MediaPipe eseguiti da onnxruntime.dll. I modelli stanno in models/mocap/ e
// si scaricano al primo uso (licenza Apache 2.0 di Google).
//
// Il riconoscimento gira su un thread a parte; un timer applica i risultati alla figura.
// Se qualcosa manca (modelli, onnxruntime.dll, FFmpeg) un messaggio lo dice e basta.
public partial class MainForm
{
    /// <summary>
    /// Models are looked up next to the executable, not in the working directory, so the result
    /// doesn't depend on how the program was launched.
    /// </summary>
    static string MocapDir { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "models", "mocap"); } }

    /// <summary>
    /// True only when both hand model files exist. Finger tracking is optional, so this is checked
    /// separately from MocapModelsPresent.
    /// </summary>
    public static bool HandModelPresent
    {
        get { return File.Exists(Path.Combine(MocapDir, "hand_landmarks.onnx")) && File.Exists(Path.Combine(MocapDir, "palm_detector.onnx")); }
    }

    /// <summary>
    /// Requires every name in MocapFiles to exist in MocapDir and the ONNX runtime to be loadable.
    /// It returns false at the first missing file.
    /// </summary>
    public static bool MocapModelsPresent
    {
        get
        {
            foreach (string f in MocapFiles) if (!File.Exists(Path.Combine(MocapDir, f))) return false;
            return OnnxModel.RuntimeAvailable;
        }
    }

    /// <summary>
    /// Creates each tracker lazily, once, and reuses it across captures. The hand tracker is
    /// created only if its models exist, so handTr can stay null, and every caller checks it before
    /// use.
    /// </summary>
    void EnsureTrackers()
    {
        if (poseTr == null) poseTr = new PoseTracker(MocapDir, 3);
        if (faceTr == null) faceTr = new FaceTracker(MocapDir, 3);
        if (handTr == null && HandModelPresent) handTr = new HandTracker(MocapDir, 2);
        if (retarget == null) retarget = new Retargeter();
    }

    /// <summary>
    /// Returns retarget.Info when no figure is bound; otherwise returns "ok" after re-skinning the
    /// scene. Body and face are applied only when their switch is on and their result is non-null,
    /// so a frame missing one part still moves the other.
    /// </summary>
    string ApplyMocap(PoseResult pr, FaceResult fr, bool body, bool face, double dt, HandResult[] hands = null)
    {
        if (!retarget.Bound) return retarget.Info;
        if (body && pr != null) retarget.ApplyBody(pr, hands, dt);
        if (face && fr != null) retarget.ApplyFace(fr, dt, true, true);
        Rig.Skin(scene); view.Invalidate();
        return "ok";
    }

    // ---- pulsanti ---------------------------------------------------------

    void AddCaptureButtons()
    {
        // The capture toggle stays visible all the time. The buttons created by Add below start
        // hidden and are shown only while a capture runs.
        camBtn = new PbIconButton("cam", "Cattura del movimento: la telecamera comanda la figura scelta (corpo, testa ed espressioni)", tips);
        camBtn.Click += delegate { ToggleCapture(); };
        top.Controls.Add(camBtn);

        // Each button made here is stored in capCtrls, so StartCapture and StopCapture can show or
        // hide the whole group in one loop.
        Func<string, string, int, bool, Action, IconButton> Add = delegate(string text, string tip, int w, bool active, Action a)
        {
            var b = new IconButton(text, tip, tips) { Width = w, Font = Theme.Font, Active = active, Visible = false };
            b.Click += delegate { a(); };
            capCtrls.Add(b);
            top.Controls.Add(b);
            return b;
        };

        capBodyBtn = Add("Corpo", "Muove braccia, gambe e busto", 56, true, delegate { capBody = !capBody; capBodyBtn.Active = capBody; });
        capFaceBtn = Add("Viso", "Muove la testa e le espressioni del viso", 50, true, delegate { capFace = !capFace; capFaceBtn.Active = capFace; });
        capFingersBtn = Add("Dita", "Muove anche le dita delle mani (servono i modelli delle mani, circa 8 MB)", 46, true,
            delegate { capFingers = !capFingers; capFingersBtn.Active = capFingers; });
        capRecBtn = Add("● Registra", "Registra nella barra dei fotogrammi quello che fa la figura: ogni fotogramma dell'animazione "
                        + "prende la posa del momento (fps e durata si adattano)", 84, false, delegate { ToggleRecord(); });
        capMirrorBtn = Add("Specchio", "Come davanti a uno specchio: se alzi la mano destra l'avatar alza la sua sinistra", 74, true,
            delegate { capMirror = !capMirror; capMirrorBtn.Active = capMirror; });
        // With no retargeter yet, the button shows as active, matching the GroundFeet value
        // StartCapture will read from this button.
        capGroundBtn = Add("Piedi a terra", "Il bacino scende quando pieghi le gambe, così i piedi restano appoggiati", 100, true,
            delegate { if (retarget != null) retarget.GroundFeet = !retarget.GroundFeet; capGroundBtn.Active = retarget == null || retarget.GroundFeet; });
        // The preview is shown only while a capture runs; outside a capture the click only changes
        // the button state, which StartCapture reads later.
        capPreviewBtn = Add("Anteprima", "Mostra o nasconde l'immagine della telecamera con i punti riconosciuti", 82, true,
            delegate { capPreviewBtn.Active = !capPreviewBtn.Active; if (preview != null) preview.Visible = capPreviewBtn.Active && capRun; });
        // Only sets a flag; CapTick does the calibration at the next packet that contains a valid
        // face.
        Add("Calibra", "Imposta il tuo viso a riposo (guarda dritto, espressione neutra) come punto di partenza", 60, false,
            delegate { capCalNow = true; });
        Add("Sorgente ▾", "Sceglie la telecamera oppure un file video", 86, false,
            delegate { ShowSourceMenu(); });

        // The tick applies packets and is started only by StartCapture. The worker can produce
        // frames faster than the tick, and only the newest packet is used.
        capTimer = new System.Windows.Forms.Timer { Interval = 30 };
        capTimer.Tick += delegate { CapTick(); };
    }

    // Anteprima della cattura, incollata in basso a sinistra della finestra 3D.
    void InitCapturePreview()
    {
        preview = new CapPreview();
        viewHost.Controls.Add(preview);
        preview.BringToFront();
        viewHost.Resize += delegate { PlacePreview(); };
        PlacePreview();
    }

    /// <summary>
    /// Keeps a 10 px margin from the left and bottom edges. Example: host height 400, preview
    /// height 150 gives y = 400 − 150 − 10 = 240. The Math.Max stops a short host from pushing the
    /// preview above y = 10.
    /// </summary>
    void PlacePreview()
    {
        if (preview != null) preview.Location = new Point(10, Math.Max(10, viewHost.ClientSize.Height - preview.Height - 10));
    }

    ContextMenuStrip srcMenu; // l'ultimo menu aperto: si libera quando se ne apre un altro

    void ShowSourceMenu()
    {
        // Only one menu exists at a time; the previous one is disposed before a new one is built.
        if (srcMenu != null) srcMenu.Dispose();
        var m = srcMenu = new ContextMenuStrip { Renderer = new DarkMenuRenderer(), BackColor = Theme.Bg2, ForeColor = Theme.Text, ShowImageMargin = false };

        // Listing cameras can take noticeable time, so the wait cursor covers it.
        Cursor = Cursors.WaitCursor;
        List<string> cams = VideoSource.ListCameras();
        Cursor = Cursors.Default;

        foreach (string c in cams)
        {
            // Each item's handler captures its own copy of the camera name.
            string cc = c;
            m.Items.Add("Telecamera: " + cc, null, delegate { RestartCapture(VideoSource.Camera(cc)); });
        }
        // A disabled entry tells the user why no camera is listed; the file option below stays
        // available.
        if (cams.Count == 0) m.Items.Add("Nessuna telecamera trovata").Enabled = false;
        m.Items.Add(new ToolStripSeparator());
        m.Items.Add("Da un file video…", null, delegate
        {
            using (var ofd = new OpenFileDialog { Filter = "Video (*.mp4;*.mov;*.avi;*.mkv;*.webm)|*.mp4;*.mov;*.avi;*.mkv;*.webm|Tutti i file (*.*)|*.*",
                                                  Title = "Video da cui prendere il movimento" })
            {
                if (ofd.ShowDialog(this) == DialogResult.OK) RestartCapture(VideoSource.FromFile(ofd.FileName));
            }
        });
        m.Show(Cursor.Position);
    }

    /// <summary>
    /// Switching source always goes through StopCapture, so the old source and worker are released
    /// before the new ones start.
    /// </summary>
    void RestartCapture(VideoSource src) { if (capRun) StopCapture(); StartCapture(src); }

    void ToggleCapture() { if (capRun) StopCapture(); else StartCapture(null); }

    // Avvia la cattura di `src` (oppure della prima telecamera se e' null).
    // Ritorna true se e' partita.
    bool StartCapture(VideoSource src)
    {
        // The checks run from cheapest to most costly: figure and skeleton, runtime DLL, models
        // (possibly downloading), hand models, FFmpeg. Each failure returns false and leaves
        // capture off.
        SceneObject m = view.Selected;
        if (scene.Bones.Count == 0 || m == null || !Rig.IsRigged(m))
        {
            hint.Text = "Scegli prima con un clic una figura con scheletro: è lei che segue i tuoi movimenti.";
            return false;
        }
        if (!OnnxModel.RuntimeAvailable)
        {
            MessageBox.Show(this, "Manca onnxruntime.dll accanto al programma.", "Cattura del movimento", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        if (!MocapModelsPresent && !DownloadMocapModels()) return false;
        // The hand download is offered once per session because handAsked stays true. Its result
        // doesn't block the capture: if it fails or is declined, handTr stays null and fingers are
        // skipped.
        if (capFingers && !HandModelPresent && !handAsked)
        {
            handAsked = true;
            DownloadHandModel();
        }
        if (VideoSource.FindFfmpeg() == null)
        {
            MessageBox.Show(this, "Per leggere la telecamera serve FFmpeg (lo usa anche Nice Video Maker). Installalo e riprova.",
                            "Cattura del movimento", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        // The finally block resets the cursor even on the early returns inside the try.
        Cursor = Cursors.WaitCursor;
        try
        {
            if (src == null)
            {
                List<string> cams = VideoSource.ListCameras();
                // senza telecamera si apre il menù Sorgente, da cui si sceglie un file video
                if (cams.Count == 0) { hint.Text = "Nessuna telecamera trovata."; ShowSourceMenu(); return false; }
                src = VideoSource.Camera(cams[0]);
            }
            // Trackers and calibration are reset so nothing from a previous capture carries into
            // this one.
            LeaveEdit();
            EnsureTrackers();
            faceTr.Reset(); poseTr.Reset(); if (handTr != null) handTr.Reset();
            retarget.ClearCalibration();
            retarget.GroundFeet = capGroundBtn == null || capGroundBtn.Active;
            if (!retarget.Bind(scene, m))
            {
                MessageBox.Show(this, retarget.Info, "Cattura del movimento", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            Touch();
            // A source that fails to start is disposed here; on success the same object becomes
            // vsrc and is disposed by StopCapture.
            if (!src.Start())
            {
                MessageBox.Show(this, "Non riesco ad aprire la sorgente video:\n" + src.Error,
                                "Cattura del movimento", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                src.Dispose();
                return false;
            }
        }
        finally
        {
            Cursor = Cursors.Default;
        }

        // All shared state is set before the worker starts. CaptureLoop exits at once if capRun is
        // false, and capApplied = 0 never matches a packet Id because the worker numbers packets
        // from 1.
        vsrc = src;
        capRun = true;
        capError = null;
        capApplied = 0;
        // capAutoCal makes the first valid face become the resting face without the user pressing
        // Calibrate.
        capAutoCal = true;
        capCalNow = false;
        capClock.Restart();
        capWorker = new Thread(CaptureLoop) { IsBackground = true };
        capWorker.Start();
        capTimer.Start();

        foreach (Control c in capCtrls) c.Visible = true;
        camBtn.Active = true;
        if (capPreviewBtn.Active) preview.Visible = true;
        hint.Text = "Cattura attiva (" + src.Label + "): muoviti davanti alla telecamera. Guarda dritto con il viso a riposo per un secondo, poi premi «Calibra» se serve.";
        return true;
    }

    /// <summary>
    /// capRun is cleared first so the worker's loop condition fails. The source is disposed next,
    /// and the join waits at most 1.5 s before the worker reference is dropped.
    /// </summary>
    void StopCapture()
    {
        // Recording is closed first so the animation length is finalised while capture state is
        // still intact.
        if (capRecord) StopRecord();
        capRun = false;
        capTimer.Stop();
        if (vsrc != null) { vsrc.Dispose(); vsrc = null; }
        if (capWorker != null) { capWorker.Join(1500); capWorker = null; }   // il lavoro in corso finisce
        foreach (Control c in capCtrls) c.Visible = false;
        if (camBtn != null) camBtn.Active = false;
        if (preview != null) preview.Visible = false;
        RefreshProps();
        view.Invalidate();
    }

    // Registrazione: ogni fotogramma della cattura diventa una chiave dell'animazione,
    // con la posa del momento. Il fotogramma dipende dal tempo trascorso dall'inizio
    // della registrazione e dagli fps dell'animazione.
    void ToggleRecord()
    {
        if (capRecord) StopRecord();
        else if (!capRun) hint.Text = "Avvia prima la cattura (pulsante della telecamera).";
        else
        {
            // Recording needs the animation bar. ToggleAnim can refuse (no bones, rig mode not
            // entered), so animOn is checked again before going on.
            if (!animOn) { ToggleAnim(); if (!animOn) return; }
            AnimStop();
            Touch();
            NewAnimation("Registrazione " + (scene.Anims.Count + 1));
            // The new animation starts empty with length 1; RecordTick grows it as time passes.
            curAnim.Keys.Clear();
            curAnim.Length = 1;
            curFrame = 0;
            if (animStrip != null) animStrip.ClearThumbs();
            AnimRefreshUi();
            capRecord = true;
            if (capRecBtn != null) capRecBtn.Active = true;
            recFrames = 0;
            recClock.Restart();
            hint.Text = "Registrazione in corso: muoviti davanti alla telecamera, premi di nuovo «● Registra» per fermarla.";
        }
    }

    /// <summary>
    /// Runs once per applied packet. The target frame comes from elapsed time, not from the packet
    /// count. Example: 1500 ms at 12 fps gives 1500·12/1000 = 18, so Length grows to 19 and key 18
    /// is written. Frames skipped between two ticks get no key.
    /// </summary>
    void RecordTick()
    {
        if (!animOn || curAnim == null) return;
        int frame = (int)(recClock.ElapsedMilliseconds * curAnim.Fps / 1000L);
        if (frame >= curAnim.Length) curAnim.Length = frame + 1;
        curFrame = frame;
        AnimPutKey();
        recFrames = Math.Max(recFrames, frame + 1);
        // The bar is redrawn only when the frame index is a multiple of 3, which keeps recording
        // from repainting on every tick.
        if (frame % 3 == 0) AnimRefreshUi();
    }

    void StopRecord()
    {
        if (!capRecord) return;
        capRecord = false;
        if (capRecBtn != null) capRecBtn.Active = false;
        recClock.Stop();
        // recFrames is the highest frame written plus one. It sets the final length, at least 1,
        // and curFrame is clamped into the new range.
        if (curAnim != null) { curAnim.Length = Math.Max(1, recFrames); if (curFrame >= curAnim.Length) curFrame = curAnim.Length - 1; AnimRefreshUi(); }
        dirty = true; UpdateTitle();
        hint.Text = "Registrati " + recFrames + " fotogrammi nell'animazione «" + (curAnim != null ? curAnim.Name : "") + "»";
    }

    // ---- il lavoro di cattura (thread a parte) -----------------------------

    void CaptureLoop()
    {
        // All of these locals belong to the worker thread. generation is passed by reference to
        // vsrc.Next on each call.
        long generation = 0;
        int frames = 0;
        var fpsClock = Stopwatch.StartNew();
        double fps = 0;
        long id = 0;

        try
        {
            while (capRun && vsrc != null && vsrc.Running)
            {
                Frame f = vsrc.Next(ref generation);
                // A null frame means nothing new is ready; a 3 ms sleep avoids a busy spin.
                if (f == null) { Thread.Sleep(3); continue; }
                if (capMirror) Flip(f);

                PoseResult pr = null;
                FaceResult fr = null;
                HandResult[] hs = null;
                // The switches are read once per frame, so one frame is processed with one set of
                // settings even if the user toggles mid-frame.
                bool body = capBody, face = capFace, hands = capFingers && handTr != null;

                // Hands are tracked inside the body job because handTr.Process takes the pose
                // result as input.
                Action jobBody = delegate { pr = poseTr.Process(f); if (hands && pr != null) hs = handTr.Process(f, pr); };
                Action jobFace = delegate { fr = faceTr.Process(f); };

                if (body && face) Parallel.Invoke(jobBody, jobFace);     // corpo e volto insieme
                else { if (body) jobBody(); if (face) jobFace(); }

                frames++;
                // Frames are counted over windows of at least one second. Example: 27 frames in
                // 1012 ms gives about 26.7 fps.
                if (fpsClock.ElapsedMilliseconds >= 1000) { fps = frames * 1000.0 / fpsClock.ElapsedMilliseconds; frames = 0; fpsClock.Restart(); }

                // The packet is replaced as a whole object, and CapTick reads the reference once.
                // The Id increments so the UI can tell a new packet from one already applied.
                capPacket = new Packet { F = f, P = pr, Fa = fr, H = hs, Id = ++id, Fps = fps };
            }
            // A source error is reported only if capture wasn't stopped by the user (capRun still
            // true).
            if (capRun && vsrc != null && !string.IsNullOrEmpty(vsrc.Error)) capError = vsrc.Error;
        }
        catch (Exception ex) { capError = ex.Message; }
    }

    void CapTick()
    {
        if (!capRun) return;
        // Worker errors are handled here on the UI thread: capture stops and the message goes into
        // the hint.
        if (capError != null) { string e = capError; capError = null; StopCapture(); hint.Text = "Cattura interrotta: " + e; return; }
        Packet pk = capPacket;
        // A packet is applied at most once; if no new one arrived since the last tick, nothing is
        // done.
        if (pk == null || pk.Id == capApplied) return;
        capApplied = pk.Id;
        // dt is the time since the last applied packet, clamped to 0.005–0.2 s. Example: after a
        // one-second stall dt is 0.2, not 1.0.
        double dt = Math.Max(0.005, Math.Min(0.2, capClock.Elapsed.TotalSeconds));
        capClock.Restart();

        // Calibration waits for a packet with a valid face. Both flags are cleared only after it
        // succeeds, so a press of Calibrate with no face visible stays pending.
        if ((capAutoCal || capCalNow) && pk.Fa != null && pk.Fa.Ok)
        {
            // Il primo volto trovato (oppure «Calibra») diventa il viso a riposo
            if (capCalNow) faceTr.Calibrate();
            retarget.CalibrateFace(pk.Fa);
            capAutoCal = false;
            capCalNow = false;
        }
        ApplyMocap(pk.P, pk.Fa, capBody, capFace, dt, pk.H);
        // Recording runs after the pose is applied, so the stored key holds this packet's pose.
        if (capRecord) RecordTick();

        if (preview != null && preview.Visible) preview.Set(pk.F, pk.P, pk.Fa, pk.H, pk.Fps, vsrc != null ? vsrc.Label : "");
        // Each applied packet marks the document as changed.
        dirty = true; UpdateTitle();
    }

    // ---- modelli -----------------------------------------------------------

    bool DownloadHandModel()
    {
        if (MessageBox.Show(this, "Per muovere anche le dita servono due piccoli modelli di riconoscimento delle mani "
                                  + "(Google MediaPipe, licenza Apache 2.0), circa 8 MB in tutto.\n\nScaricarlo ora?",
                            "Cattura del movimento", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return false;
        try
        {
            // Each file is written under a .part name and renamed only when complete, so a broken
            // download never leaves a file with the final name. Files that already exist are
            // skipped.
            Directory.CreateDirectory(MocapDir);
            Cursor = Cursors.WaitCursor;
            string[][] files = {
                new[] { "hand_landmarks.onnx", HandModelUrl },
                new[] { "palm_detector.onnx", PalmModelUrl }
            };
            foreach (var lf in files)
            {
                string loc = Path.Combine(MocapDir, lf[0]);
                if (File.Exists(loc)) continue;
                using (var wc = new WebClient()) wc.DownloadFile(lf[1], loc + ".part");
                File.Move(loc + ".part", loc);
            }
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Download non riuscito:\n" + ex.Message, "Cattura del movimento", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        finally { Cursor = Cursors.Default; }
    }

    bool DownloadMocapModels()
    {
        // Declining returns false, and StartCapture then does not start.
        if (MessageBox.Show(this, "La cattura del movimento usa cinque modelli di riconoscimento di volto e corpo "
                                  + "(Google MediaPipe, licenza Apache 2.0), circa 30 MB.\n\nScaricarli ora? "
                                  + "Restano nella cartella del programma e non serve più internet.",
                            "Cattura del movimento", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return false;

        Directory.CreateDirectory(MocapDir);
        string err = null;
        bool done = false;

        var f = new Form { Text = "Scarico i modelli…", Width = 420, Height = 120, StartPosition = FormStartPosition.CenterParent,
                           FormBorderStyle = FormBorderStyle.FixedDialog, ControlBox = false, BackColor = Theme.Bg1, ForeColor = Theme.Text };
        try
        {
            var lbl = new Label { Left = 14, Top = 14, Width = 380, Height = 20, Text = "Preparo…" };
            // The bar counts 100 steps per file. Example: with 5 files Maximum is 500, and the
            // third file at 40% shows 2·100 + 40 = 240.
            var bar = new ProgressBar { Left = 14, Top = 42, Width = 380, Height = 18, Maximum = ModelUrls.Length * 100 };
            f.Controls.Add(lbl); f.Controls.Add(bar);

            int cur = 0;
            // The download runs on a separate thread so the modal dialog keeps painting. Progress
            // and the final close reach the UI through f.Invoke, skipped once the form is
            // disposed.
            var th = new Thread(() =>
            {
                try
                {
                    foreach (string[] item in ModelUrls)
                    {
                        string loc = Path.Combine(MocapDir, item[0]);
                        // Existing files are skipped, so a new attempt after a failure downloads
                        // only what is still missing.
                        if (File.Exists(loc)) continue;
                        using (var wc = new WebClient())
                        {
                            wc.DownloadProgressChanged += delegate(object s, DownloadProgressChangedEventArgs e)
                            {
                                int v = cur * 100 + e.ProgressPercentage;
                                if (!f.IsDisposed) f.Invoke((Action)(delegate { bar.Value = Math.Min(bar.Maximum, v); lbl.Text = "Scarico " + (cur + 1) + " di " + ModelUrls.Length + "…"; }));
                            };
                            wc.DownloadFile(item[1], loc + ".part");
                        }
                        // The rename happens only after the WebClient is disposed and the download
                        // has completed; cur advances after it, so the label shows the next file's
                        // number.
                        File.Move(loc + ".part", loc);
                        cur++;
                    }
                }
                catch (Exception ex) { err = ex.Message; }
                done = true;
                if (!f.IsDisposed) f.Invoke((Action)delegate { bar.Value = bar.Maximum; f.Close(); });
            });
            th.IsBackground = true;
            // The worker starts once the dialog exists, so its Invoke always has a window to reach.
            f.Shown += delegate { th.Start(); };
            f.ShowDialog(this);
        }
        finally { f.Dispose(); }

        // Success is checked against the files on disk, so a run that raised no error but left a
        // file missing still counts as failed.
        if (err != null || !MocapModelsPresent)
        {
            MessageBox.Show(this, "Download non riuscito" + (err != null ? ":\n" + err : ".") + "\nControlla la connessione e riprova.",
                            "Cattura del movimento", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        return true;
    }

    // ---- prova da immagine singola (per la verifica automatica) ------------

    // Esegue corpo e volto su una immagine e applica il movimento alla figura attuale.
    // mirror = specchio. Serve solo per controllare che tutto funzioni.
    string MocapImage(string path, bool mirror, bool body, bool face)
    {
        // Processes one image file synchronously, on the calling thread, without the worker or
        // timer. It binds the figure only if nothing is bound yet.
        SceneObject m = view.Selected;
        if (!Rig.IsRigged(m) || scene.Bones.Count == 0) return "ERRORE: scegli prima un modello con scheletro";
        EnsureTrackers();
        Frame f = SelfTests.LoadFrame(path);
        if (mirror) Flip(f);
        PoseResult pr = poseTr.Process(f);
        FaceResult fr = faceTr.Process(f);
        // Hands need the pose result and are processed only when the hand tracker exists and
        // fingers are enabled.
        HandResult[] hs = (handTr != null && capFingers) ? handTr.Process(f, pr) : null;
        if (!retarget.Bound && !retarget.Bind(scene, m)) return "ERRORE: " + retarget.Info;
        if (fr != null && fr.Ok) retarget.CalibrateFace(null);
        string r = ApplyMocap(pr, fr, body, face, 1.0 / 30.0, hs);
        // The report lists, for the first and second hand results, Ok and confidence, plus a few
        // pose visibility values, followed by body and face status and ApplyMocap's result.
        return "mani " + (hs == null ? "-" :
            (hs[0].Ok ? "sx ok " : "sx no ") + (hs[1].Ok ? "dx ok" : "dx no") + " [conf " + hs[0].Conf.ToString("0.00") + "/"
            + hs[1].Conf.ToString("0.00") + " vis15 " + pr.Vis[15].ToString("0.00") + " " + pr.Vis[17].ToString("0.00") + " " + pr.Vis[19].ToString("0.00")
            + " | " + pr.Vis[16].ToString("0.00") + " " + pr.Vis[18].ToString("0.00") + " " + pr.Vis[20].ToString("0.00") + "]")
            + ", corpo " + (pr.Ok ? "ok" : "non trovato") + ", volto " + (fr.Ok ? "ok" : "non trovato") + " -> " + r;
    }

    /// <summary>
    /// Mirrors the frame in place. Pixels are 3 bytes each, row by row, and each left pixel swaps
    /// with its right counterpart. Example: width 4 swaps columns 0↔3 and 1↔2; with an odd width
    /// the middle column stays put.
    /// </summary>
    static void Flip(Frame f)
    {
        for (int y = 0; y < f.H; y++)
            for (int x = 0; x < f.W / 2; x++)
            {
                int a = (y * f.W + x) * 3, b = (y * f.W + (f.W - 1 - x)) * 3;
                for (int i = 0; i < 3; i++)
                {
                    byte t = f.Rgb[a + i]; f.Rgb[a + i] = f.Rgb[b + i]; f.Rgb[b + i] = t;
                }
            }
    }

    // =====================================================================
    //  Barra dei fotogrammi: chiavi con la posizione delle ossa per ogni
    //  fotogramma, riproduzione e ciclo. La barra si apre in basso nella
    //  finestra 3D.
    // =====================================================================

    void AddAnimButton()
    {
        animBtn = new PbIconButton("anim", "Pose e animazioni: barra con i fotogrammi. Disponi la figura con le ossa e salva una chiave per ogni fotogramma", tips);
        animBtn.Click += delegate { ToggleAnim(); };
        top.Controls.Add(animBtn);
    }

    /// <summary>
    /// Adds a 28 px high button to a given parent; the bar's flow panel uses it for all its
    /// buttons.
    /// </summary>
    IconButton AnimButton(Control parent, string text, string tip, int w, Action a, bool active = false)
    {
        var b = new IconButton(text, tip, tips) { Width = w, Height = 28 };
        b.Font = Theme.Font;
        b.Margin = new Padding(2, 4, 2, 2);
        b.Active = active;
        b.Click += delegate { a(); };
        parent.Controls.Add(b);
        return b;
    }

    void BuildAnimBar()
    {
        // The bar is built once, hidden, and docked at the bottom of the 3D host.
        animBar = new Panel { Dock = DockStyle.Bottom, Height = 150, BackColor = Theme.Bg1, Visible = false };
        var animBarFl = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = true,
            BackColor = Theme.Bg1,
            Padding = new Padding(6, 2, 4, 0)
        };

        animStrip = new AnimStrip { Dock = DockStyle.Fill, Thumb = AnimThumb };
        // Clicking a frame always stops playback first, so the strip selection and the playing
        // frame never disagree.
        animStrip.FrameSelected += delegate(int f) { if (animPlaying) AnimStop(); SetFrame(f); };
        animStrip.ContextRequested += delegate(int f, Point p) { ShowAnimContext(p); };
        // Space toggles playback and Delete removes the key. Any other key steps one frame: Left
        // goes back, every other key goes forward.
        animStrip.KeyAction += delegate(Keys k)
        {
            if (k == Keys.Space) { if (animPlaying) AnimStop(); else AnimPlay(); }
            else if (k == Keys.Delete) AnimRemoveKey();
            else { if (animPlaying) AnimStop(); SetFrame(curFrame + (k == Keys.Left ? -1 : 1)); }
        };
        // The Fill strip is added before the Top flow panel, so the strip takes only the height
        // the button row leaves.
        animBar.Controls.Add(animStrip);
        animBar.Controls.Add(animBarFl);

        AnimButton(animBarFl, "|◂", "Primo fotogramma", 34, delegate { if (animPlaying) AnimStop(); SetFrame(0); });
        AnimButton(animBarFl, "◂", "Fotogramma precedente (freccia sinistra)", 30, delegate { if (animPlaying) AnimStop(); SetFrame(curFrame - 1); });
        animPlayBtn = AnimButton(animBarFl, "▶", "Riproduci / ferma l'animazione", 36, delegate { if (animPlaying) AnimStop(); else AnimPlay(); });
        AnimButton(animBarFl, "▸", "Fotogramma successivo (freccia destra)", 30, delegate { if (animPlaying) AnimStop(); SetFrame(curFrame + 1); });
        AnimButton(animBarFl, "▸|", "Ultimo fotogramma", 34, delegate { if (animPlaying) AnimStop(); SetFrame(curAnim == null ? 0 : curAnim.Length - 1); });

        animFrameLbl = new Label { AutoSize = false, Width = 150, Height = 28, Margin = new Padding(6, 4, 4, 2),
                                   ForeColor = Theme.Text, Font = Theme.BoldFont, TextAlign = ContentAlignment.MiddleLeft };
        animBarFl.Controls.Add(animFrameLbl);

        AnimButton(animBarFl, "◆ Chiave", "Salva la posa attuale come chiave in questo fotogramma", 74, delegate { AnimSetKey(true); });
        AnimButton(animBarFl, "Duplica", "Copia la chiave nel fotogramma successivo e ci va", 62, delegate { AnimDuplicate(); });
        AnimButton(animBarFl, "Togli chiave", "Toglie la chiave di questo fotogramma (la posa resta)", 86, delegate { AnimRemoveKey(); });
        // Auto starts enabled (the final true argument sets Active).
        animAutoBtn = AnimButton(animBarFl, "Auto", "Chiave automatica: ogni modifica alle ossa si salva nel fotogramma attuale", 46,
            delegate { animAuto = !animAuto; animAutoBtn.Active = animAuto; }, true);
        animLoopBtn = AnimButton(animBarFl, "Ciclo", "L'animazione riparte dall'inizio quando finisce", 50,
            delegate { if (curAnim != null) { Touch(); curAnim.Loop = !curAnim.Loop; animLoopBtn.Active = curAnim.Loop; } }, true);

        animBarFl.Controls.Add(new Label { Text = "fps", AutoSize = false, Width = 28, Height = 28, Margin = new Padding(6, 4, 0, 2),
                          ForeColor = Theme.Dim, Font = Theme.Font, TextAlign = ContentAlignment.MiddleRight });
        // Frames per second range from 1 to 60, starting at 12.
        animFps = AnimNum(animBarFl, 1, 60, 12);
        animFps.ValueChanged += delegate
        {
            // animSync set or no animation means the value change is not written back to the
            // animation.
            if (animSync || curAnim == null) return;
            Touch();
            curAnim.Fps = (int)animFps.Value;
            // Playback is stopped and restarted after a rate change while playing.
            if (animPlaying) { AnimStop(); AnimPlay(); }
        };
        animBarFl.Controls.Add(new Label { Text = "durata", AutoSize = false, Width = 48, Height = 28, Margin = new Padding(6, 4, 0, 2),
                          ForeColor = Theme.Dim, Font = Theme.Font, TextAlign = ContentAlignment.MiddleRight });
        // Length in frames ranges from 1 to 2000, starting at 24.
        animLen = AnimNum(animBarFl, 1, 2000, 24);
        animLen.ValueChanged += delegate
        {
            if (animSync || curAnim == null) return;
            Touch();
            curAnim.Length = (int)animLen.Value;
            // A shorter length pulls the current frame inside it. Example: length cut from 24 to
            // 10 with frame 15 moves to frame 9.
            if (curFrame >= curAnim.Length) curFrame = curAnim.Length - 1;
            AnimRefreshUi();
        };

        animNameBtn = AnimButton(animBarFl, "Animazione ▾", "Sceglie, crea, rinomina o elimina le animazioni", 210, delegate { ShowAnimMenu(); });
        AnimButton(animBarFl, "Pose ▾", "Salva la posa attuale o applica una posa salvata", 64, delegate { ShowPoseMenu(); });

        // This 15 ms timer drives AnimTick and is separate from the capture timer.
        animTimer = new System.Windows.Forms.Timer { Interval = 15 };
        animTimer.Tick += delegate { AnimTick(); };

        viewHost.Controls.Add(animBar);
    }

    NumericUpDown AnimNum(Control parent, int min, int max, int val)
    {
        var n = new NumericUpDown { Width = 56, Minimum = min, Maximum = max, Value = val, Increment = 1, DecimalPlaces = 0,
                                    BackColor = Theme.Bg3, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(2, 6, 2, 2) };
        parent.Controls.Add(n);
        return n;
    }

    /// <summary>
    /// Acts as a toggle: when the bar is open it closes it. Opening needs bones and rig mode; if
    /// ToggleRig doesn't enable rig mode, the bar stays closed.
    /// </summary>
    void ToggleAnim()
    {
        if (animOn) { AnimHide(); return; }
        if (scene.Bones.Count == 0)
        {
            hint.Text = "Per animare serve uno scheletro: importa un modello con le ossa oppure collega due oggetti con il pulsante rig.";
            return;
        }
        if (!view.RigMode) { ToggleRig(); if (!view.RigMode) return; }
        if (animBar == null) BuildAnimBar();
        animOn = true;
        animBtn.Active = true;
        animBar.Visible = true;
        animBar.BringToFront();
        // There is always a current animation afterwards: the first one is created if the scene
        // has none, and curAnim is reset to the first one if it is null or no longer in the scene.
        if (scene.Anims.Count == 0)
        {
            Touch();
            NewAnimation("Animazione 1");
        }
        else if (curAnim == null || !scene.Anims.Contains(curAnim)) curAnim = scene.Anims[0];
        AnimRefreshUi();
        animStrip.Focus();
        hint.Text = "Animazione: scegli un fotogramma, disponi le ossa (con «Auto» la chiave si salva da sola), poi premi ▶.";
        view.Invalidate();
    }

    void AnimHide()
    {
        // Returns at once when the bar is already hidden; otherwise playback is stopped before the
        // bar is hidden.
        if (!animOn) return;
        AnimStop();
        animOn = false;
        if (animBtn != null) animBtn.Active = false;
        if (animBar != null) animBar.Visible = false;
        view.Invalidate();
    }
}
