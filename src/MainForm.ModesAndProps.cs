/*
 * Runs the form's rig mode, mesh-edit mode and object property panel, and keeps the toolbar, bone
 * list, mode label and spinners in step with the view. ToggleRig may first join multi-selected
 * objects with a new bone chain (LinkSelected), then shows the rig controls, fills the bone list
 * and loads the selected bone's pose into the rig spinners. EndRigUI reverses those steps. Edit
 * and rig mode exclude each other because ToggleEdit and LeaveEdit end rig mode first. The shared
 * syncing and rigSync flags are raised while code writes into controls. propEditActive makes a
 * focused name or spinner call Touch only once before its changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using System.Web.Script.Serialization;

public partial class MainForm : Form {
  // ----- rig -----
  void RefreshRigPanel() {
    // Returns early when the panel has not been built yet or rig mode is off, so no control is
    // touched outside rig mode.
    if (rigPanel == null || !view.RigMode) return;
    // rigSync stays true for the whole update and is cleared at the end. Between those points,
    // every spinner value is written by code rather than typed by the user.
    rigSync = true;
    int b = view.SelBone;
    bool ok = b >= 0 && b < scene.Bones.Count;
    // Spinners stay disabled when no valid bone is selected, and also in rest-skeleton mode
    // (view.RigRest), where this panel does not edit pose values.
    foreach (NumericUpDown n in rigNums) n.Enabled = ok && !view.RigRest;
    if (ok) {
      double[] t; double rx,ry,rz,scale; view.GetBonePose(b, out t, out rx, out ry, out rz, out scale);
      rigName.Text = scene.Bones[b].Name;
      double[] v = new double[] { t[0], t[1], t[2], rx, ry, rz, scale };
      // NumericUpDown.Value throws when set outside Minimum..Maximum, so each pose value is
      // clamped first. The order is three positions, three rotations, then scale.
      for (int i = 0; i < 7; i++) rigNums[i].Value = Math.Max(rigNums[i].Minimum, Math.Min(rigNums[i].Maximum, (decimal)v[i]));
    } else rigName.Text = scene.Bones.Count + " ossa: scegline una nella vista o nell'elenco";
    rigSync = false;
  }

  void FillBoneList() {
    // syncing is raised while the list is cleared and refilled. BeginUpdate/EndUpdate hold redraw
    // until every item is added.
    syncing = true; tree.BeginUpdate(); tree.Items.Clear();
    for (int i = 0; i < scene.Bones.Count; i++)
      tree.Items.Add(new BoneItem { Index = i, Text = new string(' ', Math.Min(24, Rig.Depth(scene.Bones, i) * 2)) + scene.Bones[i].Name });
    tree.EndUpdate(); syncing = false;
    SyncBoneSel(); UpdateTreeScroll();
  }
  void SyncBoneSel() {
    syncing = true; tree.ClearSelected();
    int s = view.SelBone;
    if (s >= 0 && s < tree.Items.Count) {
      tree.SetSelected(s, true);
      // vis is the number of rows that fit in the list, at least 1, so an unusually short list
      // does not produce zero.
      int vis = Math.Max(1, tree.ClientSize.Height / tree.ItemHeight);
      // Scrolls only when the selection is off-screen, and then centres it. For example, s=40 and
      // vis=10 gives TopIndex 35. The result is clamped to 0..Count-1.
      if (s < tree.TopIndex || s >= tree.TopIndex + vis) tree.TopIndex = Math.Max(0, Math.Min(s - vis / 2, Math.Max(0, tree.Items.Count - 1)));
    }
    syncing = false; UpdateTreeScroll();
  }

  void AddRigButtons() {
    rigBtn = new PbIconButton("bone", "Modalità rig: ossa del modello. Muovi, ruota e scala le ossa per cambiare la posa (la figura si deforma)", tips);
    rigBtn.Click += (s, e) => ToggleRig();
    top.Controls.Add(rigBtn);
    AddAnimButton();

    // Each rig-only button is created hidden and recorded in rigCtrls, which ToggleRig and
    // EndRigUI show and hide as a group.
    Action<IconButton> add = b => { b.Visible = false; rigCtrls.Add(b); top.Controls.Add(b); };
    rigPoseBtn = new IconButton("Posa", "Cambia la posa: la figura si deforma, lo scheletro di base non cambia", tips) { Width = 54 };
    rigPoseBtn.Font = Theme.Font;
    rigPoseBtn.Click += (s, e) => SetRigRest(false);
    add(rigPoseBtn);
    rigRestBtn = new IconButton("Scheletro", "Cambia lo scheletro di base (serve la posa azzerata): le ossa e la pelle collegata si spostano insieme", tips) { Width = 82 };
    rigRestBtn.Font = Theme.Font;
    rigRestBtn.Click += (s, e) => SetRigRest(true);
    add(rigRestBtn);
    rigXrayBtn = new IconButton("Trasparente", "Rende la figura trasparente per vedere le ossa", tips) { Width = 94 };
    rigXrayBtn.Font = Theme.Font;
    rigXrayBtn.Active = true;
    // Flips the view flag and mirrors it on the button, so the highlight always reflects the view
    // state rather than a separate toggle.
    rigXrayBtn.Click += (s, e) => { view.RigXray = !view.RigXray; rigXrayBtn.Active = view.RigXray; view.Invalidate(); };
    add(rigXrayBtn);
    rigNamesBtn = new IconButton("Nomi", "Mostra il nome di tutte le ossa", tips) { Width = 50 };
    rigNamesBtn.Font = Theme.Font;
    rigNamesBtn.Click += (s, e) => { view.RigNames = !view.RigNames; rigNamesBtn.Active = view.RigNames; view.Invalidate(); };
    add(rigNamesBtn);
    IconButton rbone = new IconButton("Azzera osso", "Riporta l'osso scelto nella posa di base", tips) { Width = 86 };
    rbone.Font = Theme.Font;
    // This reset and the two below all mark the scene dirty, update the title and reload the
    // spinners so they show the changed pose.
    rbone.Click += (s, e) => { view.RigResetBone(); dirty = true; UpdateTitle(); RefreshRigPanel(); };
    add(rbone);
    IconButton rall = new IconButton("Azzera posa", "Riporta tutte le ossa nella posa di base", tips) { Width = 86 };
    rall.Font = Theme.Font;
    rall.Click += (s, e) => { view.RigResetAll(); dirty = true; UpdateTitle(); RefreshRigPanel(); };
    add(rall);
    IconButton rbake = new IconButton("Applica posa", "La posa attuale diventa la nuova posa di base (il modello resta com'è)", tips) { Width = 92 };
    rbake.Font = Theme.Font;
    rbake.Click += (s, e) => { view.RigBake(); dirty = true; UpdateTitle(); RefreshRigPanel(); };
    add(rbake);
    // Pose is the highlighted choice when the rig buttons are first built.
    rigPoseBtn.Active = true;
  }

  // Passa tra posa (default) e scheletro di base. Cambiare lo scheletro mentre la
  // posa e' attiva stravolgerebbe la figura: per sicurezza si chiede prima di azzerarla.
  void SetRigRest(bool rest) {
    if (rest && Rig.HasPose(scene)) {
      // Refuses to switch and leaves RigRest unchanged while any bone has a pose. Only the hint
      // tells the user why.
      hint.Text = "Per modificare lo scheletro azzera prima la posa (pulsante «Azzera posa»)"; return;
    }
    view.RigRest = rest;
    // Guarded because the rig buttons may not have been created yet.
    if (rigPoseBtn != null) { rigPoseBtn.Active = !rest; rigRestBtn.Active = rest; }
    RefreshRigPanel();
    UpdateModeLabel();
    view.Invalidate();
  }

  // OSSA (RIG): piazza uno scheletro e deforma il modello muovendo le ossa.
  void ToggleRig() {
    // Acts as a toggle: a second press leaves rig mode through EndRigUI.
    if (view.RigMode) { EndRigUI(); return; }
    // Runs before the empty-scene check. That is harmless, since an empty scene has fewer than two
    // selected objects and LinkSelected returns -1 without changing anything.
    int linkStart = LinkSelected();       // con 2+ oggetti selezionati: crea ossa di collegamento
    if (scene.Objects.Count == 0) { hint.Text = "Aggiungi o importa prima una figura"; return; }
    // Ends mesh editing before rigging begins. LeaveEdit's own EndRigUI call does nothing here
    // because RigMode is still false.
    LeaveEdit();
    // If BeginRig fails, nothing has been shown yet, so returning leaves the UI unchanged.
    if (!view.BeginRig()) return;
    SetMode(ToolMode.Rotate);             // ruotare e' il modo piu' usato per posare
    foreach (Control c in rigCtrls) c.Visible = true;
    rigBtn.Active = true;
    ShowRigBar(true);
    if (sceneLbl != null) sceneLbl.Text = "OSSA";
    FillBoneList();
    RefreshProps();
    RefreshRigPanel();
    UpdateModeLabel();
    if (scene.Bones.Count == 0) hint.Text = "Non c'e' ancora uno scheletro: usa «Scheletro umanoide» (sul modello scelto) o «Aggiungi osso» nella barra sopra la vista.";
    else hint.Text = linkStart >= 0 ? "Collegamento creato: trascina il pallino del giunto per muovere il secondo oggetto; «Scheletro» sposta il punto di snodo." : "Rig: clicca un'osso (pallino) e trascinalo. Ruota (E), Sposta (W), Scala (R).";
    // linkStart is the index of the last bone created by LinkSelected. Selecting it lets the user
    // drag the newest joint straight away.
    if (linkStart >= 0) { view.SelectBone(linkStart); SyncBoneSel(); }
    view.Invalidate();
  }

  // Con 2+ oggetti selezionati crea una piccola catena di ossa nel mezzo tra loro, agganciando
  // ogni oggetto al proprio osso: l'oggetto successivo seguira' il precedente come un giunto.
  int LinkSelected() {
    // Filters scene.Objects by membership in view.Multi. The chain therefore follows scene order,
    // not the order in which objects were clicked.
    List<SceneObject> sel = scene.Objects.Where(o => view.Multi.Contains(o)).ToList();
    // Returns -1 when fewer than two objects are selected or any of them is already rigged. In
    // that case no bone is added.
    if (sel.Count < 2 || sel.Any(o => Rig.IsRigged(o))) return -1;
    Touch();
    int oldN = scene.Bones.Count;
    // Ogni oggetto viene prima fissato ai vertici in coordinate MONDO (posizione, rotazione e
    // scala azzerate); il punto di snodo sta nel mezzo della parte comune dei bounding box,
    // oppure a meta' strada fra i centri se i bounding box non si toccano.
    List<V3> ctr = new List<V3>(), lo = new List<V3>(), hi = new List<V3>();
    foreach (SceneObject o in sel) {
      // Objects without custom geometry go through EMesh first, so MV holds vertex data before it
      // is read below.
      if (!o.Custom) EMesh.From(o).To(o);
      int n = o.MV.Length / 3;
      double[] wv = new double[o.MV.Length];
      // The bounding box starts at ±1e18 so the first vertex replaces both corners.
      V3 mn = new V3(1e18, 1e18, 1e18), mx = new V3(-1e18, -1e18, -1e18);
      for (int i = 0; i < n; i++) {
        V3 w = Meshes.Transform(new V3(o.MV[i*3], o.MV[i*3+1], o.MV[i*3+2]), o);
        wv[i*3] = w.X; wv[i*3+1] = w.Y; wv[i*3+2] = w.Z;
        mn = new V3(Math.Min(mn.X, w.X), Math.Min(mn.Y, w.Y), Math.Min(mn.Z, w.Z));
        mx = new V3(Math.Max(mx.X, w.X), Math.Max(mx.Y, w.Y), Math.Max(mx.Z, w.Z));
      }
      // Vertices are replaced by their world positions. The transform is then reset to identity,
      // so the object does not move on screen.
      o.MV = wv;
      o.X = o.Y = o.Z = o.RX = o.RY = o.RZ = 0; o.SX = o.SY = o.SZ = 1;
      lo.Add(mn); hi.Add(mx); ctr.Add((mn + mx) * 0.5);
    }
    // The first pivot, and so the root bone, sits at the centre of the first object's box.
    List<V3> pivot = new List<V3> { ctr[0] };
    for (int k = 1; k < sel.Count; k++) {
      V3 biLo = new V3(Math.Max(lo[k-1].X, lo[k].X), Math.Max(lo[k-1].Y, lo[k].Y), Math.Max(lo[k-1].Z, lo[k].Z));
      V3 biHi = new V3(Math.Min(hi[k-1].X, hi[k].X), Math.Min(hi[k-1].Y, hi[k].Y), Math.Min(hi[k-1].Z, hi[k].Z));
      // If the two boxes overlap on all three axes, the pivot is the middle of their overlap;
      // otherwise it is the midpoint of their centres. On x: [0,2] and [1,3] overlap in [1,2],
      // giving 1.5. [0,1] and [3,4] do not overlap, so the centres 0.5 and 3.5 give 2.0.
      pivot.Add(biLo.X <= biHi.X && biLo.Y <= biHi.Y && biLo.Z <= biHi.Z ? (biLo + biHi) * 0.5 : (ctr[k-1] + ctr[k]) * 0.5);
    }
    for (int k = 0; k < sel.Count; k++) {
      // The root bone's rest translation is its absolute pivot. Each later bone stores its offset
      // from the previous pivot, because its parent is the bone before it (oldN+k-1).
      V3 rest = k == 0 ? pivot[0] : pivot[k] - pivot[k - 1];
      scene.Bones.Add(new Bone {
        Name = k == 0 ? sel[0].Name : "Giunto " + sel[k-1].Name + " - " + sel[k].Name,
        Parent = k == 0 ? -1 : oldN + k - 1,
        RestT = new double[] { rest.X, rest.Y, rest.Z }
      });
      SceneObject o = sel[k];
      int n = o.MV.Length / 3;
      o.SkJ = new int[n * 4]; o.SkW = new double[n * 4];
      // Each vertex has four influence slots. Only the first is set, binding the whole object with
      // weight 1 to its own bone; the other slots keep the array default of zero.
      for (int i = 0; i < n; i++) { o.SkJ[i * 4] = oldN + k; o.SkW[i * 4] = 1; }
      // RestMV is a copy of the world-space vertices and serves as the unposed reference for
      // skinning.
      o.RestMV = (double[])o.MV.Clone();
    }
    Rig.Skin(scene);
    RefreshTree(); view.Invalidate();
    // Index of the last bone added, which is the end of the new chain.
    return oldN + sel.Count - 1;
  }

  void EndRigUI() {
    if (!view.RigMode) return;
    AnimHide();
    view.EndRig();
    ShowRigBar(false);
    foreach (Control c in rigCtrls) c.Visible = false;
    rigBtn.Active = false;
    // RigRest is cleared directly, and SetRigRest(false) then also resets the Pose/Skeleton button
    // highlights and the mode label.
    view.RigRest = false;
    SetRigRest(false);                       // torna alla posa
    if (sceneLbl != null) sceneLbl.Text = "SCENA";
    RefreshTree(); RefreshProps(); UpdateModeLabel(); view.Invalidate();
  }

  void UpdateModeLabel() {
    if (modeLbl == null || view == null) return;
    if (view.RigMode) {
      // In rig mode any tool other than Rotate or Scale, including Select, is labelled SPOSTA.
      modeLbl.Text = "RIG · " + (view.RigRest ? "SCHELETRO" : "POSA") + " · " +
        (view.Mode == ToolMode.Rotate ? "RUOTA" : view.Mode == ToolMode.Scale ? "SCALA" : "SPOSTA");
      modeLbl.ForeColor = Theme.Accent; return;
    }
    string m = view.Mode == ToolMode.Move ? "SPOSTA" : view.Mode == ToolMode.Rotate ? "RUOTA" : view.Mode == ToolMode.Scale ? "SCALA" : "SELEZIONA";
    string b = view.Brush == BrushKind.Grab ? "SPOSTA MORBIDO" : view.Brush == BrushKind.Inflate ? "GONFIA" : view.Brush == BrushKind.Pinch ? "STRINGI" : view.Brush == BrushKind.Spread ? "ALLARGA" : "LISCIA";
    // Precedence is edit mode first (an active brush before the element and tool), then an
    // orthographic view name, then the plain tool mode.
    string t = view.EditMode ? (view.Brush != BrushKind.None ? "PENNELLO · " + b
      : "MODIFICA · " + (view.Elem == EditElem.Vertex ? "VERTICI" : view.Elem == EditElem.Edge ? "SPIGOLI" : "FACCE") + " · " + m)
      : view.Ortho ? ("VISTA " + view.ViewName.ToUpperInvariant())
      : (view.Mode == ToolMode.Select ? "SELEZIONA" : view.Mode == ToolMode.Move ? "SPOSTA" : view.Mode == ToolMode.Rotate ? "RUOTA" : "SCALA");
    modeLbl.Text = t;
    // The accent colour marks any state other than plain selection in a perspective view.
    modeLbl.ForeColor = (view.EditMode || view.Ortho || view.Mode != ToolMode.Select) ? Theme.Accent : Theme.Text;
  }
  /// <summary>
  /// Assumes exactly three element buttons, ordered like the EditElem values, because the index is
  /// cast straight to EditElem.
  /// </summary>
  void SetElem(int i) { view.SetElem((EditElem)i); for (int k = 0; k < 3; k++) elemBtns[k].Active = k == i; UpdateModeLabel(); }

  void SetEditUI(bool on) {
    editBtn.Active = on;
    foreach (Control c in editCtrls) c.Visible = on;
    if (editBar != null) editBar.Visible = on;
    // Leaving edit mode also turns off an active sculpt brush, so it is not still set the next
    // time edit mode is entered.
    if (!on && view.Brush != BrushKind.None) {
      view.SetBrush(BrushKind.None);
    }
    if (on) SetElem((int)view.Elem);
    UpdateModeLabel(); RefreshProps(); view.Invalidate();
  }

  void ToggleEdit() {
    // An active capture is stopped, and rig mode ended, before edit mode is toggled.
    if (capRun) StopCapture();
    if (view.RigMode) EndRigUI();
    if (view.EditMode) { view.EndEdit(); SetEditUI(false); return; }
    if (view.Selected == null) { hint.Text = "Seleziona prima un oggetto da modificare"; return; }
    // When BeginEdit refuses, the view's own message explains why, and the edit UI is never shown.
    if (!view.BeginEdit()) { hint.Text = view.EditMessage; return; }
    RefreshTree(); SetEditUI(true);
  }
  void LeaveEdit() {
    if (view.RigMode) EndRigUI();
    if (view.EditMode) { view.EndEdit(); SetEditUI(false); }
  }
  void ResetShape() {
    SceneObject o = view.Selected;
    // Only objects flagged Custom have vertex and face arrays to drop. Any other object leaves
    // only a hint.
    if (o == null || !o.Custom) { hint.Text = "Questo oggetto ha ancora la forma originale"; return; }
    Touch();
    // Setting MV and MF to null discards the custom geometry. Touch runs first, before anything
    // changes.
    o.MV = null; o.MF = null;
    view.ClearEditSel();
    RefreshProps(); UpdateStats(); view.Invalidate();
  }

  void ShowRef() {
    if (!view.Ortho) {
      hint.Text = "L'immagine di riferimento si piazza in una vista fissa: clicca il pallino X, Y o Z della bussola.";
      MessageBox.Show(this, "L'immagine di riferimento si piazza solo in una vista fissa.\n\nClicca sul pallino X, Y o Z della bussola in alto a destra (lato, alto, fronte) e poi riapri questa finestra. L'immagine resterà visibile solo in quella vista.", "Immagine di riferimento", MessageBoxButtons.OK, MessageBoxIcon.Information);
      return;
    }
    // The reference plane comes from the current fixed view's name, so the image is tied to that
    // view.
    int plane = Viewport3D.ViewPlane(view.ViewName);
    // The callback marks the scene dirty and refreshes the title whenever the dialog changes the
    // reference.
    using (RefForm f = new RefForm(scene, view, plane, delegate { dirty = true; UpdateTitle(); }))
      f.ShowDialog(this);
  }

  protected override bool ProcessCmdKey(ref Message msg, Keys k) {
    // Tab = Modifica
    if (k == Keys.Tab && !EditingValue()) { ToggleEdit(); return true; }
    return base.ProcessCmdKey(ref msg, k);
  }

  void AddTop(string s, string tip, Action a) {
    IconButton b = new IconButton(s, tip, tips);
    b.Click += delegate { a(); };
    top.Controls.Add(b);
  }
  void Sep(FlowLayoutPanel p) { p.Controls.Add(new Panel { Width = 1, Height = 25, BackColor = Theme.Line, Margin = new Padding(6, 4, 6, 0) }); }

  void RegisterMode(ToolMode m, IconButton b) {
    List<IconButton> lst;
    // Several buttons may share one mode, such as a top-bar button and a left-bar button, so each
    // mode maps to a list.
    if (!modeButtons.TryGetValue(m, out lst)) { lst = new List<IconButton>(); modeButtons[m] = lst; }
    lst.Add(b);
  }
  void AddMode(ToolMode m, string s, string tip) {
    IconButton b = new IconButton(s, tip, tips);
    b.Click += delegate { SetMode(m); };
    RegisterMode(m, b);
    top.Controls.Add(b);
  }
  void AddLeft(ToolMode m, string s, string tip) {
    IconButton b = new IconButton(s, tip, tips) { Width = 38, Height = 30, Margin = new Padding(2, 1, 2, 1) };
    b.Click += delegate { SetMode(m); };
    RegisterMode(m, b);
    left.Controls.Add(b);
  }
  void AddPrimitive(string s, PrimitiveKind k, string tip) {
    IconButton b = new IconButton(s, tip, tips) { Width = 38, Height = 30, Margin = new Padding(2, 1, 2, 1) };
    primBtns.Add(b);
    b.Click += delegate { Add(k); };
    left.Controls.Add(b);
  }
  void SetMode(ToolMode m) {
    view.Mode = m;
    // Highlights every button registered for the new mode and clears all the others.
    foreach (var kv in modeButtons) foreach (IconButton b in kv.Value) b.Active = kv.Key == m;
    string tip = m == ToolMode.Select ? "Clicca per selezionare" :
      m == ToolMode.Move ? "Clicca per selezionare, trascina per spostare sul piano orizzontale (Ctrl: sul piano dello schermo)" :
      m == ToolMode.Rotate ? "Trascina per ruotare" : "Trascina per scala uniforme";
    hint.Text = tip + "  ·  Destro: orbita  ·  Shift+destro/Centrale: pan  ·  Rotella: zoom";
    UpdateModeLabel();
    view.Invalidate();
  }
  Label LabelAt(string t, int y) { return new Label { Text = t, Left = 12, Top = y, Width = 70, Height = 24, ForeColor = Theme.Dim, TextAlign = ContentAlignment.MiddleLeft }; }

  /// <summary>
  /// Calls Touch only once per focus session. Later changes are skipped until Leave clears
  /// propEditActive, and code-driven updates are ignored while syncing is set.
  /// </summary>
  void BeginPropEdit(object sender, EventArgs e) { if (syncing || propEditActive) return; Touch(); propEditActive = true; }
  void EndPropEdit(object sender, EventArgs e) { propEditActive = false; }
  NumericUpDown NumAt(int x, int y) {
    // Shared by the position, rotation and scale fields: range ±9999, two decimals, step 0.1.
    NumericUpDown n = new NumericUpDown { Left = x, Top = y, Width = 54, Height = 24, Minimum = -9999, Maximum = 9999, DecimalPlaces = 2,
      Increment = 0.1m, BackColor = Theme.Bg3, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle };
    n.Enter += BeginPropEdit; n.Leave += EndPropEdit;
    n.ValueChanged += PropChanged; return n;
  }
  void BuildProps() {
    props.Controls.Clear();
    props.Controls.Add(new SectionLabel("Proprietà oggetto"));
    nameBox = new TextBox { Left = 82, Top = 39, Width = 175, BackColor = Theme.Bg3, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle };
    nameBox.Enter += BeginPropEdit; nameBox.Leave += EndPropEdit;
    nameBox.TextChanged += PropChanged;
    props.Controls.Add(LabelAt("Nome", 36)); props.Controls.Add(nameBox);
    string[] secs = { "Posizione", "Rotazione", "Scala" };
    for (int s = 0; s < 3; s++) {
      int yy = 74 + s * 82;
      Label sec = new Label { Text = secs[s].ToUpperInvariant(), Left = 12, Top = yy, Width = 238, Height = 22, ForeColor = Theme.Sel, Font = Theme.BoldFont };
      props.Controls.Add(sec);
      for (int a = 0; a < 3; a++) {
        int idx = s * 3 + a;
        // nums index is section*3 + axis: 0-2 position, 3-5 rotation, 6-8 scale. PropChanged reads
        // the values in this layout.
        nums[idx] = NumAt(84 + a * 59, yy + 25); props.Controls.Add(nums[idx]);
        Label lab = new Label { Text = a == 0 ? "X" : a == 1 ? "Y" : "Z", Left = 86 + a * 59, Top = yy + 52, Width = 48,
          ForeColor = a == 0 ? Color.IndianRed : a == 1 ? Color.LightGreen : Color.CornflowerBlue };
        props.Controls.Add(lab);
      }
    }
    string[] sn = { "Segmenti", "Anelli", "Suddiv.." };
    for (int a = 0; a < 3; a++) {
      // Segments run 3..64 (default 20), rings 1..48 (default 10) and subdivisions 1..16 (default
      // 1). These spinners raise ShapeChanged, not PropChanged.
      NumericUpDown n = new NumericUpDown { Left = 84 + a * 59, Top = 344, Width = 54, Height = 24, Minimum = a == 0 ? 3 : 1, Maximum = a == 0 ? 64 : (a == 1 ? 48 : 16), DecimalPlaces = 0, Increment = 1, Value = a == 0 ? 20 : (a == 1 ? 10 : 1), BackColor = Theme.Bg3, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle };
      n.Enter += BeginPropEdit; n.Leave += EndPropEdit;
      n.ValueChanged += ShapeChanged; props.Controls.Add(n);
      if (a == 0) segBox = n; else if (a == 1) ringBox = n; else subBox = n;
      // Replace turns the stored "Suddiv.." into a single-dot abbreviation for the small label.
      shapeLbl[a] = new Label { Text = sn[a].Replace("..", "."), Left = 86 + a * 59, Top = 374, Width = 56, ForeColor = Theme.Dim, Font = new Font("Segoe UI", 7.5f) };
      props.Controls.Add(shapeLbl[a]);
    }
    props.Controls.Add(new Label { Text = "FORMA", Left = 12, Top = 320, Width = 238, Height = 22, ForeColor = Theme.Sel, Font = Theme.BoldFont });
    int cy = 404;
    props.Controls.Add(LabelAt("Colore", cy));
    colorBtn = new Button { Left = 84, Top = cy, Width = 80, Height = 24, FlatStyle = FlatStyle.Flat, BackColor = Theme.Accent, Text = "", Cursor = Cursors.Hand };
    colorBtn.Click += ChooseColor;
    props.Controls.Add(colorBtn);
    Button del = new Button { Text = "Elimina oggetto", Left = 12, Top = 514, Width = 245, Height = 34, FlatStyle = FlatStyle.Flat, BackColor = Theme.Bg3, ForeColor = Theme.Text };
    del.FlatAppearance.BorderSize = 0; del.Click += delegate { Delete(); };
    props.Controls.Add(del);
    BuildTexRow();

    // The content height is fixed at 566 pixels, and LayoutPropsScroll uses it as the scroll
    // range.
    props.Height = 566;
    // Wheel events on any child control scroll the whole panel, not just the focused field.
    foreach (Control c in props.Controls) c.MouseWheel += ScrollProps;
    LayoutPropsScroll();
    RefreshProps();
  }
  void LayoutPropsScroll() {
    if (propHost == null || props == null || propScroll == null) return;
    // The range compares the content height with the visible host height, which decides whether
    // scrolling is needed.
    propScroll.SetRange(props.Height, propHost.ClientSize.Height);
    // Scrolling moves the content up by the scroll value instead of scrolling the host.
    props.Left = 0; props.Top = -propScroll.Value;
    // The content width leaves room for the scrollbar only while it is visible, and is at least 1.
    props.Width = Math.Max(1, propHost.ClientSize.Width - (propScroll.Visible ? propScroll.Width : 0));
  }
  void ScrollProps(object sender, MouseEventArgs e) {
    // One standard wheel notch (Delta 120) scrolls by -40, upward for a forward turn.
    if (propScroll != null && propScroll.Visible) propScroll.ScrollBy(-e.Delta / 3);
  }
  void PropChanged(object sender, EventArgs e) {
    // Ignored during code-driven control updates, with no selection, or for rigged objects.
    if (syncing || view.Selected == null || Rig.IsRigged(view.Selected)) return;
    SceneObject o = view.Selected;
    string oldName = o.Name;
    o.Name = nameBox.Text;
    // Every change rewrites the name and all nine transform values from the controls, not just the
    // field that fired.
    o.X = (double)nums[0].Value; o.Y = (double)nums[1].Value; o.Z = (double)nums[2].Value;
    // Rotation spinners show degrees and the object stores radians: 90 becomes π/2, about 1.5708.
    o.RX = (double)nums[3].Value * Math.PI / 180.0; o.RY = (double)nums[4].Value * Math.PI / 180.0; o.RZ = (double)nums[5].Value * Math.PI / 180.0;
    o.SX = (double)nums[6].Value; o.SY = (double)nums[7].Value; o.SZ = (double)nums[8].Value;
    // The tree is rebuilt only when the name actually changed, avoiding a rebuild on every spinner
    // step.
    if (oldName != o.Name) RefreshTree();
    view.Invalidate(); view.Update(); // refresh IMMEDIATE durante lo spinner
  }
  void ChooseColor(object s, EventArgs e) {
    if (view.Selected == null) return;
    ColorDialog cd = new ColorDialog { Color = Color.FromArgb(view.Selected.ColorArgb), FullOpen = true };
    // Touch runs and the colour is stored as an ARGB integer only when the dialog returns OK. The
    // button background then mirrors the chosen colour.
    using (cd) if (cd.ShowDialog(this) == DialogResult.OK) { Touch(); view.Selected.ColorArgb = cd.Color.ToArgb(); colorBtn.BackColor = cd.Color; view.Invalidate(); }
  }
}
