/*
 * Handles text remote commands for animation import and export, animation and pose editing, and
 * rig editing. Each dispatcher returns a reply string, or null when the first word is not one of
 * its commands. The file also builds the rig toolbar on first use, with three tabbed sections
 * whose spinners and the view stay in step through the rigBarSync guard. It draws stick-figure
 * icons of animation keys, imports files dropped onto the window, and defines a small camera
 * preview that copies capture frames into a reused bitmap. Shared state lives in MainForm fields
 * such as scene, curAnim, curFrame, animOn and view.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

public partial class MainForm : Form
{
    /// <summary>Animation remote commands.</summary>
    private string AnimIoRemote(string[] t)
    {
        // The command word is matched case-insensitively, while the arguments in t stay exactly as
        // typed.
        string c = t[0].ToLowerInvariant();
        // Any exception from an importer or exporter becomes an "ERRORE: " reply instead of
        // leaving the handler.
        try
        {
            if (c == "animimport")
            {
                if (t.Length < 2) return "ERRORE: uso: animimport percorso";
                string msg;
                // The importer is chosen by extension, case-insensitively. .bvh and .fbx have
                // their own readers, and every other extension goes to the glTF reader. msg
                // carries the importer's report and becomes the error text when nothing is read.
                var anims = Path.GetExtension(t[1]).ToLowerInvariant() == ".bvh"
                    ? AnimIO.ImportBvh(t[1], scene, out msg)
                    : (Path.GetExtension(t[1]).ToLowerInvariant() == ".fbx"
                        ? Importers.ReadFbxAnimations(t[1], scene, out msg)
                        : Importers.ReadGltfAnimations(t[1], scene, out msg));
                if (anims.Count == 0) return "ERRORE: " + msg;
                // Touch runs only once something was actually read, after the empty-result check.
                Touch();
                foreach (var an in anims)
                {
                    // Names are made unique against animations already in the scene, including
                    // those added earlier in this loop. Importing "Walk" when "Walk" exists gives
                    // "Walk 2", or "Walk 3" if "Walk 2" is also taken. The counter restarts at 2
                    // for each animation.
                    string baseN = an.Name; int n = 2;
                    while (scene.Anims.Any(x => x.Name == an.Name)) an.Name = baseN + " " + (n++);
                    scene.Anims.Add(an);
                }
                // The first imported animation becomes current, at frame 0.
                curAnim = anims[0]; curFrame = 0;
                if (animStrip != null) animStrip.ClearThumbs();
                // Pose and UI are refreshed only while animation mode is on.
                if (animOn) { AnimApplyFrame(); AnimRefreshUi(); }
                return "ok " + anims.Count + " animazioni: " + msg;
            }
            if (c == "fbxexport")
            {
                if (t.Length < 2) return "ERRORE: uso: fbxexport percorso.fbx";
                // Writes the scene with all its animations; the reply appends whatever text the
                // exporter returns.
                return "ok " + FbxExport.Export(t[1], scene, scene.Anims);
            }
            if (c == "objexport")
            {
                if (t.Length < 2) return "ERRORE: uso: objexport percorso.obj";
                return "ok " + ObjExport.Export(t[1], scene);
            }
            if (c == "animexport")
            {
                if (t.Length < 2) return "ERRORE: uso: animexport percorso(.glb|.bvh)";
                // A current animation is required even for the GLB branch, which writes all of
                // them.
                if (curAnim == null) return "ERRORE: nessuna animazione";
                // BVH receives only the current animation; any other extension goes to the GLB
                // exporter with every animation.
                if (Path.GetExtension(t[1]).ToLowerInvariant() == ".bvh")
                { AnimIO.ExportBvh(t[1], scene, curAnim); return "ok"; }
                return "ok " + GlbExport.Export(t[1], scene, scene.Anims);
            }
        }
        catch (Exception e) { return "ERRORE: " + e.Message; }
        // null means the word is not one of the four commands handled here.
        return null;
    }

    /// <summary>
    /// Case-insensitive substring test, so names such as "L_Thumb2" or "RightEyeBlink" count as
    /// minor. AnimThumb uses it to leave small, crowded bones out of the icon.
    /// </summary>
    private static bool IsMinorBone(string n)
    {
        string[] m = { "Thumb", "Index", "Mid", "Ring", "Pinky", "Toe", "Twist", "Share",
                       "Tongue", "Teeth", "Eye", "Jaw", "Facial", "Breast", "Ribs" };
        foreach (string x in m) if (n.IndexOf(x, StringComparison.OrdinalIgnoreCase) >= 0) return true;
        return false;
    }

    /// <summary>Stick icon of a key: skeleton seen from the front, with a temporary pose
    /// applied; null if the skeletons do not match. Axes: X right, Y up; normalized to show the character, not the spread of the pose.</summary>
    private PointF[] AnimThumb(AnimKey k)
    {
        // A key whose pose does not fit the current skeleton gives no icon.
        if (!AnimUtil.Fits(scene, k.P)) return null;
        // The pose is applied to clones, so the scene's bones keep their current pose.
        var bones = new List<Bone>();
        foreach (var b in scene.Bones) bones.Add(b.Clone());
        var tmp = new SceneData { Bones = bones };
        AnimUtil.Apply(tmp, k.P);
        // Elements 12 and 13 of each world matrix are read below as the X and Y of the bone's
        // position.
        var o = Rig.Worlds(scene.Bones, false);   // original skeleton
        var w = Rig.Worlds(bones, true);          // in the pose
        // reference system = original skeleton: zooming into the pose would lose its
        // displacements — the hand raised enlarged should look raised
        double minX = 1e9, maxX = -1e9, minY = 1e9, maxY = -1e9;
        // Bounding box of the unposed joints in X and Y.
        foreach (var ob in o) { minX = Math.Min(minX, ob[12]); maxX = Math.Max(maxX, ob[12]);
                                 minY = Math.Min(minY, ob[13]); maxY = Math.Max(maxY, ob[13]); }
        // The larger side sets a single scale, so the figure keeps its proportions. The 1e-6 floor
        // avoids dividing by zero when all joints share one point. Example: joints spanning y 0 to
        // 1.8 and x -0.9 to 0.9 give span 1.8 and centre (0, 0.9).
        double span = Math.Max(1e-6, Math.Max(maxX - minX, maxY - minY));
        double cx = (minX + maxX) / 2, cy = (minY + maxY) / 2;
        var pts = new List<PointF>();
        // main bones only: the figure has many overlapping small bones (fingers, toes,
        // twist, breasts...) that turn into a black blot at this scale
        for (int i = 0; i < bones.Count; i++)
        {
            // Root bones have no parent and so produce no segment.
            int p = bones[i].Parent;
            if (p < 0 || IsMinorBone(bones[i].Name) || IsMinorBone(bones[p].Name)) continue;
            // Each kept bone adds two points, parent then child, so the array is a flat list of
            // segments. The box centre maps to 0.5 and Y is flipped for screen space. With the
            // example above, a joint at y 1.8 lands at 0.5 - 0.9/1.8 = 0. Posed joints outside the
            // rest box fall outside 0..1.
            pts.Add(new PointF((float)((w[p][12] - cx) / span + 0.5),
                               (float)(0.5 - (w[p][13] - cy) / span)));
            pts.Add(new PointF((float)((w[i][12] - cx) / span + 0.5),
                               (float)(0.5 - (w[i][13] - cy) / span)));
        }
        // The array is empty when every bone is a root or a minor bone.
        return pts.ToArray();
    }

    /// <summary>Animation remote commands: anim edit the app.</summary>
    private string AnimRemote(string[] t)
    {
        // Replies use 1-based frame and animation numbers, while curFrame and list indices are
        // 0-based.
        switch (t[0].ToLowerInvariant())
        {
            case "anim":
                {
                    // Only the exact word "on" switches animation on; no argument or any other
                    // word switches it off.
                    bool on = t.Length > 1 && t[1] == "on";
                    if (on && !animOn) ToggleAnim(); else if (!on && animOn) AnimHide();
                    // If switching on failed, animOn stays false and the reply carries hint.Text
                    // as the reason.
                    if (!animOn) return on ? "ERRORE: " + hint.Text : "ok animazione spenta";
                    return "ok animazione attiva (" + curAnim.Name + ", " + curAnim.Keys.Count +
                           " chiavi, " + curAnim.Length + " fotogrammi)";
                }
            case "aframe":
                if (!animOn) return "ERRORE: attiva prima anim on";
                // Without a number, the current frame is reported and not changed.
                if (t.Length < 2) return "aframe " + (curFrame + 1);
                // The 1-based number is turned into a 0-based frame, so "aframe 10" sets index 9.
                AnimStop(); SetFrame((int)Num(t[1]) - 1);
                return "ok fotogramma " + (curFrame + 1);
            case "akey":   if (!animOn) return "ERRORE: attiva prima anim on"; AnimSetKey(true); return "ok chiave nel fotogramma " + (curFrame + 1);
            case "delkey": if (!animOn) return "ERRORE: attiva prima anim on"; AnimRemoveKey(); return "ok";
            case "dupkey": if (!animOn) return "ERRORE: attiva prima anim on"; AnimDuplicate(); return "ok fotogramma " + (curFrame + 1);
            case "animplay": if (!animOn) return "ERRORE: attiva prima anim on"; AnimPlay(); return "ok";
            case "animstop": AnimStop(); return "ok fotogramma " + (curFrame + 1);
            case "animlen":
                if (!animOn || t.Length < 2) return "ERRORE: uso: animlen n";
                // Length is at least one frame, so "animlen 0" or a negative value gives 1.
                Touch(); curAnim.Length = Math.Max(1, (int)Num(t[1])); AnimRefreshUi(); return "ok";
            case "animfps":
                if (!animOn || t.Length < 2) return "ERRORE: uso: animfps n";
                // Fps is clamped to 1..60, so "animfps 120" gives 60.
                Touch(); curAnim.Fps = Math.Max(1, Math.Min(60, (int)Num(t[1]))); AnimRefreshUi(); return "ok";
            case "animnew":
                if (!animOn) return "ERRORE: attiva prima anim on";
                AnimStop(); Touch();
                // The default name counts existing animations: with 2 in the scene it is
                // "Animazione 3".
                NewAnimation(t.Length > 1 ? t[1] : "Animazione " + (scene.Anims.Count + 1));
                AnimRefreshUi(); return "ok " + curAnim.Name;
            case "posepreset":
                // The usage reply lists the available preset names.
                if (t.Length < 2) return "ERRORE: uso: posepreset nome (" + string.Join(", ", PosePresets.Names.ToArray()) + ")";
                return ApplyPreset(t[1]) ? "ok" : "ERRORE: posa non applicabile";
            case "posesave":
                if (t.Length < 2) return "ERRORE: uso: posesave nome";
                Touch();
                // Bone pose and morph values are stored together. Names are not checked for
                // duplicates, and poseapply takes the first pose whose name matches exactly.
                scene.Poses.Add(new PoseSnap { Name = t[1], P = AnimUtil.Capture(scene), Morphs = AnimUtil.CaptureMorphs(scene) });
                return "ok";
            case "poseapply":
                if (t.Length < 2) return "ERRORE: uso: poseapply nome";
                var pp = scene.Poses.FirstOrDefault(x => x.Name == t[1]);
                if (pp == null) return "ERRORE: posa non trovata";
                ApplyPose(pp); return "ok";
            case "animlist":
                // Gives an empty string when the scene has no animations.
                return string.Join(" | ", scene.Anims.Select((x, i) => (i + 1) + ": " + x.Name + " (" + x.Length + " fotogrammi, " + x.Keys.Count + " chiavi)").ToArray());
            case "animselect":
                if (!animOn || t.Length < 2) return "ERRORE: uso: animselect n";
                // 1-based in the command, so "animselect 1" picks scene.Anims[0].
                int ai = (int)Num(t[1]) - 1;
                if (ai < 0 || ai >= scene.Anims.Count) return "ERRORE: animazione non trovata";
                // Selecting resets to frame 0 and applies it, so the view shows the chosen
                // animation right away.
                AnimStop(); curAnim = scene.Anims[ai]; curFrame = 0; AnimApplyFrame(); AnimRefreshUi(); return "ok " + curAnim.Name;
            case "animmenu":
                {
                    // animmenu anim|pose|key|bar voce [sottovoce|testo]: la stessa voce del menu (o il pulsante
                    // della barra) cliccata; il testo risponde alla domanda che la voce fa
                    string w = t.Length > 2 ? t[1].ToLowerInvariant() : "";
                    if (!animOn || Array.IndexOf(new[] { "anim", "pose", "key", "bar" }, w) < 0)
                        return "ERRORE: uso: animmenu anim|pose|key|bar voce [sottovoce|testo] (con anim on)";
                    if (w == "bar")
                    {
                        // Buttons are searched in the first FlowLayoutPanel of the animation bar.
                        // An exact text match wins over a case-insensitive prefix match.
                        var bs = animBar.Controls.OfType<FlowLayoutPanel>().First().Controls.OfType<Button>().ToList();
                        var bt = bs.FirstOrDefault(x => x.Text == t[2]) ?? bs.FirstOrDefault(x => x.Text.StartsWith(t[2], StringComparison.OrdinalIgnoreCase));
                        if (bt == null) return "ERRORE: pulsante non trovato: " + t[2];
                        bt.PerformClick();
                    }
                    else using (var m = w == "anim" ? AnimMenu() : w == "pose" ? PoseMenu() : KeyMenu())
                    {
                        // Same lookup rule as the bar: exact text first, then case-insensitive
                        // prefix. Only ToolStripMenuItem entries count, so separators are skipped.
                        Func<ToolStripItemCollection, string, ToolStripMenuItem> find = (c, v) => {
                            var ms = c.OfType<ToolStripMenuItem>().ToList();
                            return ms.FirstOrDefault(x => x.Text == v) ?? ms.FirstOrDefault(x => x.Text.StartsWith(v, StringComparison.OrdinalIgnoreCase)); };
                        var mi = find(m.Items, t[2]);
                        // An item with a submenu needs a fourth word to pick the sub-item; without
                        // one the lookup fails. For a plain item, the fourth word is the answer to
                        // the question it asks, left in remoteAsk for the click to read.
                        if (mi != null && mi.DropDownItems.Count > 0) mi = t.Length > 3 ? find(mi.DropDownItems, t[3]) : null;
                        else remoteAsk = t.Length > 3 ? t[3] : null;
                        // Disabled items are refused just like missing ones. remoteAsk is cleared
                        // on both exits, so an answer never stays set for a later prompt.
                        if (mi == null || !mi.Enabled) { remoteAsk = null; return "ERRORE: voce non trovata o non attiva: " + string.Join(" ", t.Skip(2).ToArray()); }
                        mi.PerformClick();
                        remoteAsk = null;
                    }
                    // The reply reads curAnim after the click, because the item may have changed
                    // or replaced it.
                    return curAnim == null ? "ok" : "ok " + curAnim.Name + " (" + curAnim.Keys.Count + " chiavi, " + curAnim.Length + " fotogrammi)";
                }
            case "animstate":
                if (curAnim == null) return "nessuna animazione";
                {
                    var sb = new System.Text.StringBuilder();
                    // Key frames are listed 1-based, in the order of the key collection.
                    sb.Append(curAnim.Name + " fps " + curAnim.Fps + " lunghezza " + curAnim.Length + " ciclo " + curAnim.Loop + " fotogramma " + (curFrame + 1) + (animPlaying ? " in riproduzione" : "") + " chiavi:");
                    foreach (var k in curAnim.Keys) sb.Append(" " + (k.Frame + 1));
                    sb.Append(" | pose salvate: " + scene.Poses.Count);
                    return sb.ToString();
                }
        }
        return null;
    }

    // ---- Rig bar: everything that edits the rig, always visible in rig mode ----

    private IconButton RigBtn(int sec, string text, string tip, int w, Action a)
    {
        // Adds a button to rig section sec that runs the action on each click. The button is
        // returned so a caller can keep it and set its Active state.
        var b = new IconButton(text, tip, tips) { Width = w, Height = 28 };
        b.Font = Theme.Font;
        b.Margin = new Padding(2, 3, 2, 3);
        b.Click += (s, e) => a();
        rigSec[sec].Controls.Add(b);
        return b;
    }

    /// <summary>
    /// Integer spinner added to section sec. Minimum and Maximum are set before Value in the
    /// initializer, so val must lie between min and max.
    /// </summary>
    private NumericUpDown RigNum(int sec, int min, int max, int val, int inc)
    {
        var n = new NumericUpDown { Width = 52, Minimum = min, Maximum = max, Value = val,
            Increment = inc, DecimalPlaces = 0, BackColor = Theme.Bg3,
            ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle,
            Margin = new Padding(2, 5, 2, 3) };
        rigSec[sec].Controls.Add(n);
        return n;
    }

    /// <summary>
    /// Adds a dim caption to the section, placed before the control that follows it.
    /// </summary>
    private void RigLbl(int sec, string t)
    {
        rigSec[sec].Controls.Add(new Label { Text = t, AutoSize = true, ForeColor = Theme.Dim,
                                 Margin = new Padding(8, 8, 3, 0) });
    }

    private void BuildRigBar()
    {
        // Top-down panel holding the tab row first and then the three sections; hidden until
        // ShowRigBar shows it.
        rigBar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.TopDown,
            WrapContents = false, BackColor = Theme.Bg1, Padding = new Padding(6, 2, 4, 2),
            Visible = false };
        // Section index 0 is bones, 1 weights and 2 IK. RigBtn, RigNum, RigLbl and ShowRigTab all
        // use the same index.
        rigSec = new FlowLayoutPanel[3];
        var fn = new[] { "Ossa", "Pesi", "IK" };
        // tabs as the Blender sidebar tabs: one thin line of buttons, each
        // group below only when chosen
        var tabs = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false, BackColor = Theme.Bg1, Margin = Padding.Empty,
            Padding = new Padding(0, 0, 0, 2) };
        for (int k = 0; k < 3; k++)
        {
            // Per-iteration copy, since every closure over the loop variable k would read 3 when
            // clicked.
            int kk = k;
            rigTabBtn[k] = new IconButton(fn[k], k == 0 ? "Creare e modificare ossa" :
                k == 1 ? "Pesi: quanto ogni osso muove ogni punto della figura" : "IK: l'estremo della catena segue il mouse",
                tips) { Width = 80, Height = 26, Margin = new Padding(2, 2, 2, 1) };
            rigTabBtn[k].Font = Theme.BoldFont;
            rigTabBtn[k].Click += (s, e) => ShowRigTab(kk);
            tabs.Controls.Add(rigTabBtn[k]);
            // Only the first section starts visible. A MaximumSize with height 0 limits only the
            // width, which is what makes WrapContents wrap.
            rigSec[k] = new FlowLayoutPanel { AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true,
                BackColor = Theme.Bg1, Margin = Padding.Empty,
                MaximumSize = new Size(900, 0), Visible = k == 0 };
        }
        rigBar.Controls.Add(tabs);
        foreach (var s in rigSec) rigBar.Controls.Add(s);
        // each group wraps at the width of the view
        viewHost.Resize += (s, e) =>
        {
            foreach (var sec in rigSec)
                sec.MaximumSize = new Size(Math.Max(300, viewHost.ClientSize.Width - 8), 0);
        };
        // Skeleton
        RigBtn(0, "Scheletro umanoide", "Crea uno scheletro umanoide su misura della figura scelta (nomi come Character Creator, posa a T, la figura deve guardare verso +Z)",
            130, () => view.RigHumanoid());
        RigBtn(0, "Aggiungi osso", "Aggiunge un osso: figlio dell'osso scelto, in continuazione; senza osso scelto ne crea uno nuovo al centro della figura",
            106, () => view.RigAddBone());
        RigBtn(0, "Elimina osso", "Elimina l'osso scelto: i suoi figli e i suoi pesi passano al padre", 94, () => view.RigDeleteBone());
        RigBtn(0, "Rinomina", "Cambia il nome dell'osso scelto", 70, () =>
        {
            if (view.SelBone < 0) { hint.Text = "Scegli prima un osso."; }
            else { string nm = AskText("Rinomina osso", scene.Bones[view.SelBone].Name);
                   if (nm != null) { view.RigRenameBone(nm); FillBoneList(); SyncBoneSel(); } }
        });
        RigBtn(0, "Specchia", "Copia l'osso scelto con tutti i suoi figli dall'altra parte (piano X = 0), con il nome L_/R_ invertito",
            66, () => view.RigMirrorBone());
        // Weights
        RigBtn(1, "Pesi automatici", "Calcola i pesi della figura scelta (o delle figure scelte) in base alla vicinanza delle ossa; richiede la posa azzerata",
            114, () => view.RigAutoWeights());
        RigBtn(1, "Pesi dal corpo", "Vestiti e accessori scelti prendono i pesi del corpo (l'oggetto attivo, scelto per ultimo con Maiusc+clic): seguono lo scheletro come la pelle",
            106, () => view.RigWeightsFromBody());
        RigBtn(1, "Associa rigido", "Ogni oggetto scelto (ossa e organi, accessori) segue rigidamente l'osso piu' vicino al suo centro",
            100, () => view.RigAttachRigid());
        // Kept in a field so ToolsChanged can light the button while weight painting is on.
        weightBtn = RigBtn(1, "Dipingi pesi", "Dipinge il peso dell'osso scelto sulla figura (Ctrl toglie). Si vede in colori: rosso = peso pieno. Scegli un osso cliccando il pallino",
            96, () => view.SetWeightMode(!view.WeightMode));
        RigLbl(1, "Raggio");
        // brush radius and strength (percent per stroke)
        wRadNum = RigNum(1, 8, 400, 70, 5);
        // rigBarSync blocks the echo when ToolsChanged writes these values from the view.
        wRadNum.ValueChanged += (s, e) => { if (!rigBarSync) view.BrushRadius = (double)wRadNum.Value; };
        RigLbl(1, "Forza");
        wStrNum = RigNum(1, 1, 100, 50, 5);
        wStrNum.ValueChanged += (s, e) => { if (!rigBarSync) view.BrushStrength = (double)wStrNum.Value / 100; };
        RigBtn(1, "Liscia pesi", "Fa la media dei pesi con i punti vicini: transizioni piu' morbide", 82, () => view.RigSmoothWeights());
        RigBtn(1, "Normalizza", "Somma dei pesi uguale a uno e al massimo quattro ossa per punto", 80, () => view.RigNormalizeWeights());
        // IK
        ikBtn = RigBtn(2, "IK", "IK: con «Sposta» trascini il pallino di una mano o di un piede e le ossa sopra lo seguono (la radice della catena resta ferma)", 46, () => view.SetIK(!view.RigIK));
        RigLbl(2, "Ossa nella catena");
        // chain length: the two bones of an arm, of a leg (upper + lower)
        ikLenNum = RigNum(2, 1, 6, 2, 1);
        ikLenNum.ValueChanged += (s, e) => { if (!rigBarSync) view.IKLen = (int)ikLenNum.Value; };
        rigSec[2].Controls.Add(new Label
        { Text = "Per un braccio: 2 (avambraccio e braccio). Per una gamba: 2. Con «Sposta» attivo trascina il pallino della mano o del piede.",
          AutoSize = true, ForeColor = Theme.Dim, Margin = new Padding(10, 8, 3, 0) });
        // Copies view state into the bar, with the flag set so the ValueChanged handlers do not
        // push the values back. Each value is clamped to its spinner's range, because setting
        // Value outside Minimum..Maximum throws. For example, a BrushStrength of 1.5 shows as 100.
        view.ToolsChanged += (s, e) =>
        {
            rigBarSync = true;
            weightBtn.Active = view.WeightMode;
            ikBtn.Active = view.RigIK;
            wRadNum.Value = (decimal)Math.Max(8, Math.Min(400, view.BrushRadius));
            wStrNum.Value = (decimal)Math.Max(1, Math.Min(100, view.BrushStrength * 100));
            ikLenNum.Value = Math.Max(1, Math.Min(6, view.IKLen));
            rigBarSync = false;
        };
        // Added to viewHost and opened on the bones tab.
        viewHost.Controls.Add(rigBar);
        ShowRigTab(0);
    }

    /// <summary>Show one rig tab only: tabs, not a row on top of the other.</summary>
    private void ShowRigTab(int k)
    {
        // Section visibility and tab highlight follow the same index; a k outside 0..2 hides every
        // section.
        for (int j = 0; j < 3; j++) { rigSec[j].Visible = (j == k); rigTabBtn[j].Active = (j == k); }
    }

    private void ShowRigBar(bool on)
    {
        // The bar is built on first use only.
        if (rigBar == null) BuildRigBar();
        rigBar.Visible = on;
        if (on) rigBar.BringToFront();
        // Hiding the bar switches off weight painting and IK, so no rig tool stays active without
        // its bar.
        if (!on) { view.SetWeightMode(false); view.SetIK(false); }
    }

    /// <summary>Rig remote commands: everything that edits the rig.</summary>
    private string RigRemote(string[] t)
    {
        string c = t[0].ToLowerInvariant();
        // Checked before the command word, so outside rig mode every command gets this error
        // rather than null.
        if (!view.RigMode) return "ERRORE: entra prima in modalità rig (rig on)";
        switch (c)
        {
            // Most edits reply with view.EditMessage, the text the view leaves after the
            // operation.
            case "addbone": view.RigAddBone(); return view.EditMessage;
            case "delbone": view.RigDeleteBone(); return view.EditMessage;
            case "renamebone":
                if (t.Length < 2) return "ERRORE: uso: renamebone nome";
                view.RigRenameBone(t[1]); return "ok";
            case "mirrorbone": view.RigMirrorBone(); return view.EditMessage;
            case "humanoid": view.RigHumanoid(); return view.EditMessage;
            case "autoweights": view.RigAutoWeights(); return view.EditMessage;
            case "weightsfrom": view.RigWeightsFromBody(); return view.EditMessage;
            case "attachrigid": view.RigAttachRigid(); return view.EditMessage;
            case "smoothweights": view.RigSmoothWeights(); return view.EditMessage;
            case "normweights": view.RigNormalizeWeights(); return view.EditMessage;
            case "weightmode":
                // The exact word "on" enables; anything else disables. The reply reads back the
                // resulting state.
                view.SetWeightMode(t.Length > 1 && t[1] == "on");
                return "ok pesi " + (view.WeightMode ? "attivo" : "spento");
            case "weightpaint":
                // Simulates a brush stroke from (x1,y1) to (x2,y2). The optional radius and
                // strength percent are set on the view first and stay set for later strokes.
                // "weightpaint 100 100 200 120 40 25" uses radius 40 and strength 0.25.
                if (t.Length < 5) return "ERRORE: uso: weightpaint x1 y1 x2 y2 [raggio] [forza%]";
                if (t.Length > 5) view.BrushRadius = Num(t[5]);
                if (t.Length > 6) view.BrushStrength = Num(t[6]) / 100;
                view.SimWeight((int)Num(t[1]), (int)Num(t[2]), (int)Num(t[3]), (int)Num(t[4]));
                return "ok";
            case "weightof":
                if (t.Length < 2) return "ERRORE: uso: weightof vertice";
                {
                    // null from the view means the bone or figure is not valid. Weights print with
                    // up to three decimals and a dot separator in any locale.
                    double? wgt = view.WeightAt((int)Num(t[1]));
                    return wgt.HasValue ? wgt.Value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
                                        : "ERRORE: osso o figura non validi";
                }
            case "bone":
                {
                    // bone nome|#n [x y z rx ry rz [scala]]: l'osso scelto nell'elenco, poi i numeri del pannello Osso
                    if (t.Length < 2) return "ERRORE: uso: bone nome|#n [x y z rx ry rz [scala]]";
                    // "#n" is a 0-based index, so "#0" is the first bone. Otherwise the exact name
                    // is searched, which gives -1 when absent. The range is checked against the
                    // list's item count.
                    int bi = t[1].StartsWith("#") ? (int)Num(t[1].Substring(1)) : scene.Bones.FindIndex(b => b.Name == t[1]);
                    if (bi < 0 || bi >= tree.Items.Count) return "ERRORE: osso non trovato: " + t[1];
                    // The bone is chosen through the list control, as a click would.
                    tree.ClearSelected(); tree.SelectedIndex = bi;
                    // Numbers are applied only when at least six follow the bone name (t.Length 8
                    // or more); scale is an optional seventh.
                    if (t.Length > 7)
                    {
                        // Pose numbers cannot be changed while the skeleton rest mode is on.
                        if (view.RigRest) return "ERRORE: la posa si cambia nel modo Posa";
                        Touch();
                        // Each value is clamped to its spinner's Minimum..Maximum before it is
                        // assigned.
                        for (int i = 0; i < 7 && i + 2 < t.Length; i++)
                            rigNums[i].Value = Math.Max(rigNums[i].Minimum, Math.Min(rigNums[i].Maximum, (decimal)Num(t[i + 2])));
                    }
                    return "ok " + scene.Bones[view.SelBone].Name;
                }
            case "rigrest":
                // No argument or "on" asks for skeleton mode; any other word asks for pose mode.
                SetRigRest(t.Length < 2 || t[1] == "on");
                // If the mode after the call differs from the one requested, the reply starts with
                // ERRORE and the hint text. In both cases it ends with the actual mode.
                return (view.RigRest == (t.Length < 2 || t[1] == "on") ? "ok modo " : "ERRORE: " + hint.Text + " · modo ") + (view.RigRest ? "scheletro" : "posa");
            case "ik":
                // Chain length is set before IK is toggled, so "ik on 3" enables IK with a
                // three-bone chain.
                if (t.Length > 2) view.IKLen = (int)Num(t[2]);
                view.SetIK(t.Length > 1 && t[1] == "on");
                return "ok IK " + (view.RigIK ? "attiva" : "spenta") + " catena " + view.IKLen;
        }
        return null;
    }

    #region File drop and closing

    /// <summary>Dropping files onto the window imports them.</summary>
    private static void MainForm_DragEnter(object sender, DragEventArgs e)
    {
        // Only file drops are shown with the copy effect.
        if (e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy;
    }

    private void MainForm_DragDrop(object sender, DragEventArgs e)
    {
        var fs = e.Data.GetData(DataFormats.FileDrop) as string[];
        if (fs == null) return;
        // Imports are posted with BeginInvoke, so they run after the drop event returns; files
        // import in the order they were dropped.
        BeginInvoke((Action)(() => { foreach (var f in fs) ImportFile(f); }));
    }

    private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
    {
        // Closing is cancelled when ConfirmDiscard returns false.
        if (!ConfirmDiscard()) e.Cancel = true;
    }

    #endregion

    /// <summary>
    /// ToString supplies the text a list control shows for this entry; Index travels alongside it.
    /// </summary>
    private class BoneItem
    {
        public int Index;
        public string Text;
        public override string ToString() { return Text; }
    }

    /// <summary>Data packet exchanged between capture thread and UI.</summary>
    private class Packet
    {
        public Frame F;
        public PoseResult P;
        public FaceResult Fa;
        public HandResult[] H;
        public long Id;
        public double Fps;
    }

    /// <summary>Small preview (camera frame + skeleton).</summary>
    private partial class CapPreview : Control
    {
        /// <summary>
        /// Fixed size of the preview bitmap; Set reads only this region of each frame.
        /// </summary>
        public const int Frame_W = 640, Frame_H = 480;
        /// <summary>
        /// Allocated on the first Set and reused for every later frame.
        /// </summary>
        private Bitmap bmp;
        private PoseResult pr;
        private FaceResult fr;
        private HandResult[] hands;
        private double fps;

        /// <summary>
        /// Index pairs, each naming the two points that one line joins.
        /// </summary>
        private static readonly int[][] Lines =
        {
            new[]{11,12},new[]{11,23},new[]{12,24},new[]{23,24},
            new[]{11,13},new[]{13,15},new[]{12,14},new[]{14,16},
            new[]{23,25},new[]{25,27},new[]{24,26},new[]{26,28},
            new[]{15,17},new[]{15,19},new[]{15,21},
            new[]{16,18},new[]{16,20},new[]{16,22},
            new[]{27,29},new[]{27,31},new[]{28,30},new[]{28,32}
        };

        private string label = "";

        public CapPreview()
        {
            Size = new Size(260, 195);
            BackColor = Theme.Bg1;
            // User-painted and double-buffered to avoid flicker on frequent repaints; the control
            // starts hidden.
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                   | ControlStyles.OptimizedDoubleBuffer, true);
            Visible = false;
        }

        public void Set(Frame f, PoseResult p, FaceResult fa, HandResult[] hs, double fp, string lb)
        {
            // Created on the first call, 24 bits per pixel.
            if (bmp == null) bmp = new Bitmap(Frame_W, Frame_H, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            var d = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height),
                                 System.Drawing.Imaging.ImageLockMode.WriteOnly,
                                 System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            try
            {
                // One row buffer is reused for every line.
                var row = new byte[bmp.Width * 3];
                for (int y = 0; y < bmp.Height; y++)
                {
                    for (int x = 0; x < bmp.Width; x++)
                    {
                        // The source uses 3 bytes per pixel and a row width of f.W, so x 1, y 2
                        // with f.W 640 gives s = 3843. Channels are written in reverse because
                        // 24bpp GDI+ bitmaps store blue, green, red.
                        int s = (y * f.W + x) * 3;
                        row[x*3] = f.Rgb[s+2]; row[x*3+1] = f.Rgb[s+1]; row[x*3+2] = f.Rgb[s];
                    }
                    // Each row goes to Scan0 + y·Stride, since Stride can exceed Width·3 when rows
                    // are padded.
                    Marshal.Copy(row, 0, new IntPtr(d.Scan0.ToInt64() + (long)y * d.Stride), row.Length);
                }
            }
            finally { bmp.UnlockBits(d); }
            // The results are kept with the frame, and Invalidate schedules a repaint to draw
            // them.
            pr = p; fr = fa; hands = hs; fps = fp; label = lb;
            Invalidate();
        }
    }
}
