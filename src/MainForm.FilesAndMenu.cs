/*
 * Brings model and project files into the editor and builds the main menu. Dropped, startup and
 * imported model paths go through ImportFiles, which loads each supported file with Importers and
 * passes the result to AddImported to merge its textures, bones and objects into the scene.
 * Project files take OpenProject instead, which replaces the whole scene and clears undo history.
 * Touch records an undo snapshot and marks the document dirty before the scene changes. ApplyCsg
 * replaces a multi-selection with one joined or boolean result, and BuildMenu wires the menu items
 * to these and other form actions.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Linq;
using System.IO;
using System.Collections.Generic;

public partial class MainForm : Form {
  void ImportFiles(string[] paths) {
    foreach (string p in paths) {
      // An unsupported path only sets the hint and is skipped, so a later message can overwrite
      // it.
      if (!Importers.IsModel(p)) { hint.Text = "Formato non supportato: " + Path.GetFileName(p); continue; }
      List<SceneObject> objs = null; string note = "";
      Cursor = Cursors.WaitCursor; hint.Text = "Importo " + Path.GetFileName(p) + "…";
      // DoEvents lets the wait cursor and hint repaint before the blocking load.
      Application.DoEvents();
      List<TexImg> texs = null;
      // On an exception objs stays null, so the file is skipped below. When remoteBusy is set, the
      // error goes only to the hint and no dialog opens.
      try { objs = Importers.Load(p, out note, out texs); }
      catch (Exception ex) { hint.Text = "Impossibile importare " + Path.GetFileName(p) + ": " + ex.Message; if (!remoteBusy) MessageBox.Show(this, ex.Message, "Impossibile importare " + Path.GetFileName(p), MessageBoxButtons.OK, MessageBoxIcon.Error); }
      finally { Cursor = Cursors.Default; }
      if (objs == null) continue;
      // Counts faces across all loaded objects. For a 70000-face model with remoteBusy set, the
      // warning is added to the note and the import goes ahead; otherwise the user is asked, and
      // any answer but Yes skips the file.
      int n = 0; foreach (var o in objs) n += Meshes.For(o).F.Length;
      if (n > 60000 && remoteBusy) note += " · Il modello ha " + n + " facce: la vista potrebbe diventare lenta.";
      else if (n > 60000 && MessageBox.Show(this, "Il modello ha " + n + " facce: la vista potrebbe diventare lenta. Importarlo comunque?",
        "Nice 3D Maker", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) continue;
      AddImported(objs, texs, p, note);
    }
  }
  void AddImported(List<SceneObject> objs, List<TexImg> texs, string p, string note) {
    // Touch pushes the scene onto history before anything is added, so one undo removes the whole
    // import.
    LeaveEdit();
    Touch();
    // A texture is added only when no texture with its Id exists yet; on a duplicate Id the
    // existing texture is kept.
    if (texs != null) foreach (var t in texs) if (scene.TexById(t.Id) == null) scene.Textures.Add(t);
    // Importers.LastBones holds the bones from the last Load. It is reset to null after use so a
    // later import cannot add them again.
    if (Importers.LastBones != null && Importers.LastBones.Count > 0) {
      int off = scene.Bones.Count;
      // Imported parent and joint indices count from zero within the imported list, so they are
      // shifted by the bones already in the scene. With 5 existing bones, Parent 2 becomes 7,
      // while a root's Parent -1 is left as it is.
      foreach (var b in Importers.LastBones) { if (b.Parent >= 0) b.Parent += off; scene.Bones.Add(b); }
      foreach (var o in objs) if (o.SkJ != null) for (int k = 0; k < o.SkJ.Length; k++) o.SkJ[k] += off;
      Importers.LastBones = null;
    }
    foreach (var o in objs) scene.Objects.Add(o);
    // The first imported object becomes the selection.
    view.Selected = objs[0]; RefreshTree(); RefreshProps(); UpdateStats(); view.Invalidate();
    hint.Text = "Importato " + Path.GetFileName(p) + ": " + note;
    string ext = Path.GetExtension(p).ToLowerInvariant();
    // Animations are read only for glTF files, and only when the scene has bones but no animations
    // yet. Any failure is swallowed, so the model import still stands.
    if ((ext == ".glb" || ext == ".gltf") && scene.Bones.Count > 0 && scene.Anims.Count == 0) {
      try { string rep; var ms = Importers.ReadGltfAnimations(p, scene, out rep);
        if (ms.Count > 0) { foreach (var m in ms) scene.Anims.Add(m); hint.Text += " · " + ms.Count + (ms.Count == 1 ? " animazione importata" : " animazioni importate") + " (pulsante pellicola)"; } }
      catch {}
    }
  }
  /// <summary>
  /// Arguments starting with "--" and paths that do not exist are skipped. The first .n3d or model
  /// file is opened and the method returns; if opening throws, the error is shown and the next
  /// argument is tried.
  /// </summary>
  public void OpenStartupFile(string[] args) {
    foreach (string a in args) {
      if (a.StartsWith("--") || !File.Exists(a)) continue;
      string ext = Path.GetExtension(a).ToLowerInvariant();
      try { if (ext == ".n3d") { OpenProject(a); return; } if (Importers.IsModel(a)) { ImportFiles(new string[] { a }); return; } }
      catch (Exception ex) { MessageBox.Show(this, ex.Message, "Impossibile aprire " + Path.GetFileName(a), MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }
  }
  /// <summary>
  /// Clearing history after SetScene keeps undo from stepping back into the previous scene. Setting
  /// dirty to false marks the freshly loaded project as unchanged.
  /// </summary>
  void OpenProject(string file) { LeaveEdit(); SetScene(SceneIO.Load(file)); path = file; dirty = false; history.Clear(); UpdateTitle(); hint.Text = "Aperto " + Path.GetFileName(file); }
  /// <summary>
  /// A .n3d anywhere in the drop wins. After ConfirmDiscard it is opened and the method returns,
  /// dropping any models collected before it and ignoring the rest of the files.
  /// </summary>
  void DropFiles(string[] files) {
    List<string> models = new List<string>();
    foreach (string f in files) {
      if (string.Equals(Path.GetExtension(f), ".n3d", StringComparison.OrdinalIgnoreCase)) {
        if (!ConfirmDiscard()) return;
        try { OpenProject(f); } catch (Exception ex) { hint.Text = "Impossibile aprire " + Path.GetFileName(f) + ": " + ex.Message; if (!remoteBusy) MessageBox.Show(this, ex.Message, "Impossibile aprire " + Path.GetFileName(f), MessageBoxButtons.OK, MessageBoxIcon.Error); }
        return;
      }
      models.Add(f);
    }
    if (models.Count > 0) ImportFiles(models.ToArray());
  }
  /// <summary>
  /// mode 0 joins the objects. Modes 1 to 3 pass mode-1 to Csg.Boolean for union, subtraction and
  /// intersection, matching the menu items.
  /// </summary>
  void ApplyCsg(int mode) {
    if (view.EditMode) { hint.Text = "Esci dalla modifica forma (matita) per unire gli oggetti"; return; }
    // Filtering scene.Objects keeps the selected objects in scene order, not in the order they
    // were picked.
    var multi = scene.Objects.Where(o => view.Multi.Contains(o)).ToList();
    if (multi.Count < 2) { hint.Text = "Scegli almeno due oggetti: Maiusc+clic, oppure un rettangolo trascinato sul vuoto"; return; }
    // The active object is the current selection when it is part of the multi-selection, otherwise
    // the last one in scene order; subtraction cuts the others out of it.
    var active = view.Selected != null && multi.Contains(view.Selected) ? view.Selected : multi[multi.Count - 1];
    var others = multi.Where(o => o != active).ToList();
    Cursor = Cursors.WaitCursor; hint.Text = "Calcolo in corso…"; Application.DoEvents();
    string err; SceneObject res;
    // Join receives the whole list including the active object, while Boolean receives only the
    // others. err carries the failure message and, on success, a note shown in the hint.
    try { res = mode == 0 ? Csg.Join(active, multi, out err) : Csg.Boolean(active, others, mode - 1, out err); }
    finally { Cursor = Cursors.Default; }
    if (res == null) {
      hint.Text = err;
      if (!remoteBusy) MessageBox.Show(this, err, "Nice 3D Maker", MessageBoxButtons.OK, MessageBoxIcon.Information);
      return;
    }
    // Touch runs only after a successful result, so a failed operation leaves no undo entry.
    Touch();
    // The result takes the place of the first combined object. With A,B,C,D where B and D are
    // combined, idx is 1, the list becomes A,C, and the result is inserted to give A,res,C.
    // Math.Min keeps the index within the shortened list.
    int idx = scene.Objects.IndexOf(multi[0]);
    foreach (var o in multi) {
      scene.Objects.Remove(o);
    }
    scene.Objects.Insert(Math.Min(idx, scene.Objects.Count), res);
    view.Selected = res; RefreshTree(); RefreshProps(); UpdateStats(); view.Invalidate();
    hint.Text = err;
  }
  void Touch() { history.Push(scene); dirty = true; UpdateTitle(); }
  void UpdateTitle() { Text = "Nice 3D Maker — " + (string.IsNullOrEmpty(path) ? "Senza titolo" : Path.GetFileName(path)) + (dirty ? " *" : ""); }
  bool ConfirmDiscard() {
    if (!dirty) return true;
    var r = MessageBox.Show(this, "Ci sono modifiche non salvate. Salvare prima di continuare?", "Nice 3D Maker",
      MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
    if (r == DialogResult.Cancel) return false;
    // Save may be cancelled or may fail and leave dirty set, so the method continues only if the
    // document is actually clean. Answering No discards the changes.
    if (r == DialogResult.Yes) { Save(false); return !dirty; }
    return true;
  }

  void BuildMenu() {
    MenuStrip ms = new MenuStrip() { Dock = DockStyle.Top, BackColor = Theme.Bg2, ForeColor = Theme.Text,
      Renderer = new DarkMenuRenderer() };
    var file = new ToolStripMenuItem("File");
    file.DropDownItems.Add("Nuovo", null, (o, e) => NewScene());
    file.DropDownItems.Add("Apri…", null, (o, e) => Open());
    file.DropDownItems.Add("Salva", null, (o, e) => Save(false));
    file.DropDownItems.Add("Salva con nome…", null, (o, e) => Save(true));
    file.DropDownItems.Add("Importa modello 3D…   Ctrl+I", null, (o, e) => ImportModel());
    file.DropDownItems.Add("Esporta GLB (modello e animazioni)…", null, (o, e) => ExportGlbDialog());
    file.DropDownItems.Add("Esporta OBJ (forme e texture)…", null, (o, e) => ExportObjDialog());
    file.DropDownItems.Add("Esporta FBX (scheletro, pesi e animazioni)…", null, (o, e) => ExportFbxDialog());
    file.DropDownItems.Add(new ToolStripSeparator());
    file.DropDownItems.Add("Esci", null, (o, e) => Close());
    var edit = new ToolStripMenuItem("Modifica");
    edit.DropDownItems.Add("Annulla   Ctrl+Z", null, (o, e) => Undo());
    edit.DropDownItems.Add("Ripeti   Ctrl+Y", null, (o, e) => Redo());
    edit.DropDownItems.Add(new ToolStripSeparator());
    edit.DropDownItems.Add("Duplica   Ctrl+D", null, (o, e) => Duplicate());
    edit.DropDownItems.Add("Elimina   Canc", null, (o, e) => Delete());
    var add = new ToolStripMenuItem("Oggetto");
    add.DropDownItems.Add("Materiale…", null, (o, e) => ShowMaterial());
    add.DropDownItems.Add("Prepara per la stampa 3D…", null, (o, e) => ShowPrint());
    add.DropDownItems.Add("Nascondi gli oggetti scelti   H", null, (o, e) => view.HideSelected());
    add.DropDownItems.Add("Isola gli oggetti scelti   Maiusc+H", null, (o, e) => view.IsolateSelected());
    add.DropDownItems.Add("Mostra tutto   Alt+H", null, (o, e) => view.ShowAll());
    add.DropDownItems.Add(new ToolStripSeparator());
    // Copying k into kk gives each lambda its own value. One item is added per PrimitiveKind,
    // labelled with the enum name.
    foreach (PrimitiveKind k in Enum.GetValues(typeof(PrimitiveKind))) { var kk = k;
      add.DropDownItems.Add("Aggiungi " + k, null, (o, e) => Add(kk)); }
    var vw = new ToolStripMenuItem("Vista");
    vw.DropDownItems.Add("Luci e sfondo…", null, (o, e) => ShowLights());
    vw.DropDownItems.Add("Inquadra selezione   F", null, (o, e) => view.FrameSelection());
    vw.DropDownItems.Add(new ToolStripSeparator());
    vw.DropDownItems.Add("Vista libera   0 (tastierino)", null, (o, e) => view.SetView("Libera"));
    vw.DropDownItems.Add("Dall'alto   7", null, (o, e) => view.SetView("Alto"));
    vw.DropDownItems.Add("Di fronte   1", null, (o, e) => view.SetView("Fronte"));
    vw.DropDownItems.Add("Di lato   3", null, (o, e) => view.SetView("Lato"));
    vw.DropDownItems.Add(new ToolStripSeparator());
    vw.DropDownItems.Add("Vista realistica   V", null, (o, e) => ToggleRealistic());
    vw.DropDownItems.Add("Immagine di riferimento…", null, (o, e) => ShowRef());
    // The item starts checked and toggles itself. Each change sets view.UseGl and redraws.
    var glItem = new ToolStripMenuItem("Usa la scheda grafica (veloce)") { Checked = true, CheckOnClick = true };
    glItem.CheckedChanged += (o, e) => { view.UseGl = glItem.Checked; view.Invalidate(); };
    vw.DropDownItems.Add(glItem);
    var help = new ToolStripMenuItem("Aiuto");
    help.DropDownItems.Add("Comandi", null, (o, e) => MessageBox.Show(
      "Sinistro: seleziona/trasforma\nDestro: orbita\nCentrale o Shift+destro: pan\nRotella: zoom\nF: inquadra selezione\nX / Y / Z (o tastierino 3 / 7 / 1): vista di lato / dall'alto / di fronte; premi di nuovo per il lato opposto. Tastierino 0: vista libera\nTab: modifica forma (1/2/3 = vertici/spigoli/facce)", "Nice 3D Maker", MessageBoxButtons.OK, MessageBoxIcon.Information));
    help.DropDownItems.Add("Informazioni", null, (o, e) => MessageBox.Show("Nice 3D Maker — prototipo beta\nModellazione 3D semplice per tutti.", "Nice 3D Maker"));
    //Booleane: sotto Oggetto, con le icone combinate
    add.DropDownItems.Add(new ToolStripSeparator());
    // The join and boolean items are appended to the Oggetto menu after the primitives, between
    // separators.
    add.DropDownItems.Add("Unisci gli oggetti scelti   Ctrl+J", PbIcons.Bitmap("pb_join", 18), (o, e) => ApplyCsg(0));
    add.DropDownItems.Add("Unione booleana (fonde le parti che si sovrappongono)", PbIcons.Bitmap("pb_union", 18), (o, e) => ApplyCsg(1));
    add.DropDownItems.Add("Sottrazione booleana (dall'oggetto attivo toglie gli altri)", PbIcons.Bitmap("pb_minus", 18), (o, e) => ApplyCsg(2));
    add.DropDownItems.Add("Intersezione booleana (tiene solo la parte in comune)", PbIcons.Bitmap("pb_intersect", 18), (o, e) => ApplyCsg(3));
    add.DropDownItems.Add(new ToolStripSeparator());
    add.DropDownItems.Add("Modifica forma   Tab", null, (o, e) => ToggleEdit());
    add.DropDownItems.Add("Ripristina forma originale", null, (o, e) => ResetShape());
    helpMenuRef = help;
    ms.Items.AddRange(new ToolStripItem[] { file, edit, add, vw, help });
    // Setting MainMenuStrip makes the form treat this strip as its main menu.
    Controls.Add(ms); MainMenuStrip = ms;
  }
}
