/*
 * Builds a JSON snapshot of the editor: each scene object with its transform, color and mesh
 * counts, the reference images, and the view, tool and rig settings. It also has small helpers for
 * reading text input. These split a line into tokens, parse numbers, find an object by "#index" or
 * name, map button words and read comma-separated integer lists.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

/// <summary>Lo stato del programma, come descrizione in JSON:
/// gli oggetti della scena, quali sono selezionati, com'è la vista
/// e quale strumento è attivo.</summary>
public partial class MainForm {
    string StateJson() {
        List<object> objs = new List<object>();
        for (int i = 0; i < scene.Objects.Count; i++) {
            SceneObject o = scene.Objects[i];
            Mesh m = Meshes.For(o);
            objs.Add(new Dictionary<string, object> {
                { "i", i },
                { "nome", o.Name },
                { "tipo", o.Kind.ToString() },
                { "pos", new [] { o.X, o.Y, o.Z } },
                { "rot_gradi", new [] { o.RX * 180 / Math.PI, o.RY * 180 / Math.PI, o.RZ * 180 / Math.PI } },
                { "scala", new [] { o.SX, o.SY, o.SZ } },
                { "colore", "#" + (o.ColorArgb & 0xFFFFFF).ToString("X6") },
                { "facce", m.F.Length },
                { "vertici", m.V.Length },
                { "mesh_modificata", o.Custom },
                { "texture", o.TexId != null },
                { "ha_uv", o.MUV != null },
                { "selezionato", view.Multi.Contains(o) },
                { "attivo", object.ReferenceEquals(o, view.Selected) }
            });
        }
        List<object> refs = new List<object>();
        foreach (RefImg r in scene.Refs) refs.Add(new Dictionary<string, object> {
            { "vista", r.Plane == 0 ? "fronte" : r.Plane == 1 ? "lato" : "alto" },
            { "ha_immagine", !string.IsNullOrEmpty(r.Image) }, { "larghezza", r.Size },
            { "x", r.X }, { "y", r.Y }, { "opacita", r.Opacity }, { "mostra", r.Show } });
        Dictionary<string, object> st = new Dictionary<string, object> {
            { "titolo", Text },
            { "file", path },
            { "modificato", dirty },
            { "vista", view.ViewName },
            { "strumento", view.Mode.ToString() },
            { "modifica_forma", view.EditMode },
            { "elemento", view.Elem.ToString() },
            { "viewport", new [] { view.Width, view.Height } },
            { "scheda_grafica", GlRender.Enabled && GlRender.Available ? GlRender.Renderer : "non usata" },
            { "messaggio", hint.Text },
            { "messaggio_modifica", view.EditMessage },
            { "selezione_modifica", view.SelSummary() },
            { "pennello", view.Brush.ToString() },
            { "realistica", view.Realistic },
            { "rig", new Dictionary<string, object> { { "attivo", view.RigMode }, { "ossa", scene.Bones.Count }, { "osso", view.SelBone }, { "modo", view.RigRest ? "scheletro" : "posa" }, { "posa_attiva", Rig.HasPose(scene) } } },
            { "oggetti", objs },
            { "immagini_riferimento", refs }
        };
        JavaScriptSerializer js = new JavaScriptSerializer();
        // Raises the serializer's length limit so that a large scene does not make Serialize
        // throw.
        js.MaxJsonLength = int.MaxValue;
        return js.Serialize(st);
    }

    static string[] Tokens(string s) {
        List<string> tokens = new List<string>();
        var cur = new System.Text.StringBuilder();
        bool q = false;
        foreach (char c in s) {
            // A double quote toggles quoting and is itself dropped, so spaces inside quotes stay
            // in the token: `move "my cube" 2` gives move, my cube, 2. An empty pair "" adds
            // nothing, and an unclosed quote runs to the end.
            if (c == '"') q = !q;
            else if (!q && (c == ' ' || c == '\t')) { if (cur.Length > 0) { tokens.Add(cur.ToString()); cur.Length = 0; } }
            else cur.Append(c);
        }
        if (cur.Length > 0) tokens.Add(cur.ToString());
        return tokens.ToArray();
    }

    /// <summary>
    /// The comma is treated as a decimal point, so "1,5" parses as 1.5; text that is not a number
    /// throws.
    /// </summary>
    static double Num(string s) { return double.Parse(s.Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture); }

    SceneObject Find(string key) {
        int idx;
        // "#2" selects index 2, and an out-of-range index returns null without trying names.
        // "#abc" falls through to the name search.
        if (key.StartsWith("#") && int.TryParse(key.Substring(1), out idx)) return idx >= 0 && idx < scene.Objects.Count ? scene.Objects[idx] : null;
        foreach (SceneObject o in scene.Objects)
            if (string.Equals(o.Name, key, StringComparison.OrdinalIgnoreCase)) return o;
        return null;
    }

    static System.Windows.Forms.MouseButtons Btn(string s) {
        // Any other word, including null, maps to the left button.
        return s == "right" ? System.Windows.Forms.MouseButtons.Right
            : s == "middle" ? System.Windows.Forms.MouseButtons.Middle : System.Windows.Forms.MouseButtons.Left;
    }

    static int[] IntList(string s) {
        // Empty entries are dropped and spaces trimmed, so "1, ,2" still fails on the blank part
        // but "1,,2" gives [1,2].
        string[] parts = s.Split(new[] {','}, StringSplitOptions.RemoveEmptyEntries);
        return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(parts, x => int.Parse(x.Trim())));
    }
}
