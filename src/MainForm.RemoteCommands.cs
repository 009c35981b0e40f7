/*
 * Turns one line of a remote command into actions on the main window and a reply that starts with
 * "ok" or "ERRORE". RunCommand splits the line and offers it in turn to the print,
 * animation-import and animation handlers and then to BaseRemote, and it passes the line to
 * RigRemote only when the word is one of RigWords. The first answer that is not null wins.
 * BaseRemote mostly drives the same controls and methods as the panels (numeric boxes, combo
 * boxes, Touch, RefreshProps), so a command has the effects of the matching click, and it falls
 * back to the EditOps table for the edit bar buttons. Screenshot turns the window or the 3D view
 * into PNG bytes, and DrawComboItem paints combo items in the theme colours.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;

/// <summary>Remote control: the commands of /cmd and the picture of /screenshot.</summary>
public partial class MainForm : Form {
    // RigRemote risponde a ogni comando fuori dal modo rig, quindi riceve solo i suoi
    const string RigWords = "addbone delbone renamebone mirrorbone humanoid autoweights weightsfrom attachrigid smoothweights normweights weightmode weightpaint weightof ik bone rigrest";
    /// <summary>
    /// Used only in the reply to an unknown word, to list the print and animation commands that the
    /// other families handle.
    /// </summary>
    const string OtherWords = "printset printscale printshow printopts printwin printfit printdrop printarrange printfix printcheck printexport animimport fbxexport objexport animexport anim aframe akey delkey dupkey animplay animstop animlen animfps animnew animmenu posepreset posesave poseapply animlist animselect animstate";
    /// <summary>
    /// Listed in that same reply, after the EditOps keys. The switch in BaseRemote, not this
    /// string, decides what actually runs.
    /// </summary>
    const string BaseWords = "new open save import glbexport drop add shape resetshape select tool move rotate scale color name duplicate delete undo redo hide isolate showall view frame realistic gpu edit elem brush selverts seledges selfaces marquee knife mouse lookat project smooth join union subtract intersect material lights rig morph mocapimage";
    // le operazioni della barra di modifica che segnano il documento come modificato
    const string DirtyOps = " bevel inset bridge merge weld fill dissolve paste duppart separate paintfill uvunwrap uvbox uvcylinder uvsphere uvview seam unseam clearseams ";
    /// <summary>
    /// Shared reply of the commands that need shape edit mode: elem, brush, the selection lists,
    /// knife, morph and the edit bar operations.
    /// </summary>
    const string NoEdit = "ERRORE: entra prima in modifica forma (edit on)";

    /// <summary>
    /// Runs one remote command line on the UI thread. The families answer first (null when the
    /// command is not theirs), then the base commands; an unknown word gets the list of commands.
    /// remoteBusy stays set meanwhile, so no message box waits for a click.
    /// </summary>
    string RunCommand(string line) {
        // An empty or blank line gives no tokens and returns before remoteBusy is touched.
        string[] t = Tokens(line);
        if (t.Length == 0) return "ERRORE: comando vuoto";
        // The previous value is kept so that a nested call still finds the flag set when it
        // returns. The finally restores it even when a handler throws.
        bool was = remoteBusy;
        remoteBusy = true;
        try {
            // Only BaseRemote and the RigWords check get the lowercased word. The families receive
            // the raw tokens.
            string cmd = t[0].ToLowerInvariant();
            // ?? stops at the first non-null reply, so the order decides which family owns a
            // shared word. BaseRemote returns null for words outside its switch and outside
            // EditOps.
            string r = PrintRemote(t) ?? AnimIoRemote(t) ?? AnimRemote(t) ?? BaseRemote(cmd, t);
            // Padding both sides with spaces makes this a whole-word match. "bone" is found as "
            // bone ", but "one" is not found inside " addbone ".
            if (r == null && (" " + RigWords + " ").Contains(" " + cmd + " ")) r = RigRemote(t);
            // The help list is rebuilt on each unknown word, and EditOps() builds a new dictionary
            // for it.
            return r ?? "ERRORE: comando sconosciuto «" + t[0] + "». Comandi: " + BaseWords + " "
                + string.Join(" ", EditOps().Keys.ToArray()) + " " + OtherWords + " " + RigWords;
        } finally { remoteBusy = was; }
    }

    /// <summary>The buttons of the edit bar (Seleziona, Scolpisci, Forma, UV), by command word.</summary>
    Dictionary<string, Action> EditOps() {
        // A new dictionary on every call, bound to the current view. Amounts are fixed here: grow
        // scales by 1.10, shrink by 0.90, and relax runs 5 passes at 0.5.
        return new Dictionary<string, Action> {
            { "subdivide", view.EditSubdivide }, { "loopcut", view.EditCut }, { "extrude", view.EditExtrude },
            { "selloop", () => view.EditSelectLoop(false) }, { "selring", () => view.EditSelectLoop(true) },
            { "sellinked", view.EditSelectLinked }, { "selinvert", view.EditInvert }, { "selall", view.EditSelectAll },
            { "relax", () => view.EditRelax(5, 0.5) }, { "grow", () => view.EditScaleBy(1.10) }, { "shrink", () => view.EditScaleBy(0.90) },
            { "maskinvert", () => view.MaskInvert() }, { "maskclear", () => view.MaskClear() }, { "paintfill", () => view.PaintFill() },
            { "bevel", view.EditBevel }, { "inset", view.EditInset }, { "bridge", view.EditBridge }, { "merge", view.EditMerge },
            { "weld", view.EditWeld }, { "fill", view.EditFill }, { "dissolve", view.EditDissolve },
            { "copy", view.EditCopy }, { "paste", view.EditPaste }, { "duppart", view.EditDuplicatePart }, { "separate", view.EditSeparate },
            { "uvunwrap", view.UvUnwrap }, { "uvbox", view.UvBox }, { "uvcylinder", view.UvCylinder }, { "uvsphere", view.UvSphere },
            { "uvview", view.UvPlanarView }, { "seam", () => view.UvSeams(true) }, { "unseam", () => view.UvSeams(false) },
            { "clearseams", view.UvClearSeams }, { "uveditor", ShowUvEditor }
        };
    }

    /// <summary>
    /// TryParse is case-insensitive and also accepts digits. IsDefined then rejects numbers with no
    /// named member, so "add 99" fails and the command answers with its usage.
    /// </summary>
    static bool EnumArg<T>(string[] t, int i, out T v) where T : struct {
        v = default(T);
        // A missing token (i past the end) gives false, and v stays default.
        return i < t.Length && Enum.TryParse(t[i], true, out v) && Enum.IsDefined(typeof(T), v);
    }
    /// <summary>
    /// Builds the usage text from the enum, with names joined by "|" and lowercased, for example
    /// "a|b|c".
    /// </summary>
    static string EnumList<T>() { return string.Join("|", Enum.GetNames(typeof(T))).ToLowerInvariant(); }

    /// <summary>
    /// The object a command works on: the one named in t[1] (name or "#n"), which becomes the
    /// selection, or the selected one when no name is given. Null when not found.
    /// </summary>
    SceneObject Pick(string[] t, bool named) {
        // Without a name, the command works on the current selection, which may be null.
        if (!named) return view.Selected;
        SceneObject o = Find(t[1]);
        // Edit mode is left only when the named object differs from the selection. Naming the
        // object that is already selected keeps edit mode and the selection as they are.
        if (o != null && o != view.Selected) { LeaveEdit(); view.SetSelection(new[] { o }, o); }
        return o;
    }

    /// <summary>
    /// Returns the reply for its own words and for EditOps words, and null for any other word so
    /// RunCommand can try the rig words.
    /// </summary>
    string BaseRemote(string cmd, string[] t) {
        // Numbers in replies are formatted the same way whatever the user's locale.
        CultureInfo inv = CultureInfo.InvariantCulture;
        // Shared by the cases below. Each case sets them before use.
        SceneObject o; bool named;
        switch (cmd) {
        case "new":
            // da remoto le modifiche non salvate si scartano: nessuna domanda resta ad aspettare
            dirty = false; NewScene(); return "ok scena nuova";
        case "open":
            if (t.Length < 2) return "ERRORE: uso: open percorso.n3d";
            // The reply echoes whatever OpenProject wrote into hint.
            OpenProject(t[1]); return "ok " + hint.Text;
        case "save":
            // A path given here replaces the document path, so a later "save" with no argument
            // writes to the same file.
            if (t.Length > 1) path = t[1];
            if (string.IsNullOrEmpty(path)) return "ERRORE: uso: save percorso.n3d";
            return Save(false) ? "ok salvato " + path : "ERRORE: " + hint.Text;
        case "import": case "drop": {
            if (t.Length < 2) return "ERRORE: uso: " + cmd + " percorso [percorso…]";
            string[] fs = t.Skip(1).ToArray();
            // Every file is checked before anything is loaded, so one missing path stops the whole
            // command.
            string miss = fs.FirstOrDefault(f => !File.Exists(f));
            if (miss != null) return "ERRORE: file non trovato: " + miss;
            // The first .n3d in the list decides whether a drop replaces the scene.
            string prj = fs.FirstOrDefault(f => f.EndsWith(".n3d", StringComparison.OrdinalIgnoreCase));
            // Object count before the command, compared below to tell success from failure for
            // imports.
            int n0 = scene.Objects.Count;
            // Clearing dirty before a dropped project lets it replace the scene without a
            // question.
            if (cmd == "import") ImportFiles(fs);
            else { if (prj != null) dirty = false; DropFiles(fs); }
            // un progetto lasciato cadere si apre al posto della scena; i modelli si aggiungono
            return ((cmd == "drop" && prj != null) ? path == prj : scene.Objects.Count > n0) ? "ok " + hint.Text : "ERRORE: " + hint.Text;
        }
        case "glbexport":
            if (t.Length < 2) return "ERRORE: uso: glbexport percorso.glb";
            // The reply appends whatever GlbExport.Export returns to the file name.
            hint.Text = "Esportato " + Path.GetFileName(t[1]) + ": " + GlbExport.Export(t[1], scene, scene.Anims);
            return "ok " + hint.Text;
        case "add": {
            PrimitiveKind k;
            if (!EnumArg(t, 1, out k)) return "ERRORE: uso: add " + EnumList<PrimitiveKind>();
            // Add leaves the new object selected, so the reply names it.
            Add(k); return "ok " + view.Selected.Name;
        }
        case "shape": {
            // Needs a selected object and three numbers. Touch runs before the boxes change.
            if (view.Selected == null || t.Length < 4) return "ERRORE: uso: shape segmenti anelli suddivisioni (sull'oggetto scelto)";
            Touch();
            NumericUpDown[] bx = { segBox, ringBox, subBox };
            // Each number is clamped into its box's range. A box whose Maximum is 64 gets 64 from
            // "200". The reply reads the object's own values back.
            for (int i = 0; i < 3; i++) bx[i].Value = Math.Max(bx[i].Minimum, Math.Min(bx[i].Maximum, (decimal)Num(t[i + 1])));
            o = view.Selected; return "ok segmenti " + o.Seg + " anelli " + o.Rings + " suddivisioni " + o.Sub;
        }
        case "resetshape":
            // ResetShape runs in both branches. When nothing is selected or the shape is not
            // custom, its message in hint becomes the error.
            if (view.Selected == null || !view.Selected.Custom) { ResetShape(); return "ERRORE: " + hint.Text; }
            ResetShape(); return "ok forma originale";
        case "select": {
            var sel = new List<SceneObject>();
            // Every name must resolve, and the first missing one aborts before the selection
            // changes. "select" with no names clears the selection, and LastOrDefault gives null.
            foreach (string k in t.Skip(1)) { o = Find(k); if (o == null) return "ERRORE: oggetto non trovato: " + k; sel.Add(o); }
            LeaveEdit(); view.SetSelection(sel, sel.LastOrDefault());
            return "ok " + view.Multi.Count + " scelti";
        }
        case "tool": {
            ToolMode m;
            if (!EnumArg(t, 1, out m)) return "ERRORE: uso: tool " + EnumList<ToolMode>();
            SetMode(m); return "ok " + view.Mode;
        }
        case "move": case "rotate": case "scale": {
            // move|rotate [oggetto] x y z · scale [oggetto] x y z, oppure un solo valore uniforme
            int nv = cmd == "scale" && t.Length <= 3 ? 1 : 3;
            // Named when exactly one extra token comes before the numbers.
            named = t.Length == nv + 2;
            if (t.Length != nv + 1 && !named) return "ERRORE: uso: " + cmd + " [oggetto] x y z" + (cmd == "scale" ? " (o un solo valore)" : "") + (cmd == "rotate" ? " (gradi)" : "");
            o = Pick(t, named);
            if (o == null) return "ERRORE: " + (named ? "oggetto non trovato: " + t[1] : "nessun oggetto scelto");
            // come il pannello: una figura con scheletro si muove con le ossa
            if (Rig.IsRigged(o)) return "ERRORE: «" + o.Name + "» segue lo scheletro: muovi le ossa";
            // Index of the first number, after the optional object name.
            int a = named ? 2 : 1;
            double[] v = new double[3];
            // With nv 1 the same token fills all three axes. Rotation degrees become radians, so
            // 90 becomes about 1.5708.
            for (int i = 0; i < 3; i++) v[i] = Num(t[a + (nv == 1 ? 0 : i)]) * (cmd == "rotate" ? Math.PI / 180 : 1);
            Touch();
            if (cmd == "move") { o.X = v[0]; o.Y = v[1]; o.Z = v[2]; }
            else if (cmd == "rotate") { o.RX = v[0]; o.RY = v[1]; o.RZ = v[2]; }
            else { o.SX = v[0]; o.SY = v[1]; o.SZ = v[2]; }
            // The panel and the view are refreshed to show the new values.
            RefreshProps(); view.Invalidate();
            return "ok " + o.Name;
        }
        case "color": case "name": {
            // Three tokens means an object name before the value, and two means the selection.
            named = t.Length == 3;
            if (t.Length != 2 && !named) return "ERRORE: uso: " + cmd + " [oggetto] " + (cmd == "color" ? "#rrggbb" : "nome");
            o = Pick(t, named);
            if (o == null) return "ERRORE: " + (named ? "oggetto non trovato: " + t[1] : "nessun oggetto scelto");
            string val = t[t.Length - 1];
            // The colour is parsed before Touch, so a malformed value fails before anything
            // changes.
            Color c = cmd == "color" ? ColorTranslator.FromHtml(val) : Color.Empty;
            Touch();
            // The colour button follows the object, as after a choice in the panel.
            if (cmd == "color") { o.ColorArgb = c.ToArgb(); colorBtn.BackColor = c; }
            else { o.Name = val; RefreshTree(); RefreshProps(); }
            view.Invalidate();
            return "ok " + o.Name;
        }
        // The reply counts the selection after Duplicate, that is, the copies.
        case "duplicate": Duplicate(); return "ok " + view.Multi.Count + " copie";
        case "delete": Delete(); return "ok " + scene.Objects.Count + " oggetti";
        case "undo": Undo(); return "ok " + scene.Objects.Count + " oggetti";
        case "redo": Redo(); return "ok " + scene.Objects.Count + " oggetti";
        case "hide":
            // Without a name the selection is hidden. A name toggles only that object, and the
            // reply tells its new state.
            if (t.Length < 2) { view.HideSelected(); return "ok"; }
            o = Find(t[1]);
            if (o == null) return "ERRORE: oggetto non trovato: " + t[1];
            view.ToggleHidden(o); return "ok " + o.Name + (o.Hidden ? " nascosto" : " visibile");
        case "isolate": view.IsolateSelected(); return "ok";
        case "showall": view.ShowAll(); return "ok";
        case "view": {
            string w = t.Length < 2 ? "" : t[1].ToLowerInvariant();
            // x, y and z toggle an axis view. Any other word is capitalised ("alto" becomes
            // "Alto") and checked with ViewPlane, except "Libera".
            int ax = Array.IndexOf(new[] { "x", "y", "z" }, w);
            if (ax >= 0) view.ToggleAxisView(ax);
            else {
                string n = w.Length == 0 ? "" : char.ToUpperInvariant(w[0]) + w.Substring(1);
                if (n != "Libera" && Viewport3D.ViewPlane(n) < 0) return "ERRORE: uso: view libera|alto|fronte|lato|retro|sinistra|basso|x|y|z";
                view.SetView(n);
            }
            return "ok " + view.ViewName;
        }
        case "frame": view.FrameSelection(); return "ok";
        case "realistic":
            // No argument or "on" means on, and any other word means off. The toggle runs only
            // when the state differs, so repeating the command changes nothing.
            if ((t.Length < 2 || t[1] == "on") != view.Realistic) ToggleRealistic();
            return "ok vista " + (view.Realistic ? "realistica" : "con le righe");
        case "gpu":
            // Set directly, with the same rule: no argument or "on" turns it on.
            view.UseGl = t.Length < 2 || t[1] == "on"; view.Invalidate();
            return "ok scheda grafica " + (view.UseGl ? "usata" : "non usata");
        case "edit": {
            bool on = t.Length < 2 || t[1] == "on";
            // ToggleEdit can refuse, so the reply compares the state afterwards and reports hint
            // on failure.
            if (on != view.EditMode) ToggleEdit();
            return on == view.EditMode ? "ok modifica forma " + (on ? "attiva" : "chiusa") : "ERRORE: " + hint.Text;
        }
        case "elem": {
            EditElem el;
            if (!EnumArg(t, 1, out el)) return "ERRORE: uso: elem " + EnumList<EditElem>();
            if (!view.EditMode) return NoEdit;
            // The enum value is passed as its number.
            SetElem((int)el); return "ok " + view.Elem;
        }
        case "brush": {
            // brush tipo [raggio] [forza%]: la scelta passa dalla barra Scolpisci
            BrushKind b;
            if (!EnumArg(t, 1, out b)) return "ERRORE: uso: brush " + EnumList<BrushKind>() + " [raggio] [forza%]";
            if (!view.EditMode) return NoEdit;
            // Selecting by index requires the combo items to be in the order of BrushKind. Radius
            // and strength are optional and are clamped into their boxes.
            brushCombo.SelectedIndex = (int)b;
            if (t.Length > 2) radNum.Value = Math.Max(radNum.Minimum, Math.Min(radNum.Maximum, (decimal)Num(t[2])));
            if (t.Length > 3) strNum.Value = Math.Max(strNum.Minimum, Math.Min(strNum.Maximum, (decimal)Num(t[3])));
            return "ok " + view.Brush;
        }
        case "selverts": case "seledges": case "selfaces": {
            if (!view.EditMode) return NoEdit;
            if (t.Length < 2) return "ERRORE: uso: " + cmd + " 0,1,2" + (cmd == "seledges" ? " (coppie di vertici)" : "");
            // Tokens are joined with commas, so "0,1,2" and "0 1 2" reach IntList as the same
            // list.
            int[] ids = IntList(string.Join(",", t.Skip(1).ToArray()));
            if (cmd == "selverts") view.SelectVertices(ids);
            else if (cmd == "selfaces") view.SelectFaces(ids);
            else if (ids.Length % 2 != 0) return "ERRORE: gli spigoli vanno dati come coppie di vertici";
            else view.SelectEdges(Enumerable.Range(0, ids.Length / 2).Select(i => EMesh.EK(ids[2 * i], ids[2 * i + 1])));
            // The element buttons are set to match the element the view now reports.
            for (int k = 0; k < 3; k++) elemBtns[k].Active = k == (int)view.Elem;
            UpdateModeLabel();
            return "ok " + view.SelSummary();
        }
        case "marquee":
            if (t.Length < 5) return "ERRORE: uso: marquee x1 y1 x2 y2 [add]";
            // Leaves edit mode and selects objects in the screen rectangle. Coordinates are
            // truncated to int, and "add" as the sixth token is passed as true.
            LeaveEdit(); view.SimObjMarquee((int)Num(t[1]), (int)Num(t[2]), (int)Num(t[3]), (int)Num(t[4]), t.Length > 5 && t[5] == "add");
            return "ok " + view.Multi.Count + " scelti";
        case "knife":
            if (t.Length < 5) return "ERRORE: uso: knife x1 y1 x2 y2";
            if (!view.EditMode) return NoEdit;
            // Clearing the message makes the reply carry only this cut's text. Trim turns "ok "
            // into "ok" when there is none.
            view.EditMessage = "";
            view.SimKnife((int)Num(t[1]), (int)Num(t[2]), (int)Num(t[3]), (int)Num(t[4]));
            return ("ok " + view.EditMessage).Trim();
        case "mouse": {
            // Fewer than four tokens leaves k empty, which leads to the usage reply.
            string k = t.Length < 4 ? "" : t[1].ToLowerInvariant();
            if (k != "down" && k != "move" && k != "up" && k != "wheel") return "ERRORE: uso: mouse down|move|up x y [left|right|middle] · mouse wheel x y delta";
            bool wh = k == "wheel";
            // A wheel event sends no button and takes its delta from the fifth token. Other kinds
            // send the named button, or Btn(null) when none is given.
            view.SimMouse(k, (int)Num(t[2]), (int)Num(t[3]), wh ? MouseButtons.None : Btn(t.Length > 4 ? t[4] : null), wh && t.Length > 4 ? (int)Num(t[4]) : 0);
            return "ok";
        }
        case "lookat":
            if (t.Length < 5) return "ERRORE: uso: lookat x y z distanza";
            view.LookAt(new V3(Num(t[1]), Num(t[2]), Num(t[3])), Num(t[4]));
            return "ok";
        case "project": {
            V3 p;
            // Three numbers give a point. Otherwise the named or selected object's position is
            // projected.
            if (t.Length >= 4) p = new V3(Num(t[1]), Num(t[2]), Num(t[3]));
            else {
                o = t.Length > 1 ? Find(t[1]) : view.Selected;
                if (o == null) return "ERRORE: uso: project x y z | project [oggetto]";
                p = new V3(o.X, o.Y, o.Z);
            }
            PointF q;
            // Fails when ProjectPoint reports the point off the view. The screen coordinates are
            // rounded to whole pixels.
            if (!view.ProjectPoint(p, out q)) return "ERRORE: il punto non si vede nella vista";
            return "ok " + q.X.ToString("0", inv) + " " + q.Y.ToString("0", inv);
        }
        case "smooth":
            if (t.Length < 2) return "ERRORE: uso: smooth 0|1|2|3|apply";
            if (view.Selected == null) return "ERRORE: nessun oggetto scelto";
            // "apply" applies the smoothing and any other word is read as a level. The document is
            // marked modified either way.
            if (t[1] == "apply") view.ApplySmooth(); else view.SetSmooth((int)Num(t[1]));
            dirty = true; UpdateTitle(); UpdateSmoothBtn();
            return "ok " + view.EditMessage;
        case "join": case "union": case "subtract": case "intersect": {
            int n0 = scene.Objects.Count;
            // The index 0 to 3 picks the operation. Success is judged by the object count
            // dropping, so joining 2 objects into 1 answers "ok".
            ApplyCsg(Array.IndexOf(new[] { "join", "union", "subtract", "intersect" }, cmd));
            return (scene.Objects.Count < n0 ? "ok " : "ERRORE: ") + hint.Text;
        }
        case "material": {
            // come la finestra Materiale: sugli oggetti scelti, valori in % come i suoi cursori
            string p = t.Length < 3 ? "" : t[1].ToLowerInvariant();
            // Slots 0 and 1 take colours. Slots 2, 3 and 5 take 0–100 mapped to 0–1, and slot 4
            // takes 0–300 mapped to 0–3.
            int pi = Array.IndexOf(new[] { "color", "emissive", "metallic", "roughness", "emission", "opacity" }, p);
            if (pi < 0) return "ERRORE: uso: material color|emissive #rrggbb · material metallic|roughness|opacity 0-100 · material emission 0-300";
            var tg = view.Multi.Count > 0 ? view.Multi.ToList() : new List<SceneObject>();
            if (tg.Count == 0) return "ERRORE: nessun oggetto scelto";
            int c = pi < 2 ? ColorTranslator.FromHtml(t[2]).ToArgb() : 0;
            // "emission 250" gives 2.5. "opacity 150" is clamped to 1, and "metallic -5" to 0.
            double v = pi < 2 ? 0 : Math.Max(0, Math.Min(pi == 4 ? 3 : 1, Num(t[2]) / 100));
            Touch();
            foreach (SceneObject x in tg) {
                if (pi == 0) x.ColorArgb = c;
                else if (pi == 1) { x.EmissiveArgb = c == Color.Black.ToArgb() ? 0 : c; if (x.EmissiveStrength <= 0) x.EmissiveStrength = 1; }
                else if (pi == 2) x.Metallic = v;
                else if (pi == 3) x.Roughness = v;
                else if (pi == 4) x.EmissiveStrength = v;
                else { x.Opacity = v; if (v < 1) x.AlphaMode = 2; }
            }
            RefreshProps(); view.Invalidate();
            return "ok " + tg.Count + " oggetti";
        }
        case "lights": {
            // come la finestra Luci e sfondo
            const string use = "ERRORE: uso: lights ambient|bg #rrggbb · lights n on|off · lights n yaw|pitch gradi · lights n intensity 0-200 · lights n color #rrggbb · lights reset";
            // Light settings are created on first use, so the cases below always have an
            // environment.
            if (scene.Env == null) scene.Env = new EnvSettings();
            EnvSettings env = scene.Env;
            string p = t.Length < 2 ? "" : t[1].ToLowerInvariant();
            // reset replaces the whole settings object with a new EnvSettings.
            if (p == "reset") { Touch(); scene.Env = new EnvSettings(); view.Invalidate(); return "ok luci ripristinate"; }
            if (t.Length < 3) return use;
            if (p == "ambient" || p == "bg") {
                int c = ColorTranslator.FromHtml(t[2]).ToArgb();
                Touch(); if (p == "ambient") env.AmbientArgb = c; else env.BgArgb = c;
            } else {
                int li; string q = t[2].ToLowerInvariant();
                // Lights are numbered from 1, so "lights 2 off" turns off Lights[1]. Anything that
                // is not a number in range is refused.
                if (!int.TryParse(p, out li) || li < 1 || li > env.Lights.Count) return "ERRORE: luce da 1 a " + env.Lights.Count;
                // Values are clamped: yaw to −180…180, pitch to −90…90, and intensity from 0–200 %
                // to 0–2, so 150 gives 1.5.
                LightDef l = env.Lights[li - 1];
                if (q == "on" || q == "off") { Touch(); l.On = q == "on"; }
                else if (t.Length < 4) return use;
                else if (q == "color") { int c = ColorTranslator.FromHtml(t[3]).ToArgb(); Touch(); l.ColorArgb = c; }
                else if (q == "yaw") { Touch(); l.Yaw = Math.Max(-180, Math.Min(180, Num(t[3]))); }
                else if (q == "pitch") { Touch(); l.Pitch = Math.Max(-90, Math.Min(90, Num(t[3]))); }
                else if (q == "intensity") { Touch(); l.Intensity = Math.Max(0, Math.Min(200, Num(t[3]))) / 100; }
                else return use;
            }
            view.Invalidate();
            return "ok";
        }
        case "rig": {
            bool on = t.Length < 2 || t[1] == "on";
            // Turning the rig on goes through ToggleRig and turning it off through EndRigUI. The
            // reply checks the resulting state.
            if (on != view.RigMode) { if (on) ToggleRig(); else EndRigUI(); }
            return on == view.RigMode ? "ok rig " + (on ? "attivo" : "spento") : "ERRORE: " + hint.Text;
        }
        case "morph": {
            // come la scheda Espressioni: morph [new [nome] | save | cancel | delete nome | rename nome nuovo | reset | value nome %]
            string p = t.Length < 2 ? "" : t[1].ToLowerInvariant();
            // k indexes the sub-command. The table on the next line gives the token count each one
            // needs, so rename (k 5) needs "morph rename old new", four tokens.
            int k = Array.IndexOf(new[] { "", "new", "save", "cancel", "delete", "rename", "reset", "value" }, p);
            if (k < 0 || t.Length < 1 + new[] { 0, 1, 1, 1, 2, 3, 1, 3 }[k]) return "ERRORE: uso: morph [new [nome] | save | cancel | delete nome | rename nome nuovo | reset | value nome %]";
            if (!view.EditMode) return NoEdit;
            ShowEditTab(3);
            // delete, rename and value need an existing shape name on the selected object.
            if (k == 4 || k == 5 || k == 7) { if (!view.ObjectMorphs().Contains(t[2])) return "ERRORE: forma non trovata: " + t[2]; }
            view.EditMessage = "";
            // Without a name, the new shape is called "Forma" plus the shape count plus one, so
            // "Forma 3" when two exist.
            if (k == 1) view.ShapeBegin(t.Length > 2 ? t[2] : "Forma " + (view.ObjectMorphs().Count + 1));
            else if (k == 2) { view.ShapeCommit(); dirty = true; UpdateTitle(); }
            else if (k == 3) view.ShapeCancel();
            else if (k == 4) { view.MorphDelete(t[2]); dirty = true; UpdateTitle(); }
            else if (k == 5) { view.MorphRename(t[2], t[3]); dirty = true; UpdateTitle(); }
            else if (k == 6) { view.MorphZeroAll(); dirty = true; UpdateTitle(); }
            else if (k == 7) { morphCombo.SelectedItem = t[2]; morphNum.Value = Math.Max(morphNum.Minimum, Math.Min(morphNum.Maximum, (decimal)Num(t[3]))); }
            RefreshMorphUi();
            var ms = view.ObjectMorphs();
            // Each shape is listed with its value as a percentage, so 0.35 shows as "35%".
            return ("ok " + view.EditMessage).Trim() + " · forme: " + (ms.Count == 0 ? "nessuna" : string.Join(", ", ms.Select(n => n + " " + (view.MorphValue(n) * 100).ToString("0", inv) + "%").ToArray()));
        }
        case "mocapimage":
            // mocapimage percorso [specchio on|off] [corpo on|off] [volto on|off]
            if (t.Length < 2) return "ERRORE: uso: mocapimage immagine [specchio on|off] [corpo on|off] [volto on|off]";
            // Mirror is on only with "on". Body and face stay on unless "off" is given.
            return MocapImage(t[1], t.Length > 2 && t[2] == "on", t.Length < 4 || t[3] != "off", t.Length < 5 || t[4] != "off");
        }
        Action op;
        // A word found neither in the switch nor in EditOps returns null.
        if (!EditOps().TryGetValue(cmd, out op)) return null;
        if (!view.EditMode) return NoEdit;
        // quantità facoltativa, come il numero accanto al pulsante
        NumericUpDown pn = cmd == "bevel" || cmd == "inset" ? opNum : cmd == "weld" ? weldNum : cmd == "uvunwrap" ? uvAngNum : null;
        if (pn != null && t.Length > 1) pn.Value = Math.Max(pn.Minimum, Math.Min(pn.Maximum, (decimal)Num(t[1])));
        view.EditMessage = "";
        op();
        // Whole-word match on the space-padded list. Only these operations mark the document
        // modified, and selection or copy leave it unchanged.
        if (DirtyOps.Contains(" " + cmd + " ")) { dirty = true; UpdateTitle(); }
        return ("ok " + view.EditMessage).Trim();
    }

    /// <summary>
    /// PNG of the window, or of the 3D view alone. PrintWindow (pw) exists only on Windows; where
    /// it is missing or fails, the picture comes from DrawToBitmap, or on Mono (which draws no child
    /// controls there) from the screen.
    /// </summary>
    internal byte[] Screenshot(bool onlyView, bool pw) {
        Control c = onlyView ? (Control)view : this;
        // i disegni in attesa finiscono prima della foto
        Application.DoEvents();
        // Mono is recognised by the presence of its Mono.Runtime type.
        bool mono = Type.GetType("Mono.Runtime") != null;
        // At least 1×1, because a Bitmap with a zero side cannot be created.
        using (Bitmap bmp = new Bitmap(Math.Max(1, c.Width), Math.Max(1, c.Height))) {
            bool done = false;
            if (pw && !mono)
                using (Graphics g = Graphics.FromImage(bmp)) {
                    // The device context locks the Graphics until ReleaseHdc, which the finally
                    // always reaches.
                    IntPtr hdc = g.GetHdc();
                    try { done = PrintWindow(c.Handle, hdc, 2); } finally { g.ReleaseHdc(hdc); }
                }
            // Fallbacks when PrintWindow was not used or returned false: a screen copy on Mono,
            // DrawToBitmap elsewhere. For the whole window the copy starts at the form's Location.
            if (!done && mono)
                using (Graphics g = Graphics.FromImage(bmp))
                    g.CopyFromScreen(onlyView ? view.PointToScreen(Point.Empty) : Location, Point.Empty, bmp.Size);
            else if (!done) c.DrawToBitmap(bmp, new Rectangle(Point.Empty, bmp.Size));
            // The bitmap is encoded as PNG in memory, and the bytes are returned.
            using (MemoryStream ms = new MemoryStream()) { bmp.Save(ms, ImageFormat.Png); return ms.ToArray(); }
        }
    }

    /// <summary>Owner-drawn items of the bars' combo boxes, in the dark theme.</summary>
    void DrawComboItem(object sender, DrawItemEventArgs e) {
        ComboBox c = (ComboBox)sender;
        // Index is -1 when an empty box is drawn.
        if (e.Index < 0) return;
        // The text part of a closed box is not painted as selected, so only highlighted rows in
        // the list get the accent.
        bool sel = (e.State & DrawItemState.Selected) != 0 && (e.State & DrawItemState.ComboBoxEdit) == 0;
        using (var br = new SolidBrush(sel ? Theme.Accent : Theme.Bg3)) e.Graphics.FillRectangle(br, e.Bounds);
        // The text starts 4 px in and ends in an ellipsis when the row is too narrow.
        TextRenderer.DrawText(e.Graphics, c.Items[e.Index].ToString(), Theme.Font,
            new Rectangle(e.Bounds.X + 4, e.Bounds.Y, e.Bounds.Width - 4, e.Bounds.Height),
            sel ? Color.White : Theme.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
    }

    /// <summary>Imports one model file, as ImportFiles does for a list.</summary>
    void ImportFile(string p) { ImportFiles(new[] { p }); }
}
