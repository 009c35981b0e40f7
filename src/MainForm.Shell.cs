/*
 * Builds the main window's chrome and connects it in both directions to the 3D viewport.
 * BuildShell creates the top toolbar, the status strip, the left tool palette, the scene list with
 * the properties panel, and the viewport. It then stacks header, toolbar and workspace by hand in
 * a layout delegate that reruns on resize and on toolbar layout. Viewport events refresh the list,
 * properties, stats and mode label, while list clicks push selection back into the viewport, with
 * the syncing and treeDriven flags guarding the round trip. The Bar* helpers add into whatever
 * curSec currently holds, so it must be set before they are called.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

public partial class MainForm : Form {

    /// <summary>
    /// Many click lambdas below call view before it is assigned near the end of this method; they
    /// read the field only when clicked, so this works once BuildShell has finished.
    /// </summary>
    void BuildShell() {
        // barra in alto (in due file se poco spazio)
        top = new FlowLayoutPanel {
            Height = 43, BackColor = Theme.Bg1,
            Padding = new Padding(8, 4, 4, 3), WrapContents = true,
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        };
        // editBtn is created here but added to the toolbar only after the smooth button, so it
        // sits right before the vertex, edge and face buttons it reveals.
        editBtn = new IconButton("✎", "Modifica forma (Tab): vertici, spigoli e facce", tips);
        editBtn.Click += (s, e) => ToggleEdit();
        // modalità corrente: flat scuro, niente effetto 3D dei vecchi label
        modeLbl = new Label {
            AutoSize = false, Width = 190, Height = 34,
            Margin = new Padding(2, 0, 6, 0), BackColor = Theme.Bg2, ForeColor = Theme.Text,
            Font = Theme.BoldFont, TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
            Padding = new Padding(10, 0, 0, 0)
        };
        top.Controls.Add(modeLbl);
        Sep(top);
        AddTop("＋", "Nuovo progetto", () => NewScene());
        AddTop("▣", "Apri progetto", () => Open());
        AddTop("▤", "Salva progetto", () => Save(false));
        Sep(top);
        AddTop("↶", "Annulla", () => Undo());
        AddTop("↷", "Ripeti", () => Redo());
        Sep(top);
        AddTop("⌗", "Inquadra selezione (F)", () => view.FrameSelection());
        // vista realistica: luci calde, ombre morbide, niente righe
        realBtn = new IconButton("◐", "Vista realistica: senza righe, ombre morbide e luce migliore (V)", tips);
        realBtn.Click += (s, e) => ToggleRealistic();
        top.Controls.Add(realBtn);
        // superficie liscia: arrotonda il rendering senza rifare la gabbia
        smoothBtn = new IconButton("◠", "Superficie liscia: arrotonda la forma senza cambiarla (la gabbia resta modificabile)", tips);
        smoothBtn.Click += (s, e) => ShowSmoothMenu();
        top.Controls.Add(smoothBtn);
        Sep(top);
        // strumenti del modo modifica
        top.Controls.Add(editBtn);
        // The element buttons start hidden and are collected in editCtrls along with the separator
        // and operation buttons, so the whole edit group can be shown or hidden together.
        AddEdit(0, "•", "Vertici (1)");
        AddEdit(1, "╱", "Spigoli (2)");
        AddEdit(2, "▰", "Facce (3)");
        // The separator goes into editCtrls too, so it appears and disappears with the edit tools
        // instead of being left stranded.
        var esep = new Panel { Width = 1, Height = 25, BackColor = Theme.Line,
                               Margin = new Padding(6, 4, 6, 0), Visible = false };
        top.Controls.Add(esep); editCtrls.Add(esep);
        AddEditOp("⊞", "Suddividi le facce scelte (tutte se nessuna è scelta)",
                  () => view.EditSubdivide());
        AddEditOp("┿", "Taglia anello: aggiunge una fila di segmenti attraverso lo spigolo scelto",
                  () => view.EditCut());
        AddEditOp("⇧", "Estrudi le facce scelte", () => view.EditExtrude());
        AddEditOp("✕", "Elimina le facce scelte (Canc)", () => view.EditDelete());
        Sep(top);
        // animazione rapida
        AddRigButtons();
        Sep(top);
        AddCaptureButtons();
        Sep(top);
        // The last argument is the mode passed to ApplyCsg: 0 join, 1 union, 2 subtraction, 3
        // intersection.
        AddPb("pb_join", "Unisci gli oggetti scelti in uno solo, senza fonderli (Ctrl+J)", 0);
        AddPb("pb_union", "Unione booleana: fonde le forme che si sovrappongono", 1);
        AddPb("pb_minus", "Sottrazione booleana: dall'oggetto attivo (l'ultimo scelto) toglie gli altri", 2);
        AddPb("pb_intersect", "Intersezione booleana: tiene solo la parte in comune", 3);
        Sep(top);
        // il pulsante viene mostrato solo in vista piatta; qui lo creiamo soltanto
        refBtn = new IconButton("▨", "Immagine di riferimento da ricalcare (in questa vista piatta)", tips);
        refBtn.Click += (s, e) => ShowRef();
        // refBtn starts hidden; the ViewChanged handler further down shows it whenever view.Ortho
        // is true.
        refBtn.Visible = false;
        top.Controls.Add(refBtn);
        Controls.Add(top);

        status = new StatusStrip {
            Dock = DockStyle.Bottom, BackColor = Theme.Bg2, ForeColor = Theme.Dim, SizingGrip = false
        };
        // Spring lets the hint take all spare width, which pushes the stats label to the right end
        // of the strip.
        hint = new ToolStripStatusLabel(
            "Destro: orbita · Centrale: pan · Rotella: zoom") {
            Spring = true, TextAlign = System.Drawing.ContentAlignment.MiddleLeft
        };
        stats = new ToolStripStatusLabel();
        status.Items.Add(hint);
        status.Items.Add(stats);
        Controls.Add(status);

        // strumenti a sinistra (flusso verticale)
        left = new FlowLayoutPanel {
            Dock = DockStyle.Fill, BackColor = Theme.Bg1,
            Padding = new Padding(7, 8, 5, 5),
            FlowDirection = FlowDirection.TopDown, WrapContents = false
        };
        AddLeft(ToolMode.Move, "✥", "Sposta");
        AddLeft(ToolMode.Rotate, "⟳", "Ruota");
        AddLeft(ToolMode.Scale, "⇲", "Scala");
        // una riga più distanziata tra strumenti e primitive
        var sep = new Panel { Width = 38, Height = 1, BackColor = Theme.Line,
                              Margin = new Padding(0, 7, 0, 7) };
        left.Controls.Add(sep);
        AddPrimitive("□", PrimitiveKind.Cubo, "Aggiungi cubo");
        AddPrimitive("○", PrimitiveKind.Sfera, "Aggiungi sfera");
        AddPrimitive("⬡", PrimitiveKind.Cilindro, "Aggiungi cilindro");
        AddPrimitive("▱", PrimitiveKind.Piano, "Aggiungi piano");

        // WinForms docks in reverse z-order, so the later Top-docked scene panel takes its 190 px
        // first and the Fill-docked propHost, added first, gets whatever height remains.
        var workzone = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg1, Padding = new Padding(1) };
        // scrollbar PROPRIA del pannello proprietà: via quella di Windows
        propHost = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg1 };
        props = new Panel { BackColor = Theme.Bg1 };
        propScroll = new SlimVScroll { Dock = DockStyle.Right };
        // Scrolling shifts the whole props panel upward inside propHost, which clips it; for
        // example, Value 120 gives props.Top = -120, hiding its first 120 px.
        propScroll.Scrolled += (s, e) => { props.Top = -propScroll.Value; };
        propHost.Controls.Add(props);
        propHost.Controls.Add(propScroll);
        propHost.Resize += (s, e) => LayoutPropsScroll();
        propHost.MouseWheel += ScrollProps;
        props.MouseWheel += ScrollProps;
        workzone.Controls.Add(propHost);
        BuildRigPanel(workzone);
        scenePanel = new Panel { Dock = DockStyle.Top, Height = 190, BackColor = Theme.Bg1 };
        workzone.Controls.Add(scenePanel);
        tree = new SlimListBox {
            BackColor = Theme.Bg1, ForeColor = Theme.Text, BorderStyle = BorderStyle.None,
            Font = Theme.Font, IntegralHeight = false,
            SelectionMode = SelectionMode.MultiExtended, DrawMode = DrawMode.OwnerDrawFixed,
            ItemHeight = 22
        };
        // Index is negative when there is no item to draw. Selected rows get the accent fill and
        // white text, and text is inset 8 px and cut with an ellipsis.
        tree.DrawItem += (s2, e2) => {
            if (e2.Index < 0) return;
            bool sel = (e2.State & DrawItemState.Selected) != 0;
            using (var br = new SolidBrush(sel ? Theme.Accent : Theme.Bg1))
                e2.Graphics.FillRectangle(br, e2.Bounds);
            TextRenderer.DrawText(e2.Graphics, tree.Items[e2.Index].ToString(), Theme.Font,
                new Rectangle(e2.Bounds.X + 8, e2.Bounds.Y, e2.Bounds.Width - 8, e2.Bounds.Height),
                sel ? Color.White : Theme.Text,
                TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        };
        tree.SelectedIndexChanged += (s, e) => {
            // While syncing is true the handler does nothing, so selection changes made under that
            // flag do not travel back to the viewport.
            if (syncing) return;
            if (view.RigMode) {
                // In rig mode the rows are bones; a row that is not a BoneItem, or no selection at
                // all, sends -1.
                var rb = tree.SelectedItem as BoneItem;
                view.SelectBone(rb != null ? rb.Index : -1);
            } else {
                LeaveEdit();
                // Outside rig mode every row must be a SceneObject, or Cast throws on enumeration.
                var sel = tree.SelectedItems.Cast<SceneObject>().ToList();
                // treeDriven stays true only while the viewport applies the selection, and the
                // finally block resets it even if SetSelection throws.
                treeDriven = true;
                try {
                    // The row just added (the last clicked) becomes the active object, which the
                    // boolean subtraction keeps; with none added the active one stays if still chosen.
                    var added = sel.Where(o => !view.Multi.Contains(o)).ToList();
                    // For example, with A and B chosen and C ctrl-clicked, added is [C] and C
                    // becomes active; deselecting B instead leaves added empty, so view.Selected
                    // is kept.
                    view.SetSelection(sel, added.Count > 0 ? added[added.Count - 1] : view.Selected);
                } finally { treeDriven = false; }
                RefreshProps();
                view.Invalidate();
            }
        };
        // lista e scrollbar dentro un contenitore: la lista non ha barre sue
        treeHost = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg1 };
        treeScroll = new SlimVScroll { Dock = DockStyle.Right };
        treeHost.Controls.Add(tree);
        treeHost.Controls.Add(treeScroll);
        treeScroll.Scrolled += (s, e) => {
            // The pixel offset becomes a row index, clamped to 0..Count-1. With ItemHeight 22 and
            // Value 100, that gives row 4, or row 2 if only three items exist. An empty list
            // yields 0.
            int firstRow = Math.Max(0, Math.Min(Math.Max(0, tree.Items.Count - 1),
                                          treeScroll.Value / tree.ItemHeight));
            // TopIndex is written only when it changes, so the list does not scroll again for the
            // same row.
            if (tree.TopIndex != firstRow) tree.TopIndex = firstRow;
        };
        // The scrollbar range is recomputed whenever the list's visible area or its host size
        // changes.
        tree.ViewChanged += (s, e) => UpdateTreeScroll();
        treeHost.Resize += (s, e) => UpdateTreeScroll();
        scenePanel.Controls.Add(treeHost);
        sceneLbl = new SectionLabel("Scena");
        scenePanel.Controls.Add(sceneLbl);

        view = new Viewport3D { Dock = DockStyle.Fill };
        view.SelectionChanged += (s, e) => { SyncSelection(); UpdateSmoothBtn(); };
        view.SceneChanged += (s, e) => { RefreshPropsValues(); UpdateStats(); };
        view.SceneDragging += (s, e) => UpdateNums();
        view.EditStarted += (s, e) => Touch();
        view.RigChanged += (s, e) => { RefreshRigPanel(); AnimOnRigChanged(); };
        view.ObjectListChanged += (s, e) => RefreshTree();
        view.BonesChanged += (s, e) => { if (view.RigMode) FillBoneList(); };
        view.RigSelection += (s, e) => { SyncBoneSel(); RefreshRigPanel(); UpdateModeLabel(); };
        view.ViewChanged += (s, e) => {
            // Only the view button whose key equals view.ViewName is shown as active.
            foreach (var kv in viewBtns) kv.Value.Active = kv.Key == view.ViewName;
            // il pulsante dell'immagine di riferimento serve solo nelle viste piatte
            if (refBtn != null) refBtn.Visible = view.Ortho;
            UpdateModeLabel();
        };
        // An empty EditMessage leaves the current hint text untouched.
        view.EditChanged += (s, e) => { if (view.EditMessage.Length > 0) hint.Text = view.EditMessage; };

        // tre zone: palette, vista 3D, scena+proprietà. TableLayout ha
        // colonne fisse in pixel e una sola colonna percentuale, che prende
        // quel che resta - quindi la vista 3D è la zona che si allarga.
        var workspace = new TableLayoutPanel {
            BackColor = Theme.Bg0, Margin = Padding.Empty, Padding = Padding.Empty,
            ColumnCount = 3, RowCount = 1,
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
        };
        // Column 0 (54 px) and column 2 (290 px) are fixed, so with a 1200 px workspace the
        // viewport column receives about 856 px.
        workspace.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 54));
        workspace.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        workspace.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 290));  // scena+proprietà
        workspace.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        workspace.Controls.Add(left, 0, 0);
        viewHost = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg0, Margin = Padding.Empty };
        viewHost.Controls.Add(view);
        // BuildEditBar must run before editBar is added to viewHost.
        BuildEditBar();
        viewHost.Controls.Add(editBar);
        InitCapturePreview();
        workspace.Controls.Add(viewHost, 1, 0);
        workspace.Controls.Add(workzone, 2, 0);
        Controls.Add(workspace);

        // un solo riquadro sotto la testata: il menu viene incastonato dentro la
        // testata stessa, senza linea di separazione
        MainMenuStrip.Dock = DockStyle.None;
        var header = new Panel { BackColor = Theme.Bg2 };
        Controls.Add(header);
        int mx = 10;
        var logoImg = Res.Load("logo_scritta.png");
        if (logoImg != null) {
            // The logo is scaled to 38 px high, keeping its aspect ratio; a 400×100 image gives lw
            // = 152 and moves mx to 10 + 152 + 14 = 176.
            int lh = 38, lw = (int)(logoImg.Width * (double)lh / logoImg.Height);
            header.Controls.Add(new PictureBox {
                Image = logoImg, SizeMode = PictureBoxSizeMode.Zoom,
                Left = mx, Top = 5, Width = lw, Height = lh,
                BackColor = System.Drawing.Color.Transparent
            });
            mx += lw + 14;
        } else {
            header.Controls.Add(new Label {
                Text = "Nice 3D Maker", Left = mx, Top = 8, Width = 200, Height = 30,
                Font = Theme.Title, ForeColor = Theme.Accent
            });
            // Without the image, a fixed 200 px title label is used and the menu starts 210 px
            // further right.
            mx += 210;
        }
        // menu a caselle incastonato a destra del logo
        var ms = MainMenuStrip;
        ms.AutoSize = false;
        ms.GripStyle = ToolStripGripStyle.Hidden;
        ms.Padding = Padding.Empty;
        ms.Height = 48;
        int mcw = 0;
        // The strip width is summed from each item's preferred width plus its 8 px right margin,
        // after padding is set; three 60 px items give 3 × 68 + 4 = 208.
        foreach (ToolStripItem mi in ms.Items) {
            mi.Margin = new Padding(0, 0, 8, 0);
            mi.Padding = new Padding(12, 7, 12, 7);
            mi.AutoSize = true;
            mcw += mi.GetPreferredSize(Size.Empty).Width + 8;
        }
        ms.Width = mcw + 4;
        header.Controls.Add(ms);
        ms.Location = new Point(mx, 0);
        // inLay blocks re-entry: top.SetBounds inside layout raises top.Layout, which would
        // otherwise call layout again recursively.
        bool inLay = false;

        // testata, barra in alto e area di lavoro impilate a mano
        System.Action layout = () => {
            inLay = true;
            try {
                int w = ClientSize.Width;
                header.SetBounds(0, 0, w, 48);
                // The toolbar is at least 43 px high and grows when WrapContents pushes buttons
                // onto a second row, moving the workspace down.
                int th = Math.Max(43, top.GetPreferredSize(new Size(w, 0)).Height);
                top.SetBounds(0, header.Bottom, w, th);
                // The workspace ends at the status strip when it is visible, and Math.Max keeps
                // the height from going negative in a very small window.
                int bottom = status.Visible ? status.Top : ClientSize.Height;
                workspace.SetBounds(0, top.Bottom, w, Math.Max(0, bottom - top.Bottom));
            } finally {
                inLay = false;
            }
        };
        // The toolbar's own Layout fires when buttons are shown or hidden, such as the edit group,
        // so the stack is recomputed when its height changes.
        top.Layout += delegate { if (!inLay) layout(); };
        ClientSizeChanged += (s, e) => layout();
        workspace.Resize += (s, e) => view.Invalidate();
        // One direct call sizes everything before the first resize event arrives; BuildProps then
        // fills the properties panel.
        layout();

        BuildProps();
    }

    // ---------- vista ----------
    void AddView(string text, string name, string tip) {
        var b = new IconButton(text, tip, tips);
        b.Width = 52;  // nomi lunghi (Aggraz.) senza andare a capo nella label
        b.Font = Theme.Font;
        b.Click += (s, e) => view.SetView(name);
        // Registering in viewBtns lets the ViewChanged handler highlight the button matching the
        // current view.
        viewBtns[name] = b;
        top.Controls.Add(b);
    }

    void AddPb(string icon, string tip, int mode) {
        var b = new PbIconButton(icon, tip, tips);
        // Mode 0 joins the objects. Modes 1 to 3 are boolean operations; ApplyCsg does both.
        b.Click += (s, e) => ApplyCsg(mode);
        top.Controls.Add(b);
    }

    void AddEdit(int idx, string s, string tip) {
        var b = new IconButton(s, tip, tips);
        b.Visible = false;
        // SetElem takes idx as the EditElem: 0, 1 and 2 go with vertices, edges and faces, as in
        // the buttons created above.
        b.Click += (s2, e2) => SetElem(idx);
        elemBtns[idx] = b; editCtrls.Add(b);
        top.Controls.Add(b);
    }

    void AddEditOp(string s, string tip, System.Action a) {
        var b = new IconButton(s, tip, tips);
        b.Visible = false;
        b.Click += (s2, e2) => a();
        editCtrls.Add(b);
        top.Controls.Add(b);
    }

    void ShowMaterial() {
        if (view.Selected == null) { hint.Text = "Scegli prima un oggetto."; return; }
        // Any open material window is closed first and a new one is built on each call.
        if (matForm != null && !matForm.IsDisposed) matForm.Close();   // una finestra per volta
        // Passing () => scene lets the form read the scene field on demand, so it sees whatever
        // scene is current at that moment.
        matForm = new MaterialForm(view, () => scene, Touch) {
            Owner = this, Location = new Point(Left + 120, Top + 140)
        };
        matForm.Show();
    }

    void ShowLights() {
        if (lightForm != null && !lightForm.IsDisposed) lightForm.Close();
        lightForm = new LightsForm(view, () => scene, Touch) {
            Owner = this, Location = new Point(Left + 120, Top + 100)
        };
        lightForm.Show();
        // le luci non si vedono con l'ombreggiatura flat: avviso nella barra di stato
        if (!view.Realistic) hint.Text = "Le luci si vedono nella vista realistica (tasto V).";
    }
    // ---------- editor UV ----------
    void ShowUvEditor() {
        if (view.Selected == null) { hint.Text = "Scegli prima un oggetto."; return; }
        // Unlike the material and light windows, the UV window is reused; it is created only when
        // missing or disposed, then shown, reloaded and raised.
        if (uvForm == null || uvForm.IsDisposed) {
            uvForm = new UvForm(view, () => scene) { Owner = this, Location = new Point(Left + 80, Top + 120) };
        }
        uvForm.Show();
        uvForm.Reload();
        uvForm.BringToFront();
    }

    void RefreshMorphUi() {
        if (morphCombo == null || view == null) return;
        // barSync stays true while the combo is rebuilt and is cleared in finally.
        barSync = true;
        try {
            // The previous choice is remembered by its text; if keep is "smile" and the new list
            // is ["blink", "smile"], index 1 is selected again.
            string keep = morphCombo.SelectedItem == null ? null : morphCombo.SelectedItem.ToString();
            morphCombo.Items.Clear();
            var ms = view.ObjectMorphs();
            if (ms.Count == 0) morphCombo.Items.Add("(nessuna)");
            foreach (string m in ms) morphCombo.Items.Add(m);
            int k = keep == null ? -1 : morphCombo.Items.IndexOf(keep);
            // If the old name is gone, index 0 is chosen, which is either the "(nessuna)"
            // placeholder or the first morph.
            morphCombo.SelectedIndex = k >= 0 ? k : 0;
        } finally { barSync = false; }
        SyncMorphValue();
    }
    void SyncMorphValue() {
        if (morphCombo == null || morphCombo.SelectedItem == null) return;
        string name = morphCombo.SelectedItem.ToString();
        barSync = true;
        // The morph weight is shown as a percent clamped to 0..200: 0.75 shows 75, 2.5 shows 200,
        // -0.1 shows 0, and the placeholder shows 0.
        morphNum.Value = name == "(nessuna)" ? 0 : (decimal)Math.Max(0, Math.Min(200, view.MorphValue(name) * 100));
        barSync = false;
    }
    void ShowEditTab(int k) {
        // Exactly one of the five sections and tab buttons is active; a k outside 0..4 hides all
        // of them.
        for (int i = 0; i < 5; i++) { editSec[i].Visible = (i == k); editTabBtn[i].Active = (i == k); }
        // Section 3 holds the morph controls, so its list is refreshed each time it is shown.
        if (k == 3) RefreshMorphUi();
    }
    static Label BarLabel(string t) {
        return new Label { Text = t, AutoSize = true, ForeColor = Theme.Dim,
                           Margin = new Padding(8, 8, 3, 0) };
    }
    IconButton BarButton(string text, string tip, int w, Action a) {
        var b = new IconButton(text, tip, tips);
        b.Width = w; b.Height = 28; b.Margin = new Padding(2, 3, 2, 3); b.Font = Theme.Font;
        b.Click += (s, e) => a();
        curSec.Controls.Add(b); return b;
    }
    ComboBox BarCombo(int w, params string[] items) {
        var c = new ComboBox { Width = w, DropDownStyle = ComboBoxStyle.DropDownList,
                               FlatStyle = FlatStyle.Flat, BackColor = Theme.Bg3,
                               ForeColor = Theme.Text, Margin = new Padding(2, 5, 2, 3) };
        c.DrawMode = DrawMode.OwnerDrawFixed; c.ItemHeight = 20;
        // items must contain at least one entry, because index 0 is selected immediately.
        c.Items.AddRange(items); c.SelectedIndex = 0; c.DrawItem += (s, e) => DrawComboItem(s, e);
        curSec.Controls.Add(c); return c;
    }
    NumericUpDown BarNum(int min, int max, int val, int inc) {
        // The initializer sets Minimum and Maximum before Value, so val must lie within min..max
        // or the assignment throws.
        var n = new NumericUpDown { Width = 52, Minimum = min, Maximum = max, Value = val,
                                    Increment = inc, DecimalPlaces = 0, BackColor = Theme.Bg3,
                                    ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle,
                                    Margin = new Padding(2, 5, 2, 3) };
        curSec.Controls.Add(n); return n;
    }
    CheckBox BarCheck(string t, string tip) {
        var c = new CheckBox { Text = t, AutoSize = true, ForeColor = Theme.Text,
                               Margin = new Padding(6, 7, 2, 0) };
        // Tooltips go through the shared tips provider that the icon buttons also use.
        tips.SetToolTip(c, tip); curSec.Controls.Add(c); return c;
    }
}
