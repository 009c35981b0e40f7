/*
 * Keeps the Windows Forms editor's side panels in step with the 3D view's selection, edits the
 * scene (primitives, duplicates, textures, undo and redo, new, open and save), maps keyboard
 * shortcuts, and runs an optional local HTTP control server. Most editing methods follow one
 * pattern: call Touch, change `scene`, then refresh the tree, properties and viewport. The
 * `syncing` flag is raised while code writes into controls, so change handlers such as
 * ShapeChanged and UpdateNums ignore the echo. Remote requests are handled on a background thread,
 * and each piece of work is sent to the UI thread through OnUi.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;

public partial class MainForm : Form
{
    void RefreshProps()
    {
        // The flag stays raised until the end so that the control writes below are not read back
        // as user edits.
        syncing = true;
        var o = view.Selected;
        bool has = o != null;
        // Section labels stay enabled; every other property control is enabled only when there is
        // a selection.
        foreach (Control c in props.Controls) if (!(c is SectionLabel)) c.Enabled = has;
        if (propHost != null && scenePanel != null)
        {
            // Rig mode swaps the property host for the rig panel and always keeps the scene list
            // at 190 pixels. Otherwise the list fills the side bar when nothing is selected.
            if (view.RigMode)
            {
                propHost.Visible = false;
                if (rigPanel != null) rigPanel.Visible = true;
                scenePanel.Dock = DockStyle.Top; scenePanel.Height = 190;
            }
            else
            {
                if (rigPanel != null) rigPanel.Visible = false;
                propHost.Visible = has;
                scenePanel.Dock = has ? DockStyle.Top : DockStyle.Fill;
                if (has) scenePanel.Height = 190;
            }
        }
        if (has)
        {
            nameBox.Text = o.Name;
            // Rotations are stored in radians and shown in degrees: RX = π/2 becomes 90.
            double[] vals = { o.X, o.Y, o.Z, o.RX * 180 / Math.PI, o.RY * 180 / Math.PI, o.RZ * 180 / Math.PI, o.SX, o.SY, o.SZ };
            // Each value is clamped to the box's range first, because NumericUpDown.Value throws
            // ArgumentOutOfRangeException outside Minimum and Maximum.
            for (int i = 0; i < 9; i++) nums[i].Value = (decimal)Math.Max((double)nums[i].Minimum, Math.Min((double)nums[i].Maximum, vals[i]));
            colorBtn.BackColor = Color.FromArgb(o.ColorArgb);
            segBox.Value = Math.Max(segBox.Minimum, Math.Min(segBox.Maximum, o.Seg));
            // A ring count of zero or less means "use the kind's default".
            int rings = o.Rings > 0 ? o.Rings : Meshes.DefaultRings(o.Kind);
            ringBox.Value = Math.Max(ringBox.Minimum, Math.Min(ringBox.Maximum, rings));
            subBox.Value = Math.Max(subBox.Minimum, Math.Min(subBox.Maximum, o.Sub));
            bool round = o.Kind == PrimitiveKind.Sfera || o.Kind == PrimitiveKind.Cilindro, primitive = !o.Custom;
            // Segments and rings apply only to spheres and cylinders, and subdivisions only to
            // other primitives. Custom (modified) meshes disable all three.
            segBox.Enabled = primitive && round; ringBox.Enabled = primitive && round; subBox.Enabled = primitive && !round;
            shapeLbl[0].Text = o.Custom ? "Modificata" : "Segmenti";
            // Rigged objects are moved by their bones, so the nine transform boxes are locked.
            if (Rig.IsRigged(o)) { foreach (NumericUpDown n in nums) n.Enabled = false; }
        }
        else nameBox.Text = "Nessuna selezione";
        syncing = false;
        UpdateTexRow();
    }

    void BuildTexRow()
    {
        // The texture row sits at fixed pixel positions in the props panel, below the other
        // property rows.
        props.Controls.Add(LabelAt("Texture", 444));
        texLbl = new Label { Left = 84, Top = 444, Width = 170, Height = 24, ForeColor = Theme.Dim, TextAlign = ContentAlignment.MiddleLeft };
        props.Controls.Add(texLbl);
        texLoad = new Button { Text = "Carica…", Left = 84, Top = 472, Width = 80, Height = 26, FlatStyle = FlatStyle.Flat, BackColor = Theme.Bg3, ForeColor = Theme.Text, Cursor = Cursors.Hand, UseVisualStyleBackColor = false };
        texLoad.FlatAppearance.BorderSize = 0; texLoad.Click += (a, b) => LoadTexture();
        props.Controls.Add(texLoad);
        texClear = new Button { Text = "Togli", Left = 170, Top = 472, Width = 80, Height = 26, FlatStyle = FlatStyle.Flat, BackColor = Theme.Bg3, ForeColor = Theme.Text, Cursor = Cursors.Hand, UseVisualStyleBackColor = false };
        texClear.FlatAppearance.BorderSize = 0; texClear.Click += (a, b) => ClearTexture();
        props.Controls.Add(texClear);
    }

    void UpdateTexRow()
    {
        var o = view.Selected;
        if (texLbl == null) return;
        bool has = o != null;
        // The label distinguishes a present texture, no texture with UVs, and no texture without
        // UVs.
        texLbl.Text = !has ? "" : o.TexId != null ? "presente" : o.MUV != null ? "nessuna (ha le UV)" : "nessuna (mancano le UV)";
        // Loading needs UV coordinates; clearing needs an assigned texture.
        texLoad.Enabled = has && o.MUV != null;
        texClear.Enabled = has && o.TexId != null;
    }

    void LoadTexture()
    {
        var o = view.Selected;
        // Without UVs a texture cannot be mapped, so the call does nothing.
        if (o == null || o.MUV == null) return;
        using (var d = new OpenFileDialog { Filter = "Immagini (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp|Tutti i file (*.*)|*.*", Title = "Scegli la texture" })
        {
            if (d.ShowDialog(this) != DialogResult.OK) return;
            try
            {
                string enc;
                // The image is encoded inside the using block, so the file handle is released
                // before the scene changes.
                using (var src = Image.FromFile(d.FileName)) enc = Viewport3D.EncodeRef(src);
                // The id is the SHA-1 of the encoded string in hex. Equal encodings get the same id,
                // so the image is stored once in scene.Textures.
                string id = Importers.Hash(enc);
                Touch();
                // A texture already stored under the same id is reused instead of being added
                // again.
                if (scene.TexById(id) == null) scene.Textures.Add(new TexImg { Id = id, Data = enc });
                o.TexId = id;
                RefreshProps(); view.Invalidate();
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "Impossibile aprire la texture", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }
    }

    void ClearTexture()
    {
        var o = view.Selected;
        if (o == null || o.TexId == null) return;
        Touch(); o.TexId = null; RefreshProps(); view.Invalidate();
    }

    void ShapeChanged(object sender, EventArgs e)
    {
        // Custom meshes have no primitive parameters, so edits to the shape boxes are ignored for
        // them.
        if (syncing || view.Selected == null || view.Selected.Custom) return;
        var o = view.Selected;
        o.Seg = (int)segBox.Value;
        // Spheres and cylinders take the ring count; other kinds take the subdivision count. The
        // segment count is always written.
        if (o.Kind == PrimitiveKind.Sfera || o.Kind == PrimitiveKind.Cilindro) o.Rings = (int)ringBox.Value; else o.Sub = (int)subBox.Value;
        UpdateStats(); view.Invalidate();
    }

    void UpdateNums()
    {
        var o = view.Selected;
        // Also returns while syncing, so a refresh already in progress is not re-entered.
        if (o == null || syncing) return;
        syncing = true;
        double[] vals = { o.X, o.Y, o.Z, o.RX * 180 / Math.PI, o.RY * 180 / Math.PI, o.RZ * 180 / Math.PI, o.SX, o.SY, o.SZ };
        for (int i = 0; i < 9; i++)
        {
            decimal d = (decimal)Math.Max((double)nums[i].Minimum, Math.Min((double)nums[i].Maximum, vals[i]));
            // Comparing at two decimals avoids rewriting a box for tiny drift: 1.004 and 1.000
            // both round to 1.00, so the box keeps its value.
            if (Math.Round(nums[i].Value, 2) != Math.Round(d, 2)) nums[i].Value = d;
        }
        syncing = false;
    }

    /// <summary>
    /// Guarded entry point for callers that may run while controls are being written.
    /// </summary>
    void RefreshPropsValues() { if (!syncing) RefreshProps(); }

    void RefreshTree()
    {
        // In rig mode the list shows bones instead of scene objects.
        if (view != null && view.RigMode) { FillBoneList(); return; }
        // Clearing and refilling the list would raise selection events; the flag makes them no-ops
        // until SyncTreeSel sets the real selection.
        syncing = true;
        var keep = view.Selected;
        tree.BeginUpdate();
        tree.Items.Clear();
        tree.Items.AddRange(scene.Objects.Cast<object>().ToArray());
        tree.EndUpdate();
        UpdateTreeScroll();
        syncing = false;
        SyncTreeSel();
        UpdateStats();
    }

    // barra di scorrimento SUA (SlimListBox): la lista sta a sinistra, da sola sul bordo destro
    void UpdateTreeScroll()
    {
        if (tree == null || treeHost == null || treeScroll == null) return;
        // Range and position are in pixels: item count times item height, against the visible
        // height.
        treeScroll.SetRange(tree.Items.Count * tree.ItemHeight, tree.ClientSize.Height);
        treeScroll.SetPosition(tree.TopIndex * tree.ItemHeight);
        int gap = treeScroll.Visible ? treeScroll.Width : 0;
        // The list is made wider than the free width by the system scroll bar width, so its own
        // strip falls past the host's right edge.
        int lw = treeHost.ClientSize.Width - gap + SystemInformation.VerticalScrollBarWidth;   // usa TUTTO il pannello
        if (tree.Left != 0 || tree.Top != 0 || tree.Width != lw || tree.Height != treeHost.ClientSize.Height)
            tree.SetBounds(0, 0, lw, treeHost.ClientSize.Height);
    }

    void SyncTreeSel()
    {
        if (view.RigMode) { SyncBoneSel(); return; }
        syncing = true;
        tree.ClearSelected();
        // Every multi-selected object is highlighted, and list indices match scene.Objects order.
        foreach (SceneObject x in view.Multi) { int i = scene.Objects.IndexOf(x); if (i >= 0) tree.SetSelected(i, true); }
        int idx = view.Selected == null ? -1 : scene.Objects.IndexOf(view.Selected);
        if (idx >= 0)
        {
            // The selected row is centred only when it is out of view. With a 200-pixel list and
            // 20-pixel rows, vis is 10; index 35 at TopIndex 0 gives TopIndex 30.
            int vis = Math.Max(1, tree.ClientSize.Height / tree.ItemHeight);
            if (idx < tree.TopIndex || idx >= tree.TopIndex + vis) tree.TopIndex = Math.Max(0, Math.Min(idx - vis / 2, Math.Max(0, tree.Items.Count - 1)));
        }
        syncing = false;
        UpdateTreeScroll();
    }

    void SyncSelection()
    {
        // When the change came from the list itself, re-selecting its rows is skipped.
        if (!treeDriven) SyncTreeSel();
        RefreshProps(); RefreshMorphUi(); UpdateStats();
    }

    void UpdateStats()
    {
        int t = 0;
        // Each face counts as its corner count minus two triangles, and at least one: a quad gives
        // 2, a triangle 1, and a two-index face 1.
        foreach (SceneObject o in scene.Objects) foreach (Face f in Meshes.For(o).F) t += Math.Max(1, f.I.Length - 2);
        stats.Text = scene.Objects.Count + (scene.Objects.Count == 1 ? " oggetto  ·  " : " oggetti  ·  ") + t + " triangoli";
    }

    SceneObject Make(PrimitiveKind k)
    {
        // Names are numbered per kind: a scene with one Cubo names the next "Cubo 2". A Piano lies
        // at Y = 0, scaled 3 on X and Z, and gets a fixed grey. Other kinds sit at Y = 1 with the
        // accent colour.
        return new SceneObject { Kind = k, Name = k + " " + (scene.Objects.Count(x => x.Kind == k) + 1), Y = k == PrimitiveKind.Piano ? 0 : 1, SX = k == PrimitiveKind.Piano ? 3 : 1, SZ = k == PrimitiveKind.Piano ? 3 : 1, ColorArgb = (k == PrimitiveKind.Piano ? Color.FromArgb(74, 79, 88) : Theme.Accent).ToArgb() };
    }

    void Add(PrimitiveKind k)
    {
        LeaveEdit(); Touch();
        var o = Make(k);
        // Each new object is shifted 0.25 on X per existing object, so a fifth object starts at X
        // = 1.0.
        o.X = scene.Objects.Count * 0.25;
        scene.Objects.Add(o);
        view.Selected = o;
        RefreshTree(); RefreshProps(); view.Invalidate();
    }

    void Delete()
    {
        // In edit mode Delete removes mesh elements, not objects.
        if (view.EditMode) { view.EditDelete(); return; }
        if (view.Selected == null) return;
        Touch();
        // A copy of the multi-selection is iterated, because removing from the scene may change
        // the selection. Afterwards the last remaining object, or null, becomes selected.
        foreach (SceneObject o in view.Multi.ToList()) scene.Objects.Remove(o);
        view.Selected = scene.Objects.LastOrDefault();
        RefreshTree(); RefreshProps(); view.Invalidate();
    }

    void Duplicate()
    {
        if (view.Selected == null) return;
        LeaveEdit(); Touch();
        var made = new List<SceneObject>();
        // Copies follow scene order, not selection order.
        foreach (SceneObject src in scene.Objects.Where(o => view.Multi.Contains(o)).ToList())   // in ordine di scena
        {
            var d = src.Clone();
            // A copy gets a fresh 32-hex id so that selection and texture lookups by id stay
            // distinct, and it is offset 0.5 on X and Z so it does not sit on the original.
            d.Id = Guid.NewGuid().ToString("N"); d.Name += " copia"; d.X += 0.5; d.Z += 0.5;
            scene.Objects.Add(d); made.Add(d);
        }
        // The last copy becomes the primary selection, and all copies are selected.
        RefreshTree(); view.SetSelection(made, made.Count > 0 ? made[made.Count - 1] : null);
        RefreshProps(); view.Invalidate();
    }

    void Undo()
    {
        // A null result means there is nothing to undo, and the scene is left as it is.
        SceneData s = history.Undo(scene);
        if (s != null) { SetScene(s); dirty = true; UpdateTitle(); }
    }
    void Redo()
    {
        SceneData s = history.Redo(scene);
        if (s != null) { SetScene(s); dirty = true; UpdateTitle(); }
    }

    void SetScene(SceneData s)
    {
        // Selection is carried over by Id, because the restored scene holds different object
        // instances.
        bool wasEdit = view.EditMode; string keep = view.Selected == null ? null : view.Selected.Id;
        scene = s; view.Scene = scene;
        view.Selected = scene.Objects.FirstOrDefault(o => o.Id == keep) ?? scene.Objects.FirstOrDefault();
        // Edit mode survives only while an object is still selected; its element selection is
        // cleared either way.
        if (wasEdit) { if (view.Selected == null) LeaveEdit(); else view.ClearEditSel(); }
        RefreshTree(); RefreshProps(); RefreshMorphUi(); view.Invalidate();
        if (uvForm != null && !uvForm.IsDisposed) uvForm.Reload();
        AnimRebind();
    }

    void NewScene()
    {
        // View is null while the form is still being built, so the discard prompt and UI updates
        // are skipped then.
        if (view != null && !ConfirmDiscard()) return;
        if (view != null) LeaveEdit();
        scene = new SceneData();
        // A new scene always starts with one cube at Y = 1, a clean dirty flag and empty history.
        scene.Objects.Add(new SceneObject { Name = "Cubo", Kind = PrimitiveKind.Cubo, Y = 1, ColorArgb = Theme.Accent.ToArgb() });
        path = null; dirty = false; history.Clear();
        if (view != null) { SetScene(scene); UpdateTitle(); SetMode(ToolMode.Move); }
    }

    void Open()
    {
        if (!ConfirmDiscard()) return;
        using (var d = new OpenFileDialog { Filter = "Progetti Nice 3D Maker (*.n3d)|*.n3d|Tutti i file (*.*)|*.*" })
            if (d.ShowDialog(this) == DialogResult.OK) { try { OpenProject(d.FileName); } catch (Exception ex) { MessageBox.Show(ex.Message, "Impossibile aprire", MessageBoxButtons.OK, MessageBoxIcon.Error); } }
    }

    bool Save(bool asNew)
    {
        // A path already set is reused unless asNew is set; cancelling the dialog returns false
        // without saving.
        if (asNew || string.IsNullOrEmpty(path))
        {
            using (var d = new SaveFileDialog { Filter = "Progetti Nice 3D Maker (*.n3d)|*.n3d", DefaultExt = "n3d", FileName = "Scena.n3d" })
                if (d.ShowDialog(this) == DialogResult.OK) path = d.FileName; else return false;
        }
        try { SceneIO.Save(path, scene); dirty = false; UpdateTitle(); hint.Text = "Progetto salvato"; return true; }
        catch (Exception ex) { hint.Text = "Impossibile salvare: " + ex.Message; if (!remoteBusy) MessageBox.Show(ex.Message, "Impossibile salvare", MessageBoxButtons.OK, MessageBoxIcon.Error); return false; }
    }

    bool EditingValue()
    {
        // True when the name box or any numeric box has focus, so shortcut letters and digits
        // reach the box instead of OnKeys.
        return (nameBox != null && nameBox.ContainsFocus) || nums.Concat(rigNums).Concat(new[] { segBox, ringBox, subBox, animFps, animLen, propNum, snapNum, paintNum, radNum, strNum, opNum, weldNum, morphNum, uvAngNum, wRadNum, wStrNum, ikLenNum }).Any(n => n != null && n.ContainsFocus);
    }

    void OnKeys(object sender, KeyEventArgs e)
    {
        if (EditingValue()) return;
        // assi (tastiera del portatile): X Y Z = vista lungo l'asse; V = realistico / schizzo
        if (!e.Control && !e.Alt && !view.IsDragging && (e.KeyCode == Keys.X || e.KeyCode == Keys.Y || e.KeyCode == Keys.Z))
        {
            view.ToggleAxisView(e.KeyCode == Keys.X ? 0 : e.KeyCode == Keys.Y ? 1 : 2);
            e.Handled = true;
            return;
        }
        if (!e.Control && !e.Alt && e.KeyCode == Keys.V) { ToggleRealistic(); e.Handled = true; return; }
        // H / Alt+H / Maiusc+H: nascondi · mostra tutto · isola solo l'oggetto scelto (fuori da modifica e ossa)
        if (!view.EditMode && !view.RigMode && !e.Control && e.KeyCode == Keys.H)
        {
            // Alt shows everything, Shift isolates the selection, and plain H hides it.
            if (e.Alt) view.ShowAll(); else if (e.Shift) view.IsolateSelected(); else view.HideSelected();
            e.Handled = true; return;
        }
        if (e.KeyCode == Keys.NumPad1) { view.ToggleAxisView(2); e.Handled = true; return; }
        if (e.KeyCode == Keys.NumPad3) { view.ToggleAxisView(0); e.Handled = true; return; }
        if (e.KeyCode == Keys.NumPad7) { view.ToggleAxisView(1); e.Handled = true; return; }
        if (e.KeyCode == Keys.NumPad0) { view.SetView("Libera"); e.Handled = true; return; }
        // Escape in rig mode is checked before the edit-mode keys.
        if (view.RigMode && e.KeyCode == Keys.Escape) { EndRigUI(); return; }   // torna agli oggetti
        if (view.EditMode)
        {
            // Keys 1, 2 and 3 pick the edit element type, passed as 0, 1 and 2.
            if (e.KeyCode == Keys.D1) { SetElem(0); return; }
            if (e.KeyCode == Keys.D2) { SetElem(1); return; }
            if (e.KeyCode == Keys.D3) { SetElem(2); return; }
            if (e.KeyCode == Keys.Escape) { LeaveEdit(); return; }
        }
        if (e.Control && e.KeyCode == Keys.I && !view.EditMode) { ImportModel(); e.Handled = true; }
        else if (e.Control && e.KeyCode == Keys.S) { Save(e.Shift); e.Handled = true; }
        else if (e.Control && e.KeyCode == Keys.O) { Open(); e.Handled = true; }
        else if (e.Control && e.KeyCode == Keys.N) { NewScene(); e.Handled = true; }
        else if (e.Control && e.KeyCode == Keys.J) { ApplyCsg(0); e.Handled = true; }
        else if (e.Control && e.KeyCode == Keys.Z) { Undo(); e.Handled = true; }
        else if (e.Control && e.KeyCode == Keys.Y) { Redo(); e.Handled = true; }
        else if (e.Control && e.KeyCode == Keys.D) { Duplicate(); e.Handled = true; }
        else if (e.KeyCode == Keys.Delete && !(animStrip != null && animStrip.Focused)) { Delete(); e.Handled = true; }
        else if (e.KeyCode == Keys.Q) SetMode(ToolMode.Move);
        else if (e.KeyCode == Keys.W) SetMode(ToolMode.Move);
        else if (e.KeyCode == Keys.E) SetMode(ToolMode.Rotate);
        else if (e.KeyCode == Keys.R) SetMode(ToolMode.Scale);
        else if (e.KeyCode == Keys.F) view.FrameSelection();
    }

    // controllo remoto: piccolo server HTTP solo su 127.0.0.1, con chiave scritta in control.json
    static string AppDir
    {
        // The folder is created on each read, so callers can write into it directly.
        get
        {
            string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Nice3DMaker");
            Directory.CreateDirectory(d);
            return d;
        }
    }
    static string SettingsFile { get { return Path.Combine(AppDir, "settings.txt"); } }
    static string ControlFile { get { return Path.Combine(AppDir, "control.json"); } }

    static bool RemoteWanted()
    {
        try
        {
            // The command-line switch wins; otherwise the settings file decides. Any read error
            // counts as off.
            if (Environment.GetCommandLineArgs().Contains("--control")) return true;
            if (File.Exists(SettingsFile)) return File.ReadAllText(SettingsFile).Contains("remote=1");
        }
        catch { }
        return false;
    }

    static void SaveRemoteWanted(bool on)
    {
        // The whole settings file is replaced by this single line.
        try { File.WriteAllText(SettingsFile, "remote=" + (on ? "1" : "0")); } catch { }
    }

    void InitRemote(ToolStripMenuItem helpMenu)
    {
        remoteItem = new ToolStripMenuItem("Controllo remoto per Claude") { CheckOnClick = true };
        // The saved setting is written only for user clicks, not for the startup check below, but
        // the server is started or stopped in both cases.
        remoteItem.CheckedChanged += (a, b) => { if (!remoteIniting) SaveRemoteWanted(remoteItem.Checked); SetRemote(remoteItem.Checked); };
        helpMenu.DropDownItems.Add(new ToolStripSeparator());
        helpMenu.DropDownItems.Add(remoteItem);
        remoteLbl = new ToolStripStatusLabel("●  Controllo remoto attivo") { ForeColor = Theme.Accent, Visible = false };
        status.Items.Insert(1, remoteLbl);
        FormClosed += (a, b) => StopRemote();
        remoteIniting = true;
        if (RemoteWanted()) remoteItem.Checked = true;
        remoteIniting = false;
    }

    void SetRemote(bool on) { if (on) StartRemote(); else StopRemote(); }

    void StartRemote()
    {
        if (remote != null) return;
        // Up to 20 ports, 48777 to 48796, are tried in turn; the first that starts is kept, and
        // failed listeners are closed.
        for (int port = 48777; port < 48797; port++)
        {
            var l = new HttpListener();
            l.Prefixes.Add("http://127.0.0.1:" + port + "/");
            try { l.Start(); remote = l; remotePort = port; break; }
            catch { try { l.Close(); } catch { } }
        }
        if (remote == null)
        {
            hint.Text = "Controllo remoto: nessuna porta libera";
            // Unchecking raises CheckedChanged, which saves the setting as off and calls
            // StopRemote.
            if (remoteItem != null) remoteItem.Checked = false;
            return;
        }
        // A new token is made on each start, so control.json has to be read again after every
        // restart.
        remoteToken = Guid.NewGuid().ToString("N");
        try { File.WriteAllText(ControlFile, "{\"port\":" + remotePort + ",\"token\":\"" + remoteToken + "\",\"pid\":" + Process.GetCurrentProcess().Id + "}"); } catch { }
        // A background thread does not keep the process alive after the form closes.
        remoteThread = new Thread(RemoteLoop) { IsBackground = true };
        remoteThread.Start();
        if (remoteLbl != null) remoteLbl.Visible = true;
        hint.Text = "Controllo remoto attivo (solo su questo computer)";
    }

    void StopRemote()
    {
        var l = remote;
        // The field is cleared before stopping. Stopping makes the loop's GetContext throw, and
        // the loop then returns.
        remote = null;
        if (l != null) { try { l.Stop(); l.Close(); } catch { } }
        try { if (File.Exists(ControlFile)) File.Delete(ControlFile); } catch { }
        if (remoteLbl != null) remoteLbl.Visible = false;
    }

    void RemoteLoop()
    {
        var l = remote;
        // Requests are served one at a time on this thread.
        while (l != null && l.IsListening)
        {
            HttpListenerContext ctx;
            // A failing GetContext means the listener was stopped, so the thread ends.
            try { ctx = l.GetContext(); } catch { return; }
            try { HandleRequest(ctx); }
            catch (Exception ex) { try { Reply(ctx, 500, "text/plain", Encoding.UTF8.GetBytes("errore: " + ex.Message)); } catch { } }
        }
    }

    static void Reply(HttpListenerContext c, int code, string type, byte[] body)
    {
        c.Response.StatusCode = code;
        c.Response.ContentType = type;
        // The length is set before writing, so the response is sent with a fixed length.
        c.Response.ContentLength64 = body.Length;
        c.Response.OutputStream.Write(body, 0, body.Length);
        c.Response.Close();
    }

    /// <summary>
    /// Missing keys become an empty string, so callers compare without null checks.
    /// </summary>
    static string QueryArg(HttpListenerRequest r, string k) { return r.QueryString[k] ?? ""; }

    // esegue sul thread dell'interfaccia e aspetta al massimo ms millisecondi
    T OnUi<T>(Func<T> f, int ms)
    {
        T res = default(T); Exception err = null;
        var done = new ManualResetEvent(false);
        // BeginInvoke queues f on the UI thread while this worker waits. Exceptions from f are
        // caught there and rethrown here.
        BeginInvoke(new Action(() => { try { res = f(); } catch (Exception ex) { err = ex; } finally { done.Set(); } }));
        if (!done.WaitOne(ms)) throw new TimeoutException("il programma è occupato (una finestra aperta?)");
        // Released once signalled; after a timeout it is left alone, since the late call still sets it.
        done.Dispose();
        if (err != null) throw err;
        return res;
    }

    void HandleRequest(HttpListenerContext c)
    {
        string host = c.Request.Headers["Host"] ?? "";
        // Requests whose Host header does not name the loopback address or localhost are refused
        // with 403.
        if (!host.StartsWith("127.0.0.1:") && !host.StartsWith("localhost:")) { Reply(c, 403, "text/plain", Encoding.UTF8.GetBytes("no")); return; }
        // The token can come from the X-Token header or from the token query argument.
        string token = c.Request.Headers["X-Token"] ?? QueryArg(c.Request, "token");
        if (token != remoteToken) { Reply(c, 401, "text/plain", Encoding.UTF8.GetBytes("chiave non valida")); return; }
        string route = c.Request.Url.AbsolutePath.TrimEnd('/');
        if (route == "/screenshot")
        {
            bool onlyView = QueryArg(c.Request, "view") == "1", pw = QueryArg(c.Request, "pw") == "1";
            // The screenshot flags are "1" or off; capture may take up to 15 seconds on the UI
            // thread.
            byte[] png = OnUi(() => Screenshot(onlyView, pw), 15000);
            Reply(c, 200, "image/png", png);
        }
        else if (route == "/state")
        {
            string json = OnUi(() => StateJson(), 15000);
            Reply(c, 200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(json));
        }
        else if (route == "/cmd")
        {
            string cmd = QueryArg(c.Request, "c");
            // The command text comes from the c argument, or from the UTF-8 body when c is empty.
            if (cmd.Length == 0 && c.Request.HasEntityBody)
                using (var rd = new StreamReader(c.Request.InputStream, Encoding.UTF8)) cmd = rd.ReadToEnd();
            var sb = new StringBuilder();
            // Commands are separated by semicolons or newlines, and each runs on the UI thread
            // with a 60-second limit.
            foreach (string raw in cmd.Split(new[] { ';', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string line = raw.Trim();
                if (line.Length == 0) continue;
                string r;
                try { r = OnUi(() => RunCommand(line), 60000); }
                catch (Exception ex) { r = "ERRORE: " + ex.Message; }
                sb.AppendLine(r);
                // The batch stops at the first result that starts with "ERRORE", and the results
                // so far are still returned.
                if (r.StartsWith("ERRORE")) break;
            }
            Reply(c, 200, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(sb.ToString()));
        }
        else Reply(c, 404, "text/plain", Encoding.UTF8.GetBytes("percorsi: /state  /screenshot[?view=1]  /cmd?c=comando"));
    }
}
