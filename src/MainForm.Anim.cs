/*
 * Edits keyframe animations for the scene's skeleton, and adds menus for poses, smoothing and file
 * import or export. The code keeps `curAnim` and `curFrame` pointing into `scene.Anims`. Key edits
 * keep each animation's `Keys` list sorted by `Frame`, by scanning for the insertion point.
 * Showing a frame runs `AnimUtil.Evaluate`, then applies the bones and morphs, then `Rig.Skin`,
 * while the `animApplying` flag stops Auto mode from recording that pose back into a key. Playback
 * works out the frame from elapsed stopwatch time on each timer tick, and menus are rebuilt on
 * every opening so their checks match the current state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Linq;

public partial class MainForm {
    void AnimRebind() {
        // `oi` is the index of the previously selected animation, found by name; `FindIndex` gives
        // -1 when the name is gone, and `Math.Max` turns that into 0.
        int oi = curAnim == null ? 0 : Math.Max(0, scene.Anims.FindIndex(a => a.Name == curAnim.Name));
        // The old index is clamped to the new list: an old index of 3 with only 2 animations left
        // selects index 1; an empty list sets `curAnim` to null.
        curAnim = scene.Anims.Count > 0 ? scene.Anims[Math.Min(oi, scene.Anims.Count - 1)] : null;
        if (animStrip != null) animStrip.ClearThumbs();
        // Animation mode cannot work without bones, so it is hidden; otherwise a first animation
        // is created if there is none.
        if (animOn && scene.Bones.Count == 0) AnimHide();
        else if (animOn) { if (curAnim == null) NewAnimation("Animazione 1"); AnimRefreshUi(); }
    }
    void NewAnimation(string name) {
        var a = new Anim { Name = name };
        scene.Anims.Add(a);
        curAnim = a; curFrame = 0;
        // A new animation starts with a key at frame 0 holding the current pose and morphs, so it
        // is never empty; `AnimRemoveKey` and `AnimDeleteFrame` both keep at least one key.
        a.Keys.Add(new AnimKey { Frame = 0, P = AnimUtil.Capture(scene),
            Morphs = AnimUtil.CaptureMorphs(scene) });
    }
    void AnimRefreshUi() {
        if (animBar == null || curAnim == null) return;
        // `animSync` is true only while the two spin boxes are written, and `finally` clears it
        // even if a write throws, marking these changes as coming from code.
        animSync = true;
        try {
            // `NumericUpDown.Value` throws outside `Minimum`..`Maximum`, so the value is clamped
            // for display; `curAnim.Fps` and `curAnim.Length` themselves are not changed.
            animFps.Value = Math.Max(animFps.Minimum, Math.Min(animFps.Maximum, curAnim.Fps));
            animLen.Value = Math.Max(animLen.Minimum, Math.Min(animLen.Maximum, curAnim.Length));
        } finally { animSync = false; }
        animLoopBtn.Active = curAnim.Loop;
        animAutoBtn.Active = animAuto;
        animNameBtn.Text = curAnim.Name + " ▾";
        animPlayBtn.Text = animPlaying ? "❚❚" : "▶";
        // Frames are shown from 1: with `curFrame` 0 and `Length` 24 the label reads 1 / 24.
        animFrameLbl.Text = "Fotogramma " + (curFrame + 1) + " / " + curAnim.Length;
        animStrip.An = curAnim; animStrip.Frame = curFrame;
        animStrip.EnsureVisible();
        animStrip.Invalidate();
    }
    void SetFrame(int f) {
        if (curAnim == null) return;
        // Clamps to 0..`Length`-1: with `Length` 24, 30 becomes 23 and -1 becomes 0.
        f = Math.Max(0, Math.Min(curAnim.Length - 1, f));
        curFrame = f;
        AnimApplyFrame();
        AnimRefreshUi();
    }
    // mostra la posa del fotogramma attuale
    void AnimApplyFrame() {
        if (curAnim == null) return;
        double[] P; List<MorphW> Ms;
        // When `Evaluate` reports false, the scene is left as it is.
        if (!AnimUtil.Evaluate(curAnim, curFrame, curAnim.Loop, out P, out Ms)) return;
        // `AnimOnRigChanged` returns early while `animApplying` is set, so a pose shown from the
        // animation is not recorded back into a key by Auto mode.
        animApplying = true;
        try {
            AnimUtil.Apply(scene, P);
            AnimUtil.ApplyMorphs(scene, Ms);
            // Skinning runs after both bones and morph weights are set, so the mesh reflects both.
            Rig.Skin(scene);
            RefreshRigPanel();
            view.Invalidate();
        } finally { animApplying = false; }
    }
    // registra nel fotogramma attuale (crea una chiave se non c'è)
    void AnimPutKey() {
        // Requires `curAnim` to be non-null; an existing key at this frame is reused and
        // overwritten, keeping its `Interp`.
        AnimKey k = curAnim.KeyAt(curFrame);
        if (k == null) {
            k = new AnimKey { Frame = curFrame };
            // Finds the first key whose frame is not earlier than `curFrame`, keeping `Keys`
            // sorted: with keys at 0, 10 and 20 and `curFrame` 12, `idx` is 2 and the new key goes
            // between 10 and 20.
            int idx = 0;
            while (idx < curAnim.Keys.Count && curAnim.Keys[idx].Frame < curFrame) idx++;
            curAnim.Keys.Insert(idx, k);
        }
        // Both the bone values and the morph weights are captured fresh from the scene each time.
        k.P = AnimUtil.Capture(scene);
        k.Morphs = AnimUtil.CaptureMorphs(scene);
        if (animStrip != null) animStrip.ClearThumbs(k);
    }
    void AnimSetKey(bool undoable) {
        if (curAnim == null) return;
        // With `undoable` false, `Touch` is skipped before the key is written.
        if (undoable) Touch();
        AnimPutKey();
        AnimRefreshUi();
        dirty = true; UpdateTitle();
    }
    // chiamato quando la posizione cambia: con Auto si aggiorna la chiave
    void AnimOnRigChanged() {
        // Auto recording happens only in animation mode, with Auto on, not during playback, and
        // not while the form itself is applying a frame.
        if (!animOn || animApplying || animPlaying || !animAuto || curAnim == null) return;
        AnimPutKey();
        if (animStrip != null) animStrip.Invalidate();
    }
    void AnimSetInterp(int kind, bool all) {
        if (curAnim == null) return;
        Touch();
        // With `all` set, every key's interpolation is changed, and no key is created.
        if (all) foreach (var k in curAnim.Keys) k.Interp = kind;
        else {
            AnimKey k = curAnim.KeyAt(curFrame);
            // If the current frame has no key, one is made from the current pose first, so the
            // interpolation has a key to belong to.
            if (k == null) { AnimPutKey(); k = curAnim.KeyAt(curFrame); }
            k.Interp = kind;
        }
        dirty = true; UpdateTitle();
        hint.Text = all ? "Interpolazione cambiata per tutte le chiavi"
                        : "Interpolazione cambiata per la chiave del fotogramma " + (curFrame + 1);
    }
    // duplica nel fotogramma successivo
    void AnimDuplicate() {
        if (curAnim == null) return;
        Touch();
        // Makes sure a source key exists at the current frame before it is copied.
        if (curAnim.KeyAt(curFrame) == null) AnimPutKey();
        AnimKey src = curAnim.KeyAt(curFrame);
        int to = curFrame + 1;
        // Duplicating from the last frame makes the animation longer: `Length` 24 with `curFrame`
        // 23 gives `to` = 24 and `Length` 25.
        if (to >= curAnim.Length) curAnim.Length = to + 1;
        AnimKey old = curAnim.KeyAt(to);
        // Any key already on the target frame is replaced, not merged.
        if (old != null) curAnim.Keys.Remove(old);
        // The copy gets its own `Frame`, so `src` stays where it is; it is inserted at the sorted
        // position.
        AnimKey d = src.Clone(); d.Frame = to;
        int idx = 0;
        while (idx < curAnim.Keys.Count && curAnim.Keys[idx].Frame < to) idx++;
        curAnim.Keys.Insert(idx, d);
        // The selection moves to the new key's frame.
        curFrame = to;
        AnimRefreshUi();
        dirty = true; UpdateTitle();
    }
    void AnimRemoveKey() {
        if (curAnim == null) return;
        AnimKey k = curAnim.KeyAt(curFrame);
        if (k == null) { hint.Text = "Questo fotogramma non ha una chiave."; return; }
        // The last remaining key is refused, so an animation keeps at least one key.
        if (curAnim.Keys.Count <= 1) { hint.Text = "L'animazione deve avere almeno una chiave."; return; }
        Touch();
        curAnim.Keys.Remove(k);
        AnimRefreshUi();
        dirty = true; UpdateTitle();
    }
    void AnimInsertFrame() {
        if (curAnim == null) return;
        Touch();
        // Keys at or after `curFrame` move one frame later, leaving an empty frame here: keys 0, 5
        // and 10 with `curFrame` 5 become 0, 6 and 11, and `Length` grows by one.
        foreach (var k in curAnim.Keys) if (k.Frame >= curFrame) k.Frame = k.Frame + 1;
        curAnim.Length = curAnim.Length + 1;
        AnimRefreshUi();
    }
    void AnimDeleteFrame() {
        // A one-frame animation cannot lose its only frame.
        if (curAnim == null || curAnim.Length <= 1) return;
        Touch();
        AnimKey k = curAnim.KeyAt(curFrame);
        // The only remaining key is kept even when its frame is deleted. It stays on curFrame,
        // and is pulled back inside the new length with it.
        if (k != null && curAnim.Keys.Count > 1) curAnim.Keys.Remove(k);
        // Later keys move back one frame: keys 0, 4 and 8, `Length` 10 and `curFrame` 4 lose the
        // key at 4, and 8 becomes 7, with `Length` 9.
        foreach (var k2 in curAnim.Keys) if (k2.Frame > curFrame) k2.Frame = k2.Frame - 1;
        curAnim.Length = curAnim.Length - 1;
        // Deleting the last frame moves the selection back; a lone key at frame 4 of 5 ends at
        // frame 3 of 4.
        if (curFrame >= curAnim.Length) curFrame = curAnim.Length - 1;
        if (k != null && k.Frame > curFrame) k.Frame = curFrame;
        AnimRefreshUi();
        // The pose is shown again because the current frame now holds different content.
        AnimApplyFrame();
    }
    // riproduzione
    void AnimPlay() {
        if (curAnim == null || curAnim.Keys.Count == 0) return;
        // A non-looping animation that is already at its end restarts from frame 0; a looping one
        // continues from where it is.
        if (curFrame >= curAnim.Length - 1 && !curAnim.Loop) curFrame = 0;
        animPlaying = true;
        // Playback measures time from this start frame, so slow timer ticks skip frames instead of
        // slowing the animation.
        animStartFrame = curFrame;
        animClock.Restart();
        animTimer.Start();
        AnimRefreshUi();
    }
    void AnimStop() {
        if (!animPlaying) return;
        animPlaying = false;
        animTimer.Stop();
        AnimRefreshUi();
        dirty = true; UpdateTitle();
    }
    void AnimTick() {
        if (!animPlaying || curAnim == null) return;
        // For example, start 5, Fps 24 and 500 ms elapsed give 5 + 12000 / 1000 = 17; the `(int)`
        // cast truncates.
        int f = animStartFrame + (int)(animClock.ElapsedMilliseconds * curAnim.Fps / 1000L);
        // Past the end, a looping animation wraps around (30 with `Length` 24 gives 6); otherwise
        // the last frame is shown and playback stops, which also marks the document as changed.
        if (f >= curAnim.Length) {
            if (curAnim.Loop) f = f % curAnim.Length;
            else { f = curAnim.Length - 1; curFrame = f; AnimApplyFrame(); AnimStop(); return; }
        }
        // Ticks that land on the same frame do no work.
        if (f != curFrame) { curFrame = f; AnimApplyFrame(); AnimRefreshUi(); }
    }

    ContextMenuStrip DarkMenu() {
        // Each call returns a new themed menu; callers add their items and show it.
        return new ContextMenuStrip { Renderer = new DarkMenuRenderer(),
            BackColor = Theme.Bg2, ForeColor = Theme.Text, ShowImageMargin = false };
    }
    void ShowAnimContext(Point p) { KeyMenu().Show(animStrip, p); }
    // menu della striscia dei fotogrammi (chiavi, interpolazione, fotogrammi)
    ContextMenuStrip KeyMenu() {
        // Built fresh on each opening, so the check marks and the paste state reflect the current
        // key and clipboard.
        var m = DarkMenu();
        m.Items.Add("Salva chiave qui", null, (s, e) => AnimSetKey(true));
        m.Items.Add("Duplica nel fotogramma successivo", null, (s, e) => AnimDuplicate());
        m.Items.Add("Copia chiave", null, (s, e) => { var k = curAnim.KeyAt(curFrame);
            // Copying from a frame without a key first writes one into the animation, then stores
            // a clone so later edits do not change the clipboard.
            if (k == null) { AnimPutKey(); k = curAnim.KeyAt(curFrame); } animClip = k.Clone(); });
        var paste = m.Items.Add("Incolla chiave qui", null, (s, e) => {
            // The clipboard is cloned again on each paste, so one copied key can be pasted many
            // times; an existing key on the frame is replaced.
            Touch(); AnimKey k = animClip.Clone(); k.Frame = curFrame;
            AnimKey old = curAnim.KeyAt(curFrame);
            if (old != null) curAnim.Keys.Remove(old);
            int idx = 0;
            while (idx < curAnim.Keys.Count && curAnim.Keys[idx].Frame < curFrame) idx++;
            curAnim.Keys.Insert(idx, k);
            AnimApplyFrame(); AnimRefreshUi(); });
        // Paste stays disabled until something has been copied.
        paste.Enabled = animClip != null;
        m.Items.Add("Togli chiave", null, (s, e) => AnimRemoveKey());
        var interp = new ToolStripMenuItem("Interpolazione verso la chiave successiva");
        string[] ns = { "Lineare", "A gradini", "Morbida (entrata e uscita lente)", "Entrata lenta", "Uscita lenta" };
        // `kind` copies the loop variable because a `for` loop shares one variable across
        // iterations; indices 0 to 4 follow the order of `ns` and are stored in `Interp`.
        for (int i = 0; i < ns.Length; i++) { int kind = i;
            var x = (ToolStripMenuItem)interp.DropDownItems.Add(ns[i], null, (s, e) => AnimSetInterp(kind, false));
            AnimKey kk = curAnim == null ? null : curAnim.KeyAt(curFrame);
            // Only the interpolation of the current frame's key is checked; with no key there,
            // none is checked.
            x.Checked = kk != null && kk.Interp == i;
        }
        interp.DropDownItems.Add(new ToolStripSeparator());
        // `kk` gives each all-keys handler its own index, as `kind` does above.
        for (int i = 0; i < ns.Length; i++) { int kk = i;
            interp.DropDownItems.Add("Tutte le chiavi: " + ns[i].ToLowerInvariant(), null, (s, e) => AnimSetInterp(kk, true)); }
        m.Items.Add(interp);
        m.Items.Add(new ToolStripSeparator());
        m.Items.Add("Inserisci un fotogramma", null, (s, e) => AnimInsertFrame());
        m.Items.Add("Elimina questo fotogramma", null, (s, e) => AnimDeleteFrame());
        return m;
    }

    // menu delle animazioni (scelta, nuova, duplica, importa, esporta, specchia, ripeti…)
    void ShowAnimMenu() { AnimMenu().Show(animNameBtn, new Point(0, animNameBtn.Height)); }
    ContextMenuStrip AnimMenu() {
        var m = DarkMenu();
        // A `foreach` variable is new on each iteration, so each handler selects its own
        // animation, stopping playback and going to frame 0.
        foreach (var a in scene.Anims) {
            var x = (ToolStripMenuItem)m.Items.Add(a.Name, null, (s, e) => {
                if (animPlaying) AnimStop();
                curAnim = a; curFrame = 0;
                AnimApplyFrame(); AnimRefreshUi(); });
            x.Checked = a == curAnim;
        }
        m.Items.Add(new ToolStripSeparator());
        m.Items.Add("Importa animazioni da file…", null, (s, e) => ImportAnimDialog());
        m.Items.Add("Esporta animazione…", null, (s, e) => ExportAnimDialog());
        m.Items.Add(new ToolStripSeparator());
        m.Items.Add("Specchia sinistra/destra (nuova animazione)", null, (s, e) => {
            if (curAnim == null) return; AnimStop(); Touch();
            // The mirrored version is added as a new animation; the original is left unchanged.
            Anim mir = AnimIO.Mirror(scene, curAnim);
            scene.Anims.Add(mir); curAnim = mir; curFrame = 0;
            if (animStrip != null) animStrip.ClearThumbs();
            AnimApplyFrame(); AnimRefreshUi();
            hint.Text = "Creata «" + mir.Name + "»"; });
        m.Items.Add("Inverti nel tempo (nuova animazione)", null, (s, e) => {
            if (curAnim == null) return; AnimStop(); Touch();
            Anim rev = curAnim.Clone(); rev.Name = rev.Name + " (inversa)";
            // Frames are reflected within the length: with `Length` 10, a key at 2 moves to 7;
            // sorting then restores the key order.
            foreach (var k in rev.Keys) k.Frame = (rev.Length - 1) - k.Frame;
            rev.Keys.Sort((x, y) => x.Frame.CompareTo(y.Frame));
            scene.Anims.Add(rev); curAnim = rev; curFrame = 0;
            if (animStrip != null) animStrip.ClearThumbs();
            AnimApplyFrame(); AnimRefreshUi(); });
        m.Items.Add("Ripeti…", null, (s, e) => {
            if (curAnim == null) return;
            string sv = AskText("Ripeti l'animazione", "2");
            // Only whole numbers from 2 to 50 are accepted; anything else, or cancelling, does
            // nothing.
            int times; if (sv == null || !int.TryParse(sv, out times) || times < 2 || times > 50) return;
            AnimStop(); Touch();
            int len = curAnim.Length;
            var extra = new List<AnimKey>();
            // Copies are collected in `extra` because adding to `Keys` while iterating it would
            // throw; with `len` 10 and 3 repeats, a key at 4 gains copies at 14 and 24, and
            // `Length` becomes 30.
            for (int r = 1; r < times; r++)
                foreach (var k in curAnim.Keys) { AnimKey d = k.Clone(); d.Frame = k.Frame + len * r; extra.Add(d); }
            curAnim.Keys.AddRange(extra);
            curAnim.Length = len * times;
            if (animStrip != null) animStrip.ClearThumbs();
            AnimRefreshUi(); });
        var cat = new ToolStripMenuItem("Accoda un'altra animazione");
        foreach (var a in scene.Anims) { if (a == curAnim) continue;
            cat.DropDownItems.Add(a.Name, null, (s, e) => {
                Anim other = a; Touch();
                // Works on clones, so neither source changes: the other animation's keys shift by
                // the current length (a key at 0 after a 20-frame animation lands on 20), and the
                // result loops if either part did.
                Anim comb = curAnim.Clone(); comb.Name = comb.Name + " + " + other.Name;
                int off = comb.Length;
                foreach (var k in other.Clone().Keys) { AnimKey d = k; d.Frame = k.Frame + off; comb.Keys.Add(d); }
                comb.Length = comb.Length + other.Length; if (other.Loop) comb.Loop = true;
                scene.Anims.Add(comb); curAnim = comb; curFrame = 0;
                if (animStrip != null) animStrip.ClearThumbs();
                AnimApplyFrame(); AnimRefreshUi();
            }); }
        // Disabled when there is no other animation to append.
        cat.Enabled = cat.DropDownItems.Count > 0;
        m.Items.Add(cat);
        m.Items.Add(new ToolStripSeparator());
        m.Items.Add("Nuova animazione…", null, (s, e) => {
            // The suggested name is based on the count and is not checked for duplicates.
            string n = AskText("Nuova animazione", "Animazione " + (scene.Anims.Count + 1));
            if (n == null) return;
            AnimStop(); Touch();
            NewAnimation(n);
            AnimRefreshUi(); });
        m.Items.Add("Duplica", null, (s, e) => {
            if (curAnim == null) return; Touch();
            Anim c = curAnim.Clone(); c.Name = c.Name + " copia";
            // `curFrame` is kept, since the copy has the same length.
            scene.Anims.Add(c); curAnim = c; AnimRefreshUi(); });
        m.Items.Add("Rinomina…", null, (s, e) => {
            if (curAnim == null) return;
            string n = AskText("Rinomina animazione", curAnim.Name);
            if (n == null) return;
            Touch(); curAnim.Name = n; AnimRefreshUi(); });
        var del = m.Items.Add("Elimina", null, (s, e) => {
            // The last animation cannot be deleted; after a deletion the first animation is
            // selected.
            if (curAnim == null || scene.Anims.Count <= 1) return;
            AnimStop(); Touch();
            scene.Anims.Remove(curAnim);
            curAnim = scene.Anims[0]; curFrame = 0;
            AnimApplyFrame(); AnimRefreshUi(); });
        del.Enabled = scene.Anims.Count > 1;
        return m;
    }

    // menu delle pose predefinite e delle pose salvate
    void ShowPoseMenu() { PoseMenu().Show(Cursor.Position); }
    ContextMenuStrip PoseMenu() {
        var m = DarkMenu();
        m.Items.Add("Salva la posa attuale…", null, (s, e) => {
            // A saved pose keeps both the bone values and the morph weights.
            string n = AskText("Salva posa", "Posa " + (scene.Poses.Count + 1));
            if (n == null) return;
            Touch();
            scene.Poses.Add(new PoseSnap { Name = n, P = AnimUtil.Capture(scene),
                Morphs = AnimUtil.CaptureMorphs(scene) });
            hint.Text = "Posa «" + n + "» salvata."; });
        var pre = new ToolStripMenuItem("Pose predefinite");
        foreach (var nm in PosePresets.Names) { string n = nm;
            pre.DropDownItems.Add(n, null, (s, e) => ApplyPreset(n)); }
        m.Items.Add(pre);
        m.Items.Add("Posa di base (azzera)", null, (s, e) => {
            // After the reset, `AnimOnRigChanged` lets Auto mode record the base pose into the
            // current frame.
            Touch(); view.RigResetAll(); RefreshRigPanel(); AnimOnRigChanged(); });
        if (scene.Poses.Count > 0) {
            m.Items.Add(new ToolStripSeparator());
            foreach (var ps in scene.Poses) { PoseSnap p = ps;
                m.Items.Add(p.Name, null, (s, e) => ApplyPose(p)); }
            m.Items.Add(new ToolStripSeparator());
            var del = new ToolStripMenuItem("Elimina posa");
            foreach (var ps in scene.Poses) { PoseSnap p = ps;
                // Delete items use a `PoseDeleter` that holds the pose and this form, rather than
                // a lambda.
                del.DropDownItems.Add(p.Name, null, new PoseDeleter { Pose = p, Form = this }.OnClick); }
            m.Items.Add(del);
        }
        return m;
    }

    // applica una posa predefinita (true se applicata, false se lo scheletro non è umano)
    bool ApplyPreset(string name) {
        // A null result means the skeleton's names were not matched, and nothing is changed.
        double[] P = PosePresets.Make(scene, name);
        if (P == null) {
            hint.Text = "Le pose predefinite servono uno scheletro umano (nomi come Character Creator, "
                      + "Mixamo, Daz o VRoid).";
            return false;
        }
        ApplyPose(new PoseSnap { Name = name, P = P });
        hint.Text = "Posa «" + name + "». Puoi salvarla o usarla come fotogramma dell'animazione.";
        return true;
    }
    // applica una posa salvata
    void ApplyPose(PoseSnap ps) {
        // The fit check runs before `Touch`, so a pose that does not match changes nothing.
        if (!AnimUtil.Fits(scene, ps.P)) { hint.Text = "Questa posa non corrisponde allo scheletro attuale."; return; }
        Touch();
        AnimUtil.Apply(scene, ps.P);
        AnimUtil.ApplyMorphs(scene, ps.Morphs);
        Rig.Skin(scene);
        RefreshRigPanel();
        view.Invalidate();
        // Gives Auto mode the chance to store the applied pose in the current key.
        AnimOnRigChanged();
    }

    // risposta data da remoto (animmenu) al posto della finestra: nessuna domanda resta ad aspettare
    string remoteAsk;
    // chiede un testo
    string AskText(string title, string def) {
        // During remote work, the stored answer is returned once and then cleared, so any later
        // prompt in the same action gets null, the same as cancelling.
        if (remoteBusy) { string ra = remoteAsk; remoteAsk = null; return ra; }
        var f = new Form { Text = title, Width = 340, Height = 130,
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false,
            ShowInTaskbar = false, BackColor = Theme.Bg1, ForeColor = Theme.Text };
        var t = new TextBox { Left = 12, Top = 14, Width = 300, Text = def,
            BackColor = Theme.Bg3, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle };
        var ok = new Button { Text = "OK", Left = 156, Top = 48, Width = 76,
            DialogResult = DialogResult.OK, FlatStyle = FlatStyle.Flat,
            BackColor = Theme.Accent, ForeColor = Color.White };
        var ko = new Button { Text = "Annulla", Left = 238, Top = 48, Width = 76,
            DialogResult = DialogResult.Cancel, FlatStyle = FlatStyle.Flat,
            BackColor = Theme.Bg2, ForeColor = Theme.Text };
        f.Controls.Add(t); f.Controls.Add(ok); f.Controls.Add(ko);
        f.AcceptButton = ok; f.CancelButton = ko;
        t.SelectAll();
        string r = null;
        // The text is trimmed, and a blank entry counts as cancelling.
        if (f.ShowDialog(this) == DialogResult.OK) { string s = t.Text.Trim(); r = s.Length == 0 ? null : s; }
        // A form shown with `ShowDialog` is not disposed when it closes, so it is disposed here.
        f.Dispose();
        return r;
    }

    void ShowSmoothMenu() {
        if (view.Selected == null) { hint.Text = "Scegli prima un oggetto."; return; }
        var m = DarkMenu();
        int cur = view.Selected.Smooth;
        string[] ns = { "Nessuna (forma di partenza)", "Livello 1", "Livello 2", "Livello 3" };
        // `lv` copies the loop index; levels 0 to 3 are compared with `Selected.Smooth` for the
        // check mark.
        for (int i = 0; i < 4; i++) { int lv = i;
            var it = (ToolStripMenuItem)m.Items.Add(ns[i], null, (s, e) => { view.SetSmooth(lv); dirty = true; UpdateTitle(); UpdateSmoothBtn(); });
            it.Checked = (cur == i); }
        m.Items.Add(new ToolStripSeparator());
        var apply = m.Items.Add("Applica alla mesh (la forma liscia diventa definitiva)", null, (s, e) => { view.ApplySmooth(); dirty = true; UpdateTitle(); UpdateSmoothBtn(); });
        // Applying is offered only when some smoothing level is active.
        apply.Enabled = cur > 0;
        m.Show(smoothBtn, new Point(0, smoothBtn.Height));
    }
    void UpdateSmoothBtn() {
        // The button is lit only when the selected object has smoothing above 0.
        if (smoothBtn != null) smoothBtn.Active = view != null && view.Selected != null && view.Selected.Smooth > 0;
    }

    // importa le animazioni da un file (glTF/GLB, FBX o BVH)
    void ImportAnimDialog() {
        var dlg = new OpenFileDialog {
            Filter = "Animazioni (*.glb;*.gltf;*.fbx;*.bvh)|*.glb;*.gltf;*.fbx;*.bvh|Tutti i file (*.*)|*.*",
            Title = "Importa animazioni" };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        string info = "";
        List<Anim> imported = null;
        Cursor = Cursors.WaitCursor;
        try {
            // The importer is chosen by extension; any extension other than `.bvh` or `.fbx`,
            // including files picked under "all files", goes to the glTF reader.
            string ext = Path.GetExtension(dlg.FileName).ToLowerInvariant();
            if (ext == ".bvh") imported = AnimIO.ImportBvh(dlg.FileName, scene, out info);
            else if (ext == ".fbx") imported = Importers.ReadFbxAnimations(dlg.FileName, scene, out info);
            else imported = Importers.ReadGltfAnimations(dlg.FileName, scene, out info);
        } catch (Exception ex) {
            Cursor = Cursors.Default;
            MessageBox.Show(this, ex.Message, "Impossibile importare le animazioni",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        finally { Cursor = Cursors.Default; }
        if (imported == null || imported.Count == 0) {
            // `info` from the importer, when not empty, explains why nothing came in.
            hint.Text = "Nessuna animazione importata" + (info.Length > 0 ? ": " + info : "") + ".";
            return;
        }
        AnimStop(); Touch();
        foreach (var a in imported) {
            string baseName = a.Name; int k = 2;
            while (scene.Anims.Any(x => x.Name == a.Name)) a.Name = baseName + " " + k++;
            scene.Anims.Add(a);
        }
        // The first imported animation becomes current and is shown from frame 0.
        curAnim = imported[0]; curFrame = 0;
        if (animStrip != null) animStrip.ClearThumbs();
        AnimApplyFrame();
        AnimRefreshUi();
        hint.Text = "Importate " + imported.Count + (imported.Count == 1 ? " animazione" : " animazioni")
            + ": " + info;
    }

    // esporta l'animazione: modello con animazioni (GLB), oppure solo movimento (BVH)
    void ExportAnimDialog() {
        if (curAnim == null) return;
        var dlg = new SaveFileDialog {
            Filter = "Modello con animazioni (*.glb)|*.glb|Solo movimento BVH (*.bvh)|*.bvh",
            FileName = curAnim.Name, Title = "Esporta animazione", OverwritePrompt = true };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try {
            string ext = Path.GetExtension(dlg.FileName).ToLowerInvariant();
            // BVH export writes only the current animation's motion.
            if (ext == ".bvh") {
                AnimIO.ExportBvh(dlg.FileName, scene, curAnim);
                hint.Text = "Esportata l'animazione «" + curAnim.Name + "» in " + Path.GetFileName(dlg.FileName);
                return;
            }
            // GLB export writes the model with every animation in the scene, not only the current
            // one.
            string info = GlbExport.Export(dlg.FileName, scene, scene.Anims);
            hint.Text = "Esportato " + Path.GetFileName(dlg.FileName) + ": " + info;
        } catch (Exception ex) {
            MessageBox.Show(this, ex.Message, "Impossibile esportare",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    // esporta il modello come Wavefront OBJ + MTL
    void ExportObjDialog() {
        var dlg = new SaveFileDialog {
            Filter = "Wavefront OBJ (*.obj)|*.obj", Title = "Esporta OBJ",
            OverwritePrompt = true };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        Cursor = Cursors.WaitCursor;
        try {
            // `info` is the exporter's own summary, shown in the hint.
            string info = ObjExport.Export(dlg.FileName, scene);
            hint.Text = "Esportato " + Path.GetFileName(dlg.FileName) + ": " + info + " (con .mtl e le texture PNG accanto)";
        } catch (Exception ex) {
            MessageBox.Show(this, ex.Message, "Impossibile esportare",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally { Cursor = Cursors.Default; }
    }

    // esporta modello e animazioni come Autodesk FBX
    void ExportFbxDialog() {
        var dlg = new SaveFileDialog {
            Filter = "Autodesk FBX (*.fbx)|*.fbx", Title = "Esporta FBX",
            OverwritePrompt = true };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        Cursor = Cursors.WaitCursor;
        try {
            // FBX export writes the model together with every animation in the scene.
            string info = FbxExport.Export(dlg.FileName, scene, scene.Anims);
            hint.Text = "Esportato " + Path.GetFileName(dlg.FileName) + ": " + info;
        } catch (Exception ex) {
            MessageBox.Show(this, ex.Message, "Impossibile esportare",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally { Cursor = Cursors.Default; }
    }

    // esporta modello e animazioni come GLB
    void ExportGlbDialog() {
        var dlg = new SaveFileDialog {
            Filter = "glTF binario (*.glb)|*.glb", Title = "Esporta modello e animazioni",
            OverwritePrompt = true };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        Cursor = Cursors.WaitCursor;
        try {
            // Same export as the GLB choice in the animation dialog, reached here from its own
            // command.
            string info = GlbExport.Export(dlg.FileName, scene, scene.Anims);
            hint.Text = "Esportato " + Path.GetFileName(dlg.FileName) + ": " + info;
        } catch (Exception ex) {
            MessageBox.Show(this, ex.Message, "Impossibile esportare",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally { Cursor = Cursors.Default; }
    }
}
