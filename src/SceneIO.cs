/*
 * Reads and writes scenes as JSON with JavaScriptSerializer and makes in-memory snapshots. Save
 * writes only textures referenced by some object's texture or normal texture id, swapping the list
 * out just for serialization. Load rejects files without the expected format tag or object list,
 * fills missing sections with defaults and moves the legacy single reference image into the
 * per-plane reference list. Snapshot and Restore produce and read text without image data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using System.Runtime.CompilerServices;

public static class SceneIO {
    /// <summary>
    /// Length limit lifted so large scenes with embedded image data are not refused by the
    /// serializer's default limit.
    /// </summary>
    static JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    public static void Save(string path, SceneData scene) {
        // Salva solo le texture ancora usate dagli oggetti.
        var used = new HashSet<string>();
        foreach (SceneObject o in scene.Objects) {
            if (o.TexId != null) used.Add(o.TexId);
            if (o.NormalTexId != null) used.Add(o.NormalTexId);
        }
        var all = scene.Textures;
        var keep = new List<TexImg>();
        foreach (TexImg t in all) if (used.Contains(t.Id)) keep.Add(t);
        scene.Textures = keep;
        // The finally block puts the full texture list back even if writing fails, so unused
        // textures stay available in memory.
        try { File.WriteAllText(path, Json.Serialize(scene)); } finally { scene.Textures = all; }
    }
    public static SceneData Load(string path) {
        SceneData s = Json.Deserialize<SceneData>(File.ReadAllText(path));
        if (s == null || s.Format != "Nice3D" || s.Objects == null)
            throw new InvalidDataException("Il file non e un progetto Nice 3D Maker valido.");
        // The environment is reset to defaults when it has fewer than three lights.
        if (s.Env == null || s.Env.Lights == null || s.Env.Lights.Count < 3) s.Env = new EnvSettings();
        if (s.Print == null) s.Print = new PrintSettings();
        if (s.Anims == null) s.Anims = new List<Anim>();
        if (s.Poses == null) s.Poses = new List<PoseSnap>();
        if (s.Refs == null) s.Refs = new List<RefImg>();
        if (s.Textures == null) s.Textures = new List<TexImg>();
        // I vecchi progetti avevano una sola immagine: diventa il riferimento del suo piano.
        if (!string.IsNullOrEmpty(s.RefImage)) {
            // An image already set on that plane's reference is kept; the legacy field is cleared
            // either way so it is not migrated again.
            RefImg r = s.RefFor(s.RefPlane, true);
            if (string.IsNullOrEmpty(r.Image)) {
                r.Image = s.RefImage; r.Size = s.RefSize; r.X = s.RefX; r.Y = s.RefY;
                r.Opacity = s.RefOpacity; r.Show = s.RefShow;
            }
            s.RefImage = null;
        }
        return s;
    }

    // Istantanea JSON della scena senza le immagini (riferimenti e dati delle texture):
    // vengono tolte solo durante la serializzazione e poi rimesse al loro posto.
    public static string Snapshot(SceneData s) {
        var ri = new List<string>();
        // Images are put back by index afterwards, so the lists must not change length while
        // serializing.
        foreach (RefImg r in s.Refs) { ri.Add(r.Image); r.Image = null; }
        var ti = new List<string>();
        foreach (TexImg t in s.Textures) { ti.Add(t.Data); t.Data = null; }
        try { return Json.Serialize(s); }
        finally {
            for (int i = 0; i < s.Refs.Count; i++) s.Refs[i].Image = ri[i];
            for (int i = 0; i < s.Textures.Count; i++) s.Textures[i].Data = ti[i];
        }
    }
    /// <summary>
    /// Performs none of Load's validation or default filling; images stripped by Snapshot come back
    /// null.
    /// </summary>
    public static SceneData Restore(string s) { return Json.Deserialize<SceneData>(s); }
}
