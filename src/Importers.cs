/*
 * Loads 3D model files (OBJ, STL, binary FBX, glTF, GLB or VRM, and .blend through a Blender
 * export) into raw per-part meshes, then turns them into SceneObjects that share deduplicated
 * texture images. Load picks a reader by extension, and every reader returns RawMesh lists. The
 * FBX and glTF readers can also leave a bone list in PendingRig, and the glTF reader can leave VRM
 * expression sets in PendingExpr. Finish then welds vertices, cleans faces, applies one uniform
 * scale and offset to every part and turns PendingRig into LastBones. Load clears these static
 * fields first, so loads must not overlap. Two further entry points resample FBX or glTF animation
 * curves onto the skeleton of an existing scene.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;

public static class Importers
{
    /// <summary>
    /// Description and pattern pairs separated by '|'. The extension list is the same set that
    /// IsModel checks and Load dispatches on, so a new format has to be added in all three places.
    /// </summary>
    public const string Filter = "Modelli 3D (*.glb;*.gltf;*.vrm;*.fbx;*.obj;*.stl;*.blend)|*.glb;*.gltf;*.vrm;*.fbx;*.obj;*.stl;*.blend|Tutti i file (*.*)|*.*";
    /// <summary>
    /// Identity 4x4 matrix in the column-major layout used by Mul and Apply, where element
    /// [col*4+row] holds each value and indices 12, 13 and 14 hold the translation. It is handed
    /// out by reference as a default world matrix, which is why BuildRig clones a World array
    /// before writing into it.
    /// </summary>
    private static readonly double[] Ident = new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
    /// <summary>
    /// Grey used when a mesh reports colour 0, which the code treats as 'no colour', and when a
    /// texture's average colour cannot be computed.
    /// </summary>
    private static readonly int DefaultColor = Color.FromArgb(150, 160, 178).ToArgb();
    /// <summary>
    /// Bone list left by the FBX or glTF reader, with World matrices in the reader's output space.
    /// Finish only treats a mesh as rigged while this is non-null, and it converts the list into
    /// LastBones.
    /// </summary>
    public static List<RawBone> PendingRig = null;
    /// <summary>
    /// Output of Finish: one Bone per PendingRig entry, holding its rest translation, rotation and
    /// scale relative to its parent. A root bone's rest transform is relative to the normalised
    /// model space instead.
    /// </summary>
    public static List<Bone> LastBones = null;
    /// <summary>
    /// VRM expression name mapped to a list of (morph target name, weight) pairs. Finish passes it
    /// to Rig.AddCombinedMorphs for each object.
    /// </summary>
    public static Dictionary<string, List<KeyValuePair<string, double>>> PendingExpr = null;
    /// <summary>
    /// Invariant culture makes number parsing and the scale shown in the note use '.' as the
    /// decimal separator on every system locale.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    public static bool IsModel(string path)
    {
        // The extension is lowered first, so ".GLB" is accepted as well. A path without an
        // extension yields an empty string and returns false.
        string e = Path.GetExtension(path).ToLowerInvariant();
        return e == ".glb" || e == ".gltf" || e == ".vrm" || e == ".fbx" || e == ".obj" || e == ".stl" || e == ".blend";
    }

    // ===== dispatcher =====
    public static List<SceneObject> Load(string path, out string note, out List<TexImg> texs)
    {
        note = "";
        texs = null;
        // The shared statics are reset before reading, so a rig or an expression set left over
        // from a previous file can never attach to this one.
        PendingRig = null;
        LastBones = null;
        PendingExpr = null;
        string ext = Path.GetExtension(path).ToLowerInvariant();
        List<RawMesh> raws;
        // Only the glTF, FBX and blend readers receive the note. OBJ and STL never report extra
        // information.
        if (ext == ".obj") raws = ReadObj(path);
        else if (ext == ".stl") raws = ReadStl(path);
        else if (ext == ".glb" || ext == ".gltf" || ext == ".vrm") raws = ReadGltf(path, ref note);
        else if (ext == ".fbx") raws = ReadFbx(path, ref note);
        else if (ext == ".blend") raws = ReadBlend(path, ref note);
        else throw new InvalidDataException("Formato non supportato: " + ext);
        // The file name without its extension becomes the base name for parts that have no name of
        // their own.
        return Finish(raws, Path.GetFileNameWithoutExtension(path), ref note, out texs);
    }

    // ===== normalizza (centra/scala) e costruisce i SceneObject =====
    private static List<SceneObject> Finish(List<RawMesh> raws, string fallbackName, ref string note, out List<TexImg> texs)
    {
        // Works in four phases. It finds one bounding box over every raw vertex, then welds,
        // cleans and compacts each mesh into an EMesh and a SceneObject, then converts the pending
        // rig into LastBones and finally builds the summary note. Textures go into texs once per
        // distinct image string, keyed by its SHA1 id.
        texs = new List<TexImg>();
        // The key is the whole image data string, so two meshes that use byte-identical images
        // share one TexImg and one id. Normal maps and colour maps share this map.
        Dictionary<string, string> texMap = new Dictionary<string, string>(); // dati immagine -> id
        // Average colour per texture id. Only colour textures get an entry, which is how the code
        // further down tells apart an image first seen as a normal map.
        Dictionary<string, int> texColor = new Dictionary<string, int>();
        List<SceneObject> list = new List<SceneObject>();

        // The box covers the vertices of every part together, so all parts receive the same scale
        // and offset and keep their relative placement.
        bool init = false;
        V3 mn = new V3(), mx = new V3();
        foreach (RawMesh m in raws)
            foreach (V3 p in m.V)
            {
                // The first point seeds both corners. Without this the box would wrongly include
                // the origin.
                if (!init) { mn = mx = p; init = true; continue; }
                mn = new V3(Math.Min(mn.X, p.X), Math.Min(mn.Y, p.Y), Math.Min(mn.Z, p.Z));
                mx = new V3(Math.Max(mx.X, p.X), Math.Max(mx.Y, p.Y), Math.Max(mx.Z, p.Z));
            }
        // Reached only when no reader produced a single vertex. Meshes that have vertices but no
        // faces pass here and are caught after the loop.
        if (!init) throw new InvalidDataException("Il file non contiene nessuna forma 3D leggibile.");
        // Gli strumenti esportano in metri, e una modella è alta un paio di metri:
        // serve una scala sola per tutto, per conservare le proporzioni tra le parti.
        double size = Math.Max(mx.X - mn.X, Math.Max(mx.Y - mn.Y, mx.Z - mn.Z));
        // A zero extent, where every vertex sits at one point, would otherwise divide by zero when
        // the factor is computed.
        if (size < 1e-12) size = 1;
        // Example: a largest extent of 2 keeps a factor of 1. An extent of 0.2 gives 4 / 0.2 = 20,
        // and an extent of 180 gives 4 / 180, about 0.022. Any model outside 1 to 10 ends up 4
        // units on its longest side.
        double factor = (size >= 1 && size <= 10) ? 1 : 4 / size; // troppo piccolo (mm) o troppo grande (cm)
        // Centre of the box. The placement code further down centres X and Z on this point and
        // sets the box floor (mn.Y) at Y = 0.
        V3 c = (mn + mx) * 0.5;

        // Welding grid step equal to one millionth of the largest extent, for example 2e-6 for a
        // model 2 units across. Coordinates that round to the same grid multiple count as one
        // position.
        double tClose = size * 1e-6;
        int totalFaces = 0, n = 0;
        int nTextured = 0;
        foreach (RawMesh m in raws)
        {
            // All three conditions are needed. Skin arrays on a mesh are ignored when the reader
            // left no rig, and such a mesh is then placed like a static one.
            bool rigged = m.SkJ != null && m.SkW != null && PendingRig != null;
            List<int[]> knJ = rigged ? new List<int[]>() : null;
            List<double[]> knW = rigged ? new List<double[]>() : null;
            // Rigged vertices are shifted by this point and scaled directly, with the box floor
            // rather than its centre in Y. This is the same transform that Wsk applies to the
            // skeleton further down, so mesh and bones stay aligned.
            V3 modelC = rigged ? new V3(c.X, mn.Y, c.Z) : new V3();
            long[] sig = null;
            if (rigged)
            {
                // A per-vertex signature built from the four joints and their weights, with
                // weights rounded to 1/500. Two vertices at the same spot but with different
                // skinning get different weld keys. For example, joints (3,0,0,0) with weights
                // (1,0,0,0) give 17*31 + 3*1009 + 500 = 4054 after the first step.
                sig = new long[m.V.Count];
                for (int i = 0; i < sig.Length; i++)
                {
                    long s = 17;
                    for (int k = 0; k < 4; k++) s = s * 31 + m.SkJ[i * 4 + k] * 1009 + (long)Math.Round(m.SkW[i * 4 + k] * 500);
                    sig[i] = s;
                }
                // Morph deltas, rounded to 1e-5, are folded into the signature as well. Vertices
                // that share a position but move differently in any shape target are kept apart,
                // which keeps each morph's deltas correct after welding.
                if (m.Morphs != null)
                    for (int mi = 0; mi < m.Morphs.Count; mi++)
                    {
                        RawMorph rmm = m.Morphs[mi];
                        for (int k2 = 0; k2 < rmm.Idx.Length; k2++)
                        {
                            int v2 = rmm.Idx[k2];
                            // Morph indices outside the vertex range are ignored and leave the
                            // signature unchanged.
                            if (v2 < 0 || v2 >= sig.Length) continue;
                            sig[v2] = sig[v2] * 1000003 + mi * 7919 + (long)Math.Round(rmm.D[k2 * 3] * 100000) * 31 + (long)Math.Round(rmm.D[k2 * 3 + 1] * 100000) * 131 + (long)Math.Round(rmm.D[k2 * 3 + 2] * 100000) * 977;
                        }
                    }
            }
            // Maps each raw vertex index to its welded index. Faces and morph targets are
            // translated through it.
            int[] idx = new int[m.V.Count];
            Dictionary<string, int> seen = new Dictionary<string, int>();
            List<V3> uniq = new List<V3>();
            for (int i = 0; i < m.V.Count; i++)
            {
                V3 v = m.V[i];
                // Example: with tClose 0.001, the point (0.0104, 2, -1) gives the key
                // "10,2000,-1000", followed by ",signature" for rigged meshes.
                string key = Math.Round(v.X / tClose) + "," + Math.Round(v.Y / tClose) + "," + Math.Round(v.Z / tClose) + (sig != null ? ("," + sig[i]) : "");
                int u;
                if (!seen.TryGetValue(key, out u))
                {
                    u = uniq.Count;
                    // Only rigged vertices are moved and scaled here. Static vertices keep raw
                    // coordinates and get scale and offset through the SceneObject fields at the
                    // end of the loop.
                    uniq.Add(rigged ? (v - modelC) * factor : v);
                    seen[key] = u;
                    // The first occurrence's joints and weights are kept for the welded vertex.
                    // Any vertex merged into it had the same signature, so its skinning matches up
                    // to the rounding.
                    if (rigged) { knJ.Add(new int[] { m.SkJ[i * 4], m.SkJ[i * 4 + 1], m.SkJ[i * 4 + 2], m.SkJ[i * 4 + 3] }); knW.Add(new double[] { m.SkW[i * 4], m.SkW[i * 4 + 1], m.SkW[i * 4 + 2], m.SkW[i * 4 + 3] }); }
                }
                idx[i] = u;
            }
            // UV per faccia-poligono: lo stesso vertice può avere UV diversi secondo
            // la faccia (seam).
            bool hasUv = m.Tex != null && m.UVF != null && m.UVF.Count == m.F.Count;
            // Le facce vengono ripulite da vertici consecutivi ripetuti; quelle con più di
            // quattro vertici diventano triangoli (a ventaglio dal primo vertice) e quelle
            // rimaste con meno di tre punti vengono scartate.
            List<int[]> faces = new List<int[]>();
            // fuv stays parallel to faces, so entry k holds two UV numbers for each corner of
            // faces[k].
            List<double[]> fuv = new List<double[]>();
            for (int fi = 0; fi < m.F.Count; fi++)
            {
                int[] oldF = m.F[fi];
                double[] oldU = hasUv ? m.UVF[fi] : null;
                List<int> f2 = new List<int>();
                List<double> u2 = new List<double>();
                for (int i = 0; i < oldF.Length; i++)
                {
                    // Welding can make neighbouring corners equal. For example, the raw quad
                    // (5,6,6,7) after remapping becomes the triangle (5,6,7).
                    int nv = idx[oldF[i]];
                    if (f2.Count > 0 && f2[f2.Count - 1] == nv) continue;
                    f2.Add(nv);
                    // The UV pair travels with its corner, so a dropped corner also drops its UVs
                    // and the first corner of a run keeps its own.
                    if (hasUv) { u2.Add(oldU[i * 2]); u2.Add(oldU[i * 2 + 1]); }
                }
                // Closes a loop that came back to its start. For example, (2,3,4,2) becomes
                // (2,3,4), and the last UV pair is removed with it.
                if (f2.Count > 1 && f2[0] == f2[f2.Count - 1]) { f2.RemoveAt(f2.Count - 1); if (hasUv) u2.RemoveRange(u2.Count - 2, 2); }
                if (f2.Count < 3) continue;
                // Triangles and quads are stored as they are, and only larger polygons go on to
                // the fan split.
                if (f2.Count <= 4) { faces.Add(f2.ToArray()); if (hasUv) fuv.Add(u2.ToArray()); continue; }
                // Fan from corner 0. For example, the pentagon (a,b,c,d,e) becomes (a,b,c),
                // (a,c,d) and (a,d,e), with the matching UV pairs copied for each corner.
                for (int i = 1; i + 1 < f2.Count; i++)
                {
                    faces.Add(new int[] { f2[0], f2[i], f2[i + 1] });
                    if (hasUv) fuv.Add(new double[] { u2[0], u2[1], u2[i * 2], u2[i * 2 + 1], u2[(i + 1) * 2], u2[(i + 1) * 2 + 1] });
                }
            }
            // A part whose faces all collapsed is dropped completely. It adds no object and does
            // not use up a number from the name counter.
            if (faces.Count == 0) continue;

            // Togli i vertici che nessuna faccia usa e rinumera facce e indici.
            {
                // First marks each vertex that some face references. The next pass then turns each
                // mark into a 1-based new index, with 0 meaning unused.
                int[] used = new int[uniq.Count];
                foreach (int[] f2 in faces)
                    foreach (int x in f2) used[x] = 1;
                int live = 0;
                // Example: marks [1,0,1] become [1,0,2] and live becomes 2. A new index is the old
                // mark minus one.
                for (int i = 0; i < used.Length; i++) if (used[i] == 1) used[i] = ++live; else used[i] = 0;
                // The rebuild runs only when at least one vertex is unused. Otherwise uniq, the
                // skin lists and idx are already consistent.
                if (live < uniq.Count)
                {
                    List<V3> nv2 = new List<V3>();
                    List<int[]> nj2 = rigged ? new List<int[]>() : null;
                    List<double[]> nw2 = rigged ? new List<double[]>() : null;
                    for (int i = 0; i < used.Length; i++) if (used[i] > 0) { nv2.Add(uniq[i]); if (rigged) { nj2.Add(knJ[i]); nw2.Add(knW[i]); } }
                    foreach (int[] f2 in faces)
                        for (int k = 0; k < f2.Length; k++) f2[k] = used[f2[k]] - 1;
                    // idx is remapped too, so a raw vertex whose welded vertex was removed now
                    // maps to -1. The morph conversion further down skips those.
                    for (int i = 0; i < idx.Length; i++) idx[i] = used[idx[i]] - 1;
                    uniq = nv2;
                    if (rigged) { knJ = nj2; knW = nw2; }
                }
            }

            EMesh em = new EMesh();
            em.V = uniq;
            em.F = faces;
            em.FUV = hasUv ? fuv : null;
            if (rigged) { em.SkJ = knJ; em.SkW = knW; }
            SceneObject so = new SceneObject();
            em.To(so);
            // The counter advances only for unnamed parts, so a file named "robot" gives "robot
            // 1", "robot 2" and so on.
            so.Name = string.IsNullOrEmpty(m.Name) ? (fallbackName + " " + (++n)) : m.Name;
            // A reader colour of 0 means none was set. A textured part has this colour replaced by
            // the texture's average a few steps further down.
            so.ColorArgb = m.Color != 0 ? m.Color : DefaultColor;
            so.AlphaMode = m.AlphaMode; so.AlphaCut = m.AlphaCut;
            so.Opacity = m.Opacity; so.Metallic = m.Metallic; so.Roughness = m.Roughness;
            so.EmissiveArgb = m.Emissive; so.EmissiveStrength = m.EmissiveStrength;
            if (m.NormalTex != null)
            {
                string nm;
                // The normal map gets an id and a TexImg the first time its image string is seen,
                // but no average colour.
                if (!texMap.TryGetValue(m.NormalTex, out nm)) { nm = Hash(m.NormalTex); texMap[m.NormalTex] = nm; texs.Add(new TexImg { Id = nm, Data = m.NormalTex }); }
                so.NormalTexId = nm;
            }
            // Shape targets are kept only for rigged parts, since only rigged vertices were moved
            // into the normalised space that the deltas refer to.
            if (rigged && m.Morphs != null && m.Morphs.Count > 0)
            {
                List<string> onames = new List<string>();
                List<string> odata = new List<string>();
                foreach (RawMorph rm in m.Morphs)
                {
                    List<int> ii = new List<int>();
                    List<float> dd = new List<float>();
                    HashSet<int> done = new HashSet<int>();
                    for (int i = 0; i < rm.Idx.Length; i++)
                    {
                        // Translated to the welded index. A removed vertex gives -1, and a second
                        // raw vertex that welded onto an already handled one is skipped, so the
                        // first delta wins.
                        int v = idx[rm.Idx[i]];
                        if (v < 0 || !done.Add(v)) continue;
                        ii.Add(v);
                        // Deltas are offsets, so they are scaled by the same factor as the
                        // positions but not shifted.
                        dd.Add((float)(rm.D[i * 3] * factor));
                        dd.Add((float)(rm.D[i * 3 + 1] * factor));
                        dd.Add((float)(rm.D[i * 3 + 2] * factor));
                    }
                    // A target whose vertices were all removed is dropped instead of stored empty.
                    if (ii.Count > 0) { onames.Add(rm.Name); odata.Add(Rig.EncodeMorph(ii.ToArray(), dd.ToArray())); }
                }
                if (onames.Count > 0) { so.MorphNames = onames.ToArray(); so.MorphData = odata.ToArray(); }
            }
            // A texture is attached only when the mesh has per-face UVs that cover every face. A
            // texture without UVs would have no mapping, so it is left out.
            if (hasUv)
            {
                string tid;
                if (!texMap.TryGetValue(m.Tex, out tid))
                {
                    tid = Hash(m.Tex);
                    texMap[m.Tex] = tid;
                    texs.Add(new TexImg { Id = tid, Data = m.Tex });
                    texColor[tid] = AverageColor(m.Tex);
                    // Counts distinct colour images, not the parts that use them.
                    ++nTextured;
                }
                // An image met first as a normal map has no colour yet.
                if (!texColor.ContainsKey(tid)) { texColor[tid] = AverageColor(m.Tex); ++nTextured; }
                so.TexId = tid;
                so.ColorArgb = texColor[tid];
            }
            // fattore uguale su tutti gli assi; per l'importato ad ossa resta unitario,
            // perché le posizioni del riposo vivono dentro lo skeleton
            if (rigged) { so.SX = so.SY = so.SZ = 1; }
            else { so.SX = so.SY = so.SZ = factor; so.X = -c.X * factor; so.Y = -mn.Y * factor; so.Z = -c.Z * factor; }
            // Example of static placement: a box with X from 1 to 3, Y from 2 to 4 and Z from 0 to
            // 2 gives factor 1 and centre (2,3,1), so the object moves by (-2,-2,-1). It ends up
            // centred in X and Z and standing on Y = 0.
            list.Add(so);
            // Counts faces after the fan split, so the note reports the number actually stored.
            totalFaces += faces.Count;
        }
        // Reached when every part lost all its faces.
        if (list.Count == 0) throw new InvalidDataException("Il file non contiene facce leggibili.");
        if (PendingRig != null)
        {
            // Wsk is the same floor-and-centre shift with uniform scale that rigged vertices
            // received, written as a matrix. Root bones are carried into the normalised space
            // through it.
            double[] Wsk = Rig.Compose(new double[] { -c.X * factor, -mn.Y * factor, -c.Z * factor }, Rig.QId, new double[] { factor, factor, factor });
            List<Bone> bones = new List<Bone>();
            foreach (RawBone rb2 in PendingRig)
            {
                // A root bone's rest transform is Wsk times its world matrix. A child's is its
                // parent's inverse world times its own world, which gives the local offset from
                // the parent.
                double[] rel = rb2.Parent < 0 ? Rig.Mul(Wsk, rb2.World) : Rig.Mul(Rig.InvAffine(PendingRig[rb2.Parent].World), rb2.World);
                double[] rt2, rr2, rs2;
                // The local matrix is split into translation, rotation and scale, which are stored
                // as the rest pose.
                Rig.Decompose(rel, out rt2, out rr2, out rs2);
                bones.Add(new Bone { Name = rb2.Name, Parent = rb2.Parent, RestT = rt2, RestR = rr2, RestS = rs2 });
            }
            LastBones = bones;
        }
        int nExpr = 0;
        // Each object reports how many expressions Rig.AddCombinedMorphs added, and the note shows
        // the largest count found on any one object.
        if (PendingExpr != null) foreach (SceneObject s in list) nExpr = Math.Max(nExpr, Rig.AddCombinedMorphs(s, PendingExpr));
        // Example result: "2 oggetti, 340 facce, 1 texture, scala ridotta/ingrandita x20. "
        // followed by any note from the reader. The scale part appears only when the factor
        // differs from 1.
        note = list.Count + (list.Count == 1 ? " oggetto, " : " oggetti, ") + totalFaces + " facce"
            + (nTextured > 0 ? ", " + nTextured + " texture" : "")
            + (nExpr > 0 ? ", " + nExpr + " espressioni VRM" : "")
            + (Math.Abs(factor - 1) > 1e-9 ? ", scala ridotta/ingrandita x" + factor.ToString("0.###", Inv) : "")
            + (note.Length > 0 ? ". " + note : "");
        return list;
    }

    // ===== hash SHA1 di una stringa, costante =====
    internal static string Hash(string s)
    {
        // Returns 40 lowercase hex characters. The same string always gives the same id, which
        // lets identical images share one TexImg. The inputs are data URL strings, so ASCII
        // encoding covers them.
        using (SHA1 sha = SHA1.Create())
        {
            byte[] h = sha.ComputeHash(Encoding.ASCII.GetBytes(s));
            StringBuilder sb = new StringBuilder();
            foreach (byte b in h) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }

    // colore medio della texture
    private static int AverageColor(string b64)
    {
        // Any failure to decode or draw falls back to the default grey instead of aborting the
        // import.
        try
        {
            using (Bitmap img = Viewport3D.DecodeRef(b64))
            using (Bitmap one = new Bitmap(1, 1))
            {
                // Scaling the whole image into a single pixel with bilinear filtering gives an
                // approximate average colour.
                using (Graphics g = Graphics.FromImage(one)) { g.InterpolationMode = InterpolationMode.HighQualityBilinear; g.DrawImage(img, new Rectangle(0, 0, 1, 1)); }
                Color c = one.GetPixel(0, 0);
                // Alpha is forced to 255 so that the part colour stays opaque even when the image
                // has transparency.
                return Color.FromArgb(255, c.R, c.G, c.B).ToArgb();
            }
        }
        catch { return DefaultColor; }
    }

    // immagine → data URL png (null se illeggibile)
    private static string ImageB64(byte[] data)
    {
        // Any image GDI+ can open is re-encoded through Viewport3D.EncodeRef. Any failure returns
        // null, so callers treat it as 'no texture'.
        try
        {
            // The memory stream is disposed after the image, which matters because an Image loaded
            // from a stream needs that stream for its whole lifetime.
            using (MemoryStream ms = new MemoryStream(data))
            using (Image img = Image.FromStream(ms))
                return Viewport3D.EncodeRef(img);
        }
        catch { return null; }
    }

    // ===== file OBJ =====
    private static string ImageFileB64(string file)
    {
        // Returns null for a missing file or any read or decode error. The using block releases
        // the file lock that Image.FromFile holds.
        try { if (!File.Exists(file)) return null; using (Image img = Image.FromFile(file)) return Viewport3D.EncodeRef(img); }
        catch { return null; }
    }

    /// <summary>
    /// Accepts boxed numbers as well as numeric text and always parses with '.' as the decimal
    /// separator. Malformed text throws and aborts the load.
    /// </summary>
    private static double D(object o) { return Convert.ToDouble(o, Inv); }
    private static int ColorOf(double r, double g, double b) { return Color.FromArgb(Clamp8(r), Clamp8(g), Clamp8(b)).ToArgb(); }
    /// <summary>
    /// Maps 0..1 to 0..255 with clamping. For example, 0.5 gives 128, 1.2 gives 255 and -0.1 gives
    /// 0.
    /// </summary>
    private static int Clamp8(double v) { return (int)Math.Max(0, Math.Min(255, Math.Round(v * 255))); }
    /// <summary>
    /// Clamps to 0..1, then applies a 1/2.2 power. For example, 0.5 becomes about 0.73, so a linear
    /// 0.5 shows as 186 after Clamp8.
    /// </summary>
    private static double Srgb(double c) { return Math.Pow(Math.Max(0, Math.Min(1, c)), 1 / 2.2); }

    private static List<RawMesh> ReadObj(string path)
    {
        // Builds OBJ parts from one pass over the lines. v and vt records go into global pools
        // that every face indexes into. A new RawMesh starts at the first face after an o, g or
        // usemtl line, and vmap gives each part its own compact vertex list.
        List<V3> verts = new List<V3>();
        List<double[]> uvs = new List<double[]>();
        List<RawMesh> list = new List<RawMesh>();
        Dictionary<string, int> matColors = new Dictionary<string, int>();
        Dictionary<string, string> matTex = new Dictionary<string, string>(); // usemtl -> data URL della texture
        RawMesh cur = null;
        Dictionary<int, int> vmap = null;
        int curColor = 0;
        string curTex = null;
        string curName = "Oggetto";
        // The o and g lines clear the material as well as the part, so a usemtl written before
        // them does not carry over.
        Action<string> startNew = delegate(string name) { curName = name; cur = null; curColor = 0; curTex = null; };

        foreach (string rawLine in File.ReadLines(path))
        {
            string line = rawLine.Trim();
            // Skips blank lines, one-character lines and lines starting with '#'.
            if (line.Length < 2 || line[0] == '#') continue;
            string[] t = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            // Only the first three numbers are read, so an optional fourth component is ignored.
            if (t[0] == "v" && t.Length >= 4) verts.Add(new V3(D(t[1]), D(t[2]), D(t[3])));
            else if (t[0] == "vt" && t.Length >= 3) uvs.Add(new double[] { D(t[1]), 1 - D(t[2]) });
            else if ((t[0] == "o" || t[0] == "g") && t.Length > 1) startNew(string.Join(" ", t, 1, t.Length - 1));
            else if (t[0] == "mtllib" && t.Length > 1)
                LoadMtl(Path.Combine(Path.GetDirectoryName(path), string.Join(" ", t, 1, t.Length - 1)), matColors, matTex);
            else if (t[0] == "usemtl" && t.Length > 1)
            {
                int mc; string un = string.Join(" ", t, 1, t.Length - 1);
                // An unknown material name gives colour 0, which Finish later replaces with the
                // default grey.
                curColor = matColors.TryGetValue(un, out mc) ? mc : 0;
                string mt;
                curTex = matTex.TryGetValue(un, out mt) ? mt : null;
                // Setting cur to null makes every material switch start a new part at the next
                // face, even inside the same object and even when the same material is used again.
                cur = null;
            }
            else if (t[0] == "f" && t.Length >= 4)
            {
                // Parts are created only when a face arrives, so groups and objects without faces
                // produce nothing.
                if (cur == null)
                {
                    cur = new RawMesh { Name = curName, Color = curColor, Tex = curTex };
                    // UVs are collected only for parts whose material has a texture. Finish needs
                    // UVF to exist for a texture to be applied.
                    if (curTex != null) cur.UVF = new List<double[]>();
                    list.Add(cur);
                    // A new part gets a new vmap. A global vertex used by two parts is copied into
                    // each of them.
                    vmap = new Dictionary<int, int>();
                }
                int[] poly = new int[t.Length - 1];
                double[] puv = new double[(t.Length - 1) * 2];
                for (int i = 1; i < t.Length; i++)
                {
                    string[] p = t[i].Split('/');
                    // Example: the token "7/3/2" gives p[0] = "7", so vertex index 6. Text that is
                    // not a number throws and aborts the load.
                    int vi = int.Parse(p[0], Inv);
                    // Negative indices count back from the vertices read so far. With 10 vertices,
                    // -1 gives 9. An index outside the list throws.
                    vi = vi < 0 ? verts.Count + vi : vi - 1;
                    int g;
                    if (!vmap.TryGetValue(vi, out g)) { g = cur.V.Count; cur.V.Add(verts[vi]); vmap[vi] = g; }
                    poly[i - 1] = g;
                    // A corner without a UV index, or with one out of range, keeps (0,0).
                    if (p.Length > 1 && p[1].Length > 0)
                    {
                        int u = int.Parse(p[1], Inv);
                        u = u < 0 ? uvs.Count + u : u - 1;
                        if (u >= 0 && u < uvs.Count) { puv[(i - 1) * 2] = uvs[u][0]; puv[(i - 1) * 2 + 1] = uvs[u][1]; }
                    }
                }
                cur.F.Add(poly);
                if (cur.UVF != null) cur.UVF.Add(puv);
            }
        }
        return list;
    }

    private static void LoadMtl(string file, Dictionary<string, int> mats, Dictionary<string, string> texs)
    {
        try
        {
            // A missing file returns silently, and any error later on is swallowed, so the
            // dictionaries keep whatever was read before the error.
            if (!File.Exists(file)) return;
            string mn = null;
            Dictionary<string, string> same = new Dictionary<string, string>();
            foreach (string raw in File.ReadLines(file))
            {
                string[] p = raw.Trim().Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (p.Length < 2) continue;
                if (p[0] == "newmtl") mn = string.Join(" ", p, 1, p.Length - 1);
                else if (p[0] == "Kd" && mn != null && p.Length >= 4) mats[mn] = ColorOf(D(p[1]), D(p[2]), D(p[3]));
                else if (p[0] == "map_Kd" && mn != null)
                {
                    // The last token is taken as the path, so option flags written before it are
                    // skipped.
                    string rel = p[p.Length - 1].Replace('/', Path.DirectorySeparatorChar);
                    // A relative path is resolved against the folder of the material file, not the
                    // OBJ's.
                    string full = Path.IsPathRooted(rel) ? rel : Path.Combine(Path.GetDirectoryName(file), rel);
                    string b64;
                    // The cache key is the full path, so several materials that use the same image
                    // decode it only once.
                    if (!same.TryGetValue(full, out b64)) { b64 = ImageFileB64(full); same[full] = b64; }
                    // When the image cannot be read, the material just has no texture, and its Kd
                    // colour still applies.
                    if (b64 != null) texs[mn] = b64;
                }
            }
        }
        catch { }
    }

    // ===== file STL (binario o ascii) =====
    private static List<RawMesh> ReadStl(string path)
    {
        // Produces a single part named after the file.
        byte[] data = File.ReadAllBytes(path);
        RawMesh m = new RawMesh { Name = Path.GetFileNameWithoutExtension(path) };
        // Treated as binary only when the length equals exactly 84 + 50 times the triangle count
        // stored at offset 80. For example, a count of 12 needs exactly 684 bytes. Anything else
        // is parsed as ASCII text.
        bool binary = data.Length >= 84 && (uint)data.Length == 84ul + 50ul * BitConverter.ToUInt32(data, 80);
        if (binary)
        {
            uint n = BitConverter.ToUInt32(data, 80);
            for (int i = 0; i < n; i++)
            {
                // Each 50-byte record skips its 12-byte normal and then reads three vertices of
                // three floats each. The trailing 2 bytes are ignored.
                int o = 84 + i * 50 + 12;
                // Every triangle gets three new vertices with no sharing. Finish welds the
                // coincident ones later.
                int b = m.V.Count;
                for (int k = 0; k < 3; k++) m.V.Add(new V3(BitConverter.ToSingle(data, o + k * 12), BitConverter.ToSingle(data, o + k * 12 + 4), BitConverter.ToSingle(data, o + k * 12 + 8)));
                m.F.Add(new int[] { b, b + 1, b + 2 });
            }
        }
        else
        {
            string text = Encoding.ASCII.GetString(data);
            foreach (string rawLine in text.Split('\n'))
            {
                string line = rawLine.Trim();
                string[] t = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (t.Length >= 4 && t[0] == "vertex")
                {
                    m.V.Add(new V3(D(t[1]), D(t[2]), D(t[3])));
                    // In the ASCII format, every third vertex closes a triangle. The facet and
                    // loop keywords are not needed because the count alone groups the vertices.
                    if (m.V.Count % 3 == 0) m.F.Add(new int[] { m.V.Count - 3, m.V.Count - 2, m.V.Count - 1 });
                }
            }
        }
        return new List<RawMesh> { m };
    }

    // ===== animazioni FBX / glTF =====
    public static List<Anim> ReadFbxAnimations(string path, SceneData sc, out string note)
    {
        // Parses the binary FBX node tree and indexes Model and animation objects by id. It then
        // follows the connections: curve to curve node to model property, and curve node to layer
        // to stack. For each stack it samples local translation, rotation and scale per model at a
        // fixed frame rate, composes world poses parent-first and passes them to
        // AnimIO.RetargetDelta. Stacks that match no scene bone are dropped.
        note = "";
        List<Anim> outAnims = new List<Anim>();
        byte[] data = File.ReadAllBytes(path);
        // Needs the 27-byte header with the 20-character magic. A file without it, including every
        // text FBX, is rejected.
        if (data.Length < 27 || Encoding.ASCII.GetString(data, 0, 20) != "Kaydara FBX Binary  ")
            throw new InvalidDataException("Questo FBX è in formato testo, non supportato. Riesportalo come FBX binario.");
        // A version of 7500 or above means the node headers use 64-bit fields, which ReadFbxNode
        // needs to know.
        uint fver = BitConverter.ToUInt32(data, 23);
        bool wide = fver >= 7500;
        List<FNode> topNodes = new List<FNode>();
        using (BinaryReader rd = new BinaryReader(new MemoryStream(data)))
        {
            rd.BaseStream.Position = 27;
            // Top-level records are read until the last 40 bytes or until a null record ends the
            // list.
            while (rd.BaseStream.Position < data.Length - 40)
            {
                FNode nd = ReadFbxNode(rd, wide);
                if (nd == null) break;
                topNodes.Add(nd);
            }
        }
        FNode objects = null, conns = null;
        foreach (FNode w in topNodes)
        {
            if (w.Name == "Objects") objects = w;
            else if (w.Name == "Connections") conns = w;
        }
        if (objects == null || conns == null) { note = "il file FBX non ha animazioni"; return outAnims; }

        Dictionary<long, FNode> models = new Dictionary<long, FNode>();
        Dictionary<long, FNode> curveNodes = new Dictionary<long, FNode>();
        Dictionary<long, FNode> fbxcurves = new Dictionary<long, FNode>();
        Dictionary<long, FNode> layers = new Dictionary<long, FNode>();
        Dictionary<long, FNode> stacks = new Dictionary<long, FNode>();
        foreach (FNode o in objects.Kids)
        {
            long id = FbxId(o);
            if (o.Name == "Model") models[id] = o;
            else if (o.Name == "AnimationCurveNode") curveNodes[id] = o;
            else if (o.Name == "AnimationCurve") fbxcurves[id] = o;
            else if (o.Name == "AnimationLayer") layers[id] = o;
            else if (o.Name == "AnimationStack") stacks[id] = o;
        }
        if (stacks.Count == 0 || curveNodes.Count == 0) { note = "il file FBX non contiene animazioni"; return outAnims; }

        Dictionary<long, long> parentOf = new Dictionary<long, long>();
        Dictionary<long, KeyValuePair<long, string>> nodeToTrack = new Dictionary<long, KeyValuePair<long, string>>();
        Dictionary<long, Dictionary<string, long>> nodeParams = new Dictionary<long, Dictionary<string, long>>();
        Dictionary<long, long> layerStack = new Dictionary<long, long>();
        Dictionary<long, long> nodeLayer = new Dictionary<long, long>();
        foreach (FNode cc in conns.Kids)
        {
            // Only C records whose second and third properties are ids take part. They carry the
            // child id, the parent id and, optionally, the name of the target property.
            if (cc.Name != "C" || cc.P.Count < 3 || !(cc.P[1] is long) || !(cc.P[2] is long)) continue;
            string prop = cc.P.Count > 3 ? cc.P[3] as string : null;
            long sub = (long)cc.P[1], outer = (long)cc.P[2];
            // A model connected to id 0 is a root, and its parent is recorded as 0.
            if (models.ContainsKey(sub) && (models.ContainsKey(outer) || outer == 0)) parentOf[sub] = outer;
            else if (curveNodes.ContainsKey(sub) && models.ContainsKey(outer) && prop != null) nodeToTrack[sub] = new KeyValuePair<long, string>(outer, prop);
            else if (fbxcurves.ContainsKey(sub) && curveNodes.ContainsKey(outer) && prop != null)
            {
                Dictionary<string, long> byParam;
                if (!nodeParams.TryGetValue(outer, out byParam)) { byParam = new Dictionary<string, long>(); nodeParams[outer] = byParam; }
                byParam[prop] = sub;
            }
            else if (curveNodes.ContainsKey(sub) && layers.ContainsKey(outer)) nodeLayer[sub] = outer;
            else if (layers.ContainsKey(sub) && stacks.ContainsKey(outer)) layerStack[sub] = outer;
        }

        // padre prima del figlio
        List<long> mids = new List<long>(models.Keys);
        List<long> order = new List<long>();
        HashSet<long> placed = new HashSet<long>();
        // Repeated passes place each model once its parent is placed. For example, with A as root,
        // B under C and C under A, the first pass places A and C and the second places B. Models
        // in a parent cycle are never placed, so they are left out.
        for (int g = 0; g < mids.Count + 1 && order.Count < mids.Count; g++)
            foreach (long mid in mids)
            {
                if (placed.Contains(mid)) continue;
                long pp;
                if (parentOf.TryGetValue(mid, out pp) && pp != 0 && models.ContainsKey(pp) && !placed.Contains(pp)) continue;
                placed.Add(mid); order.Add(mid);
            }
        int nm = order.Count;
        Dictionary<long, int> idxOf = new Dictionary<long, int>();
        for (int i = 0; i < nm; i++) idxOf[order[i]] = i;
        string[] bname = new string[nm];
        int[] par = new int[nm];
        for (int i = 0; i < nm; i++)
        {
            // The display name is the second property, cut at the first NUL by FbxName.
            bname[i] = FbxName(models[order[i]].P.Count > 1 ? models[order[i]].P[1] : null);
            long pid;
            // The parent index is -1 for roots and for parents that were not placed.
            par[i] = parentOf.TryGetValue(order[i], out pid) && idxOf.ContainsKey(pid) ? idxOf[pid] : -1;
        }
        double[][] baseT = new double[nm][], baseR = new double[nm][], baseS = new double[nm][], pre = new double[nm][];
        for (int i = 0; i < nm; i++)
        {
            FNode ps = models[order[i]].Kid("Properties70");
            baseT[i] = FbxVec(ps, "Lcl Translation", new double[] { 0, 0, 0 });
            baseR[i] = FbxVec(ps, "Lcl Rotation", new double[] { 0, 0, 0 });
            baseS[i] = FbxVec(ps, "Lcl Scaling", new double[] { 1, 1, 1 });
            // PreRotation is read separately because it sits between translation and rotation in
            // the local matrix built by compose.
            pre[i] = FbxVec(ps, "PreRotation", new double[] { 0, 0, 0 });
        }

        foreach (KeyValuePair<long, FNode> st in stacks)
        {
            Dictionary<int, Dictionary<string, FbxCurve[]>> perModel = new Dictionary<int, Dictionary<string, FbxCurve[]>>();
            double dur = 0;
            foreach (KeyValuePair<long, FNode> nl in curveNodes)
            {
                long lid;
                // A curve node counts only if its layer belongs to the stack being processed.
                // Nodes from other stacks or without a layer are skipped.
                if (!nodeLayer.TryGetValue(nl.Key, out lid)) continue;
                long sid;
                if (!layerStack.TryGetValue(lid, out sid) || sid != st.Key) continue;
                KeyValuePair<long, string> bind;
                if (!nodeToTrack.TryGetValue(nl.Key, out bind) || !idxOf.ContainsKey(bind.Key)) continue;
                string prop = bind.Value;
                // Only local translation, rotation and scale are animated. Other animated
                // properties are ignored.
                if (prop != "Lcl Translation" && prop != "Lcl Rotation" && prop != "Lcl Scaling") continue;
                FbxCurve[] cs = new FbxCurve[3];
                Dictionary<string, long> byParam;
                if (nodeParams.TryGetValue(nl.Key, out byParam))
                {
                    // Each axis is a separate curve, connected to its curve node under one of
                    // these channel names.
                    string[] axes = new string[] { "d|X", "d|Y", "d|Z" };
                    for (int a = 0; a < 3; a++)
                    {
                        long curveId;
                        if (!byParam.TryGetValue(axes[a], out curveId)) continue;
                        FNode cv = fbxcurves[curveId];
                        FNode ktime = cv.Kid("KeyTime"), kval = cv.Kid("KeyValueFloat");
                        if (ktime == null || kval == null || ktime.P.Count == 0 || kval.P.Count == 0) continue;
                        long[] tk = ktime.P[0] as long[];
                        double[] vl = kval.P[0] as double[];
                        // A curve with no keys, or with different numbers of times and values, is
                        // skipped, and that axis keeps its base value.
                        if (tk == null || vl == null || tk.Length == 0 || tk.Length != vl.Length) continue;
                        FbxCurve fc = new FbxCurve { T = new double[tk.Length], V = new double[vl.Length] };
                        // Raw key times are divided by a fixed constant. The result is in the same
                        // unit as f / fps in poseAt, so dur is a length in seconds.
                        for (int k = 0; k < tk.Length; k++) { fc.T[k] = tk[k] / 46186158000.0; fc.V[k] = vl[k]; }
                        dur = Math.Max(dur, fc.T[fc.T.Length - 1]);
                        cs[a] = fc;
                    }
                }
                int mi = idxOf[bind.Key];
                Dictionary<string, FbxCurve[]> byProp;
                if (!perModel.TryGetValue(mi, out byProp)) { byProp = new Dictionary<string, FbxCurve[]>(); perModel[mi] = byProp; }
                // Axes that have no curve stay null and fall back to the base value when sampled.
                byProp[prop] = cs;
            }
            if (perModel.Count == 0) continue;
            // The local matrix is T * PreRotation * R * S, the same order as the world matrix
            // built in ReadFbx, so the rest pose matches the imported mesh.
            Func<double[], double[], double[], double[], double[]> compose = delegate(double[] t, double[] pr, double[] r, double[] sv)
            {
                double[] T = new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 }; T[12] = t[0]; T[13] = t[1]; T[14] = t[2];
                return Mul(T, Mul(Rot(pr), Mul(Rot(r), new double[] { sv[0], 0, 0, 0, 0, sv[1], 0, 0, 0, 0, sv[2], 0, 0, 0, 0, 1 })));
            };
            int fps = 30;
            // Example: a 2-second take gives 61 frames at 30 fps. A 60-second take would give
            // 1801, so the rate drops to 24 fps and 1441 frames, the first rate that gives 1500
            // frames or fewer.
            int len = Math.Max(2, (int)Math.Round(dur * fps) + 1);
            while (len > 1500 && fps > 1) { fps -= 1; len = Math.Max(2, (int)Math.Round(dur * fps) + 1); }
            AnimIO.SrcSkel fsk = new AnimIO.SrcSkel { Name = bname, Parent = par, RestQ = new double[nm][], RestPos = new V3[nm] };
            double[][] restW = new double[nm][];
            // The order puts parents first, so restW[par[i]] is always ready when a child needs
            // it.
            for (int i = 0; i < nm; i++)
            {
                double[] lcl0 = compose(baseT[i], pre[i], baseR[i], baseS[i]);
                restW[i] = par[i] >= 0 ? Mul(restW[par[i]], lcl0) : lcl0;
                double[] t0, r0, s0;
                Rig.Decompose(restW[i], out t0, out r0, out s0);
                fsk.RestQ[i] = r0;
                fsk.RestPos[i] = new V3(restW[i][12], restW[i][13], restW[i][14]);
            }
            // The buffer is shared by every poseAt call. Each call overwrites every entry in
            // parent-first order before any child reads it.
            double[][] pw = new double[nm][];
            // For frame f at time f / fps, each axis takes its curve value or the base value. Then
            // the local matrix is composed and chained to the parent, and the world rotation and
            // position are written out.
            AnimIO.SrcPoseAt poseAt = delegate(int f, double[][] wq, V3[] wp)
            {
                double t2 = (double)f / fps;
                for (int i = 0; i < nm; i++)
                {
                    double[] tt = baseT[i], rr = baseR[i], ss = baseS[i];
                    Dictionary<string, FbxCurve[]> pr;
                    if (perModel.TryGetValue(i, out pr))
                    {
                        FbxCurve[] cv;
                        if (pr.TryGetValue("Lcl Translation", out cv)) tt = new double[] { cv[0] == null ? tt[0] : cv[0].At(t2, tt[0]), cv[1] == null ? tt[1] : cv[1].At(t2, tt[1]), cv[2] == null ? tt[2] : cv[2].At(t2, tt[2]) };
                        if (pr.TryGetValue("Lcl Rotation", out cv)) rr = new double[] { cv[0] == null ? rr[0] : cv[0].At(t2, rr[0]), cv[1] == null ? rr[1] : cv[1].At(t2, rr[1]), cv[2] == null ? rr[2] : cv[2].At(t2, rr[2]) };
                        if (pr.TryGetValue("Lcl Scaling", out cv)) ss = new double[] { cv[0] == null ? ss[0] : cv[0].At(t2, ss[0]), cv[1] == null ? ss[1] : cv[1].At(t2, ss[1]), cv[2] == null ? ss[2] : cv[2].At(t2, ss[2]) };
                    }
                    double[] lcl = compose(tt, pre[i], rr, ss);
                    pw[i] = par[i] >= 0 ? Mul(pw[par[i]], lcl) : lcl;
                    double[] t3, r3, s3;
                    Rig.Decompose(pw[i], out t3, out r3, out s3);
                    wq[i] = r3; wp[i] = new V3(pw[i][12], pw[i][13], pw[i][14]);
                }
            };
            string aname = FbxName(st.Value.P.Count > 1 ? st.Value.P[1] : null);
            // An unnamed stack takes the file name.
            if (string.IsNullOrEmpty(aname)) aname = Path.GetFileNameWithoutExtension(path);
            int matched;
            Anim an2 = AnimIO.RetargetDelta(sc, fsk, poseAt, len, fps, aname, out matched);
            // A stack that matched no scene bone is dropped without a note entry.
            if (matched == 0) continue;
            outAnims.Add(an2);
            note = (note.Length > 0 ? note + "; " : "") + aname + ": " + matched + " ossa riconosciute su " + nm;
        }
        if (outAnims.Count == 0 && note.Length == 0) note = "nessun osso del file corrisponde a quelle della scena";
        return outAnims;
    }

    private class FbxCurve
    {
        public double[] T, V;
        public double At(double t, double def)
        {
            // With no keys it returns the caller's default. Outside the key range it holds the
            // first or last value.
            if (T == null || T.Length == 0) return def;
            if (t <= T[0]) return V[0];
            int n = T.Length;
            if (t >= T[n - 1]) return V[n - 1];
            int lo = 0, hi = n - 1;
            // A binary search finds the keys around t. For example, with T = [0,1,2], V =
            // [0,10,40] and t = 1.5, the search gives lo = 1 and hi = 2, so f = 0.5 and the result
            // is 25.
            while (hi - lo > 1) { int mid = (lo + hi) / 2; if (T[mid] <= t) lo = mid; else hi = mid; }
            double f = (t - T[lo]) / Math.Max(1e-12, T[hi] - T[lo]);
            return V[lo] + (V[hi] - V[lo]) * f;
        }
    }

    /// <summary>
    /// A glTF animation channel. T holds the key times and V the flat output values with N numbers
    /// per key: 3 for translation or scale, 4 for a rotation quaternion. Cubic tracks store an
    /// in-tangent, a value and an out-tangent for each key.
    /// </summary>
    private class Track
    {
        public double[] T, V;
        public int N;
        public bool Cubic, Step;
    }
    private static double[] SampleTrack(Track k, double t)
    {
        // Samples a track at time t. It holds the value outside the key range and for STEP tracks,
        // and otherwise blends between the neighbouring keys.
        int n = k.T.Length;
        int stride = k.Cubic ? 3 : 1;
        Func<int, double[]> keyValue = delegate(int idx)
        {
            double[] v = new double[k.N];
            // Skips the in-tangent of cubic keys. For example, key 2 of a cubic track with N = 3
            // starts at (2*3 + 1)*3 = 21. Tangents are never read, so cubic tracks are blended
            // between keys like linear ones.
            int o = (idx * stride + (k.Cubic ? 1 : 0)) * k.N;
            for (int c = 0; c < k.N; c++) v[c] = k.V[o + c];
            return v;
        };
        double[] zero = new double[k.N];
        // An empty track gives an all-zero vector of the track's width.
        if (n == 0) return zero;
        int i = 0;
        if (t >= k.T[n - 1]) i = n - 1;
        else if (t > k.T[0])
        {
            int lo = 0, hi = n - 1;
            while (hi - lo > 1) { int mid = (lo + hi) / 2; if (k.T[mid] <= t) lo = mid; else hi = mid; }
            i = lo;
        }
        double[] a = keyValue(i);
        // At or past the last key, at or before the first key, or on a STEP track, the key value
        // is returned as it is.
        if (i >= n - 1 || t <= k.T[0] || k.Step) return a;
        double[] b = keyValue(i + 1);
        double f = (t - k.T[i]) / Math.Max(1e-12, k.T[i + 1] - k.T[i]);
        // Four-component tracks are rotations, so they use a slerp between normalised quaternions
        // instead of a component-wise blend.
        if (k.N == 4) return Retargeter.Slerp(Rig.QNorm(a), Rig.QNorm(b), f);
        double[] res = new double[k.N];
        // Example: a = (0,0,0), b = (2,4,0) and f = 0.25 give (0.5,1,0).
        for (int c = 0; c < k.N; c++) res[c] = a[c] + (b[c] - a[c]) * f;
        return res;
    }

    public static List<Anim> ReadGltfAnimations(string path, SceneData sc, out string note)
    {
        // Reads glTF animations for the current scene skeleton. When at least 80% of the animated
        // nodes have exactly the name of a scene bone, it writes per-bone keys straight from the
        // sampled tracks. Otherwise it builds a source skeleton with world rest and pose rotations
        // and lets AnimIO.RetargetDelta map the motion. Animations that produce nothing are
        // skipped, and the note lists the outcome of each one.
        note = "";
        List<Anim> outAnims = new List<Anim>();
        Gltf G = OpenGltf(path);
        List<object> nodes = Lst(Get(G.J, "nodes"));
        int n = nodes.Count;
        List<object> anims = Lst(Get(G.J, "animations"));
        if (anims.Count == 0) { note = "il file non contiene animazioni"; return outAnims; }
        if (sc.Bones.Count == 0) { note = "la scena non ha uno scheletro"; return outAnims; }
        string[] nname = new string[n];
        int[] par = new int[n];
        double[][] rT = new double[n][], rR = new double[n][];
        double[][] rnS = new double[n][];
        for (int i = 0; i < n; i++) par[i] = -1;
        for (int i = 0; i < n; i++)
            foreach (object ch in Lst(Get(Obj(nodes[i]), "children"))) par[Convert.ToInt32(ch, Inv)] = i;
        for (int i = 0; i < n; i++)
        {
            Dictionary<string, object> e = Obj(nodes[i]);
            nname[i] = (string)Get(e, "name") ?? ("nodo" + i);
            // A node matrix is decomposed into the same translation, rotation and scale arrays.
            // Otherwise the explicit fields are used, with identity defaults.
            double[] mm = Arr(Get(e, "matrix"), 16, null);
            if (mm != null) Rig.Decompose(mm, out rT[i], out rR[i], out rnS[i]);
            else { rT[i] = Arr(Get(e, "translation"), 3, new double[] { 0, 0, 0 }); rR[i] = Arr(Get(e, "rotation"), 4, new double[] { 0, 0, 0, 1 }); rnS[i] = Arr(Get(e, "scale"), 3, new double[] { 1, 1, 1 }); }
        }
        // padre prima del figlio: l'ordine del file non lo garantisce
        List<int> order = new List<int>();
        bool[] pl = new bool[n];
        // At most n + 1 passes are made. Nodes inside a parent cycle never enter the order and are
        // skipped by the retargeting path.
        for (int g = 0; g < n + 1 && order.Count < n; g++)
            for (int i = 0; i < n; i++)
            {
                if (pl[i]) continue;
                if (par[i] < 0 || pl[par[i]]) { pl[i] = true; order.Add(i); }
            }
        Dictionary<string, int> exact, loose;
        AnimIO.NameMaps(sc, out exact, out loose);
        string baseName = Path.GetFileNameWithoutExtension(path);
        int animNo = 0;
        foreach (object animO in anims)
        {
            Dictionary<string, object> anim = Obj(animO);
            animNo++;
            string aname = (string)Get(anim, "name");
            // Unnamed animations take the file name, with a number added only when the file has
            // more than one animation.
            if (string.IsNullOrEmpty(aname)) aname = baseName + (anims.Count > 1 ? " " + animNo : "");
            List<object> samplers = Lst(Get(anim, "samplers"));
            Dictionary<int, Track>[] tr = new Dictionary<int, Track>[] { new Dictionary<int, Track>(), new Dictionary<int, Track>(), new Dictionary<int, Track>() };
            double period = 0;
            foreach (object chO in Lst(Get(anim, "channels")))
            {
                Dictionary<string, object> ch = Obj(chO);
                Dictionary<string, object> target = Obj(Get(ch, "target"));
                object nodeO = Get(target, "node");
                string path2 = (string)Get(target, "path");
                if (nodeO == null || path2 == null) continue;
                int node = Convert.ToInt32(nodeO, Inv);
                int kind = path2 == "translation" ? 0 : path2 == "rotation" ? 1 : path2 == "scale" ? 2 : -1;
                if (kind < 0) continue;
                Dictionary<string, object> s = Obj(samplers[GetInt(ch, "sampler", 0)]);
                int cc;
                // The component counts are not checked here. The length check a few lines further
                // down rejects outputs that are too short.
                double[] times = G.Read(GetInt(s, "input", 0), out cc);
                double[] vals = G.Read(GetInt(s, "output", 0), out cc);
                string it = (string)Get(s, "interpolation") ?? "LINEAR";
                Track tk = new Track { T = times, V = vals, N = kind == 1 ? 4 : 3, Cubic = it == "CUBICSPLINE", Step = it == "STEP" };
                // Example: 10 keys of a cubic rotation need at least 10*4*3 = 120 output values,
                // or the channel is ignored.
                if (times.Length == 0 || vals.Length < times.Length * tk.N * (tk.Cubic ? 3 : 1)) continue;
                // A later channel for the same node and path replaces an earlier one. The period
                // is the last key time found on any channel.
                tr[kind][node] = tk; period = Math.Max(period, times[times.Length - 1]);
            }
            HashSet<int> usedNodes = new HashSet<int>();
            for (int kk = 0; kk < 3; kk++) foreach (int o in tr[kk].Keys) usedNodes.Add(o);
            if (usedNodes.Count == 0) continue;
            int nameHits = 0;
            // Only exact name matches count toward the direct-copy threshold. For example, 40
            // animated nodes need 32 hits.
            foreach (int o in usedNodes) if (exact.ContainsKey(nname[o])) nameHits++;
            int fps = 30;
            int len = Math.Max(2, (int)Math.Round(period * fps) + 1);
            while (len > 1500 && fps > 1) { fps -= 1; len = Math.Max(2, (int)Math.Round(period * fps) + 1); }
            // A zero period, such as a single key at time 0, gives one frame.
            if (period <= 0) { len = 1; }
            if (nameHits >= 0.8 * usedNodes.Count)
            {
                int[] srcOfBone = new int[sc.Bones.Count];
                Dictionary<string, int> srcByName = new Dictionary<string, int>();
                // When names repeat, the first node with that name is used.
                for (int i = 0; i < n; i++) if (!srcByName.ContainsKey(nname[i])) srcByName[nname[i]] = i;
                for (int bi = 0; bi < sc.Bones.Count; bi++)
                {
                    int idx;
                    srcOfBone[bi] = srcByName.TryGetValue(sc.Bones[bi].Name, out idx) ? idx : -1;
                }
                Anim an = new Anim { Name = aname, Fps = fps, Length = len, Loop = true };
                for (int f = 0; f < len; f++)
                {
                    double t = (double)f / fps;
                    // Eight numbers per bone: translation offset x, y, z, rotation delta as a
                    // quaternion x, y, z, w, and a uniform scale ratio.
                    double[] vv = new double[sc.Bones.Count * 8];
                    for (int bi = 0; bi < sc.Bones.Count; bi++)
                    {
                        Bone b = sc.Bones[bi];
                        int o2 = bi * 8;
                        double[] dq = Rig.QId;
                        double[] dtv = new double[3];
                        double ds0 = 1;
                        vv[o2 + 6] = 1; vv[o2 + 7] = 1;
                        int node = srcOfBone[bi];
                        if (node >= 0)
                        {
                            double[] qw = rR[node];
                            Track k;
                            if (tr[1].TryGetValue(node, out k)) qw = SampleTrack(k, t);
                            // Root bones get only a rotation relative to the file's own rest
                            // rotation. Their translation offset stays zero and their scale 1.
                            if (b.Parent < 0) dq = Rig.QNorm(Rig.QMul(Rig.QInv(rR[node]), Rig.QNorm(qw)));
                            else
                            {
                                // Child bones are measured against the scene bone's rest. For
                                // example, a sampled translation of (0,1.2,0) against RestT
                                // (0,1,0) stores (0,0.2,0). Only the X scale ratio is used, so 1.2
                                // over 1 gives 1.2.
                                dq = Rig.QNorm(Rig.QMul(Rig.QInv(b.RestR), Rig.QNorm(qw)));
                                if (tr[0].TryGetValue(node, out k)) { double[] tw = SampleTrack(k, t); dtv = new double[] { tw[0] - b.RestT[0], tw[1] - b.RestT[1], tw[2] - b.RestT[2] }; }
                                if (tr[2].TryGetValue(node, out k)) { double[] sw = SampleTrack(k, t); ds0 = sw[0] / Math.Max(1e-9, b.RestS[0]); }
                            }
                        }
                        vv[o2] = dtv[0]; vv[o2 + 1] = dtv[1]; vv[o2 + 2] = dtv[2];
                        vv[o2 + 3] = dq[0]; vv[o2 + 4] = dq[1]; vv[o2 + 5] = dq[2]; vv[o2 + 6] = dq[3];
                        vv[o2 + 7] = ds0;
                    }
                    // Values are rounded to five decimals before they are stored.
                    for (int i = 0; i < vv.Length; i++) vv[i] = Math.Round(vv[i], 5);
                    an.Keys.Add(new AnimKey { Frame = f, P = vv });
                }
                // The direct copy replaces retargeting for this animation.
                outAnims.Add(an); note = (note.Length > 0 ? note + "; " : "") + aname + ": stesso scheletro, copia esatta"; continue;
            }
            AnimIO.SrcSkel fsk = new AnimIO.SrcSkel { Name = nname, Parent = par, RestQ = new double[n][], RestPos = new V3[n] };
            foreach (int i in order)
            {
                // Source rest pose in world terms. Each node's rotation is its parent's rotation
                // times its own, and its position is the parent position plus the local offset
                // rotated by the parent. Node scale is ignored.
                double[] pq = par[i] >= 0 ? fsk.RestQ[par[i]] : Rig.QId;
                V3 pp = par[i] >= 0 ? fsk.RestPos[par[i]] : new V3();
                fsk.RestQ[i] = Rig.QNorm(Rig.QMul(pq, rR[i]));
                fsk.RestPos[i] = pp + Rig.QRot(pq, new V3(rT[i][0], rT[i][1], rT[i][2]));
            }
            // Same chaining as the rest pose, using sampled local rotation and translation. Scale
            // tracks are not used on this path.
            AnimIO.SrcPoseAt poseAt = delegate(int f, double[][] wq, V3[] wp)
            {
                double t = (double)f / fps;
                foreach (int i in order) {
                double[] rq = rR[i], tt = rT[i];
                Track k;
                if (tr[1].TryGetValue(i, out k)) rq = Rig.QNorm(SampleTrack(k, t));
                if (tr[0].TryGetValue(i, out k)) tt = SampleTrack(k, t);
                double[] parentQ = par[i] >= 0 ? wq[par[i]] : Rig.QId;
                V3 parentPos = par[i] >= 0 ? wp[par[i]] : new V3();
                wq[i] = Rig.QNorm(Rig.QMul(parentQ, rq));
                wp[i] = parentPos + Rig.QRot(parentQ, new V3(tt[0], tt[1], tt[2]));
                }
            };
            int matched;
            Anim an2 = AnimIO.RetargetDelta(sc, fsk, poseAt, len, fps, aname, out matched);
            if (matched == 0) continue;
            outAnims.Add(an2);
            note = (note.Length > 0 ? note + "; " : "") + aname + ": " + matched + " ossa riconosciute (adattata per differenza di rotazione)";
        }
        // Set only when no animation produced any note.
        if (outAnims.Count == 0 && note.Length == 0) note = "nessuna osso del file corrisponde a quelle della scena";
        return outAnims;
    }

    /// <summary>
    /// State of one glTF load. J is the parsed JSON, Buf the buffers in file order and Out the
    /// meshes produced. ComputeWorlds fills NodeWorld before Visit emits meshes, and skin and image
    /// data are cached per index.
    /// </summary>
    private class Gltf
    {
        public Dictionary<string, object> J;
        public List<byte[]> Buf = new List<byte[]>();
        public List<RawMesh> Out = new List<RawMesh>();
        /// <summary>
        /// World matrix per node. Skin matrices and the bone list read it, so it must be complete
        /// before the first skinned mesh is emitted.
        /// </summary>
        public Dictionary<int, double[]> NodeWorld = new Dictionary<int, double[]>();
        /// <summary>
        /// The first skin that produced a skinned primitive. Primitives of other skins have their
        /// joint slots remapped to it, so every mesh refers to one bone list.
        /// </summary>
        public int RigSkin = -1;
        private Dictionary<int, double[][]> skinCache = new Dictionary<int, double[][]>();
        private Dictionary<int, string> imgCache = new Dictionary<int, string>();
        /// <summary>
        /// Counts every call to Visit across all roots. Past 20000 the walk stops, which bounds the
        /// work on cyclic or very large node graphs.
        /// </summary>
        public int Visits;
        public bool Draco;
        public string BaseDir;

        /// <summary>
        /// Returns the accessor's elements as one flat double array of count times ncomp values.
        /// The component type defaults to float, and any type name not listed counts as 16
        /// components.
        /// </summary>
        public double[] Read(int accIdx, out int ncomp)
        {
            Dictionary<string, object> acc = Obj(Lst(Get(J, "accessors"))[accIdx]);
            int count = GetInt(acc, "count", 0);
            int ct = GetInt(acc, "componentType", 5126);
            string ty = (string)Get(acc, "type");
            ncomp = ty == "SCALAR" ? 1 : ty == "VEC2" ? 2 : ty == "VEC3" ? 3 : ty == "VEC4" ? 4 : ty == "MAT2" ? 4 : ty == "MAT3" ? 9 : 16;
            double[] res = new double[count * ncomp];
            object bvObj = Get(acc, "bufferView");
            // Without a bufferView the values start as zeros, and only sparse entries can set
            // them.
            if (bvObj == null)
            {
                ApplySparse(acc, res, ncomp, ct, count);
                return res;
            }
            Dictionary<string, object> bv = Obj(Lst(Get(J, "bufferViews"))[Convert.ToInt32(bvObj, Inv)]);
            byte[] data = Buf[GetInt(bv, "buffer", 0)];
            int BC = 0;
            // One byte for the two 1-byte types, two bytes for the 16-bit types and four bytes for
            // the rest.
            switch (ct) { case 5120: case 5121: BC = 1; break; case 5122: case 5123: BC = 2; break; default: BC = 4; break; }
            // A missing or zero stride means tightly packed data. For example, a float VEC3 has
            // stride 12.
            int stride = GetInt(bv, "byteStride", 0); if (stride <= 0) stride = ncomp * BC;
            int baseOff = GetInt(bv, "byteOffset", 0) + GetInt(acc, "byteOffset", 0);
            bool norm = Get(acc, "normalized") is bool && (bool)Get(acc, "normalized");
            for (int i = 0; i < count; i++)
                for (int c = 0; c < ncomp; c++)
                {
                    int o = baseOff + i * stride + c * BC;
                    double v;
                    switch (ct)
                    {
                        // Normalised signed values are divided by their maximum and clamped at -1.
                        // For example, the byte -128 gives -1.0079, which becomes -1.
                        case 5120: v = unchecked((sbyte)data[o]); if (norm) v = Math.Max(v / 127.0, -1); break;
                        case 5121: v = data[o]; if (norm) v /= 255.0; break;
                        case 5122: v = BitConverter.ToInt16(data, o); if (norm) v = Math.Max(v / 32767.0, -1); break;
                        case 5123: v = BitConverter.ToUInt16(data, o); if (norm) v /= 65535.0; break;
                        case 5125: v = BitConverter.ToUInt32(data, o); break;
                        default: v = BitConverter.ToSingle(data, o); break;
                    }
                    res[i * ncomp + c] = v;
                }
            // Sparse replacements apply on top of the dense values.
            ApplySparse(acc, res, ncomp, ct, count);
            return res;
        }

        private void ApplySparse(Dictionary<string, object> acc, double[] res, int ncomp, int ct, int count)
        {
            // Overwrites selected elements. Indices are read as 1, 2 or 4 bytes depending on their
            // component type, and values use the element width of the accessor's own type.
            Dictionary<string, object> sp = Obj(Get(acc, "sparse"));
            if (sp == null) return;
            int n = GetInt(sp, "count", 0);
            Dictionary<string, object> idxO = Obj(Get(sp, "indices"));
            Dictionary<string, object> valO = Obj(Get(sp, "values"));
            if (idxO == null || valO == null || n <= 0) return;
            List<object> bvs = Lst(Get(J, "bufferViews"));
            Dictionary<string, object> ibv = Obj(bvs[GetInt(idxO, "bufferView", 0)]);
            Dictionary<string, object> vbv = Obj(bvs[GetInt(valO, "bufferView", 0)]);
            byte[] ibuf = Buf[GetInt(ibv, "buffer", 0)];
            byte[] vbuf = Buf[GetInt(vbv, "buffer", 0)];
            int ict = GetInt(idxO, "componentType", 5125);
            int iOff = GetInt(ibv, "byteOffset", 0) + GetInt(idxO, "byteOffset", 0);
            int vOff = GetInt(vbv, "byteOffset", 0) + GetInt(valO, "byteOffset", 0);
            int cb = 0;
            switch (ct) { case 5120: case 5121: cb = 1; break; case 5122: case 5123: cb = 2; break; default: cb = 4; break; }
            for (int i = 0; i < n; i++)
            {
                uint raw = ict == 5121 ? ibuf[iOff + i] : ict == 5123 ? BitConverter.ToUInt16(ibuf, iOff + i * 2) : BitConverter.ToUInt32(ibuf, iOff + i * 4);
                int target = (int)raw;
                // Indices outside the accessor's element count are ignored.
                if (target < 0 || target >= count) continue;
                for (int c = 0; c < ncomp; c++)
                {
                    int vo = vOff + (i * ncomp + c) * cb;
                    double v;
                    if (ct == 5126) v = BitConverter.ToSingle(vbuf, vo);
                    else if (ct == 5123) v = BitConverter.ToUInt16(vbuf, vo);
                    else if (ct == 5122) v = BitConverter.ToInt16(vbuf, vo);
                    else if (ct == 5125) v = BitConverter.ToUInt32(vbuf, vo);
                    else v = vbuf[vo];
                    res[target * ncomp + c] = v;
                }
            }
        }

        /// <summary>
        /// Maps each joint slot of skin 'from' to the slot of the same node in skin 'to', or -1
        /// when that node is not a joint there. For example, joints [4,7] against [7,9,4] give
        /// [2,0].
        /// </summary>
        private int[] JointMap(int from, int to)
        {
            List<object> skins = Lst(Get(J, "skins"));
            if (from < 0 || to < 0 || from >= skins.Count || to >= skins.Count) return null;
            List<object> fj = Lst(Get(Obj(skins[from]), "joints"));
            List<object> tj = Lst(Get(Obj(skins[to]), "joints"));
            Dictionary<int, int> dict = new Dictionary<int, int>();
            for (int i = 0; i < tj.Count; i++) dict[Convert.ToInt32(tj[i], Inv)] = i;
            int[] map = new int[fj.Count];
            for (int i = 0; i < map.Length; i++)
            {
                int t;
                map[i] = dict.TryGetValue(Convert.ToInt32(fj[i], Inv), out t) ? t : -1;
            }
            return map;
        }

        /// <summary>
        /// Builds one RawBone per joint of the skin. Its World is the inverted inverse bind matrix
        /// when one is available, and the node's world matrix otherwise. Its parent is the nearest
        /// ancestor that is also a joint.
        /// </summary>
        public List<RawBone> BuildRig(int si)
        {
            List<object> skins = Lst(Get(J, "skins"));
            if (si < 0 || si >= skins.Count) return null;
            List<object> joints = Lst(Get(Obj(skins[si]), "joints"));
            List<object> nodes = Lst(Get(J, "nodes"));
            Dictionary<int, int> parentNode = new Dictionary<int, int>();
            for (int i = 0; i < nodes.Count; i++)
                foreach (object c in Lst(Get(Obj(nodes[i]), "children"))) parentNode[Convert.ToInt32(c, Inv)] = i;
            Dictionary<int, int> jointOf = new Dictionary<int, int>();
            for (int i = 0; i < joints.Count; i++) jointOf[Convert.ToInt32(joints[i], Inv)] = i;
            List<RawBone> bones = new List<RawBone>();
            object ibmO = Get(Obj(skins[si]), "inverseBindMatrices");
            double[] ibm = null;
            int ibmN = 0;
            if (ibmO != null) ibm = Read(Convert.ToInt32(ibmO, Inv), out ibmN);
            for (int i = 0; i < joints.Count; i++)
            {
                int node = Convert.ToInt32(joints[i], Inv);
                RawBone b = new RawBone { Name = (string)Get(Obj(nodes[node]), "name") ?? ("Osso " + i) };
                double[] w;
                b.World = NodeWorld.TryGetValue(node, out w) ? w : Ident;
                // The bind matrix is used only when the accessor holds 16-value elements and has
                // an entry for this joint.
                if (ibm != null && ibmN == 16 && (i + 1) * 16 <= ibm.Length)
                {
                    double[] m = new double[16];
                    Array.Copy(ibm, i * 16, m, 0, 16);
                    b.World = Rig.InvAffine(m);
                }
                int cur = node;
                int guard = 0;
                b.Parent = -1;
                // TryGetValue overwrites cur with the parent node on each step. The loop ends at a
                // root, or after 500 steps on a cyclic hierarchy, and the bone stays a root when
                // no joint ancestor is found.
                while (parentNode.TryGetValue(cur, out cur) && guard++ < 500)
                {
                    int pj;
                    if (jointOf.TryGetValue(cur, out pj)) { b.Parent = pj; break; }
                }
                bones.Add(b);
            }
            // un avambraccio con un osso figlio *ElbowShareBone prende la posizione di quell'osso
            foreach (RawBone b2 in bones)
            {
                if (!b2.Name.EndsWith("Forearm", StringComparison.OrdinalIgnoreCase)) continue;
                // IndexOf gives the forearm's position in the list, which is the index its
                // children store as Parent.
                int me = bones.IndexOf(b2);
                foreach (RawBone s in bones)
                    if (s.Parent == me && s.Name.EndsWith("ElbowShareBone", StringComparison.OrdinalIgnoreCase))
                    {
                        // The array is cloned first because World may be the shared Ident or a
                        // NodeWorld entry.
                        b2.World = (double[])b2.World.Clone();
                        b2.World[12] = s.World[12]; b2.World[13] = s.World[13]; b2.World[14] = s.World[14];
                        break;
                    }
            }
            return bones;
        }

        public void ComputeWorlds(int ni, double[] parent, int depth)
        {
            List<object> nodes = Lst(Get(J, "nodes"));
            // The depth limit stops runaway recursion on cyclic child lists.
            if (ni < 0 || ni >= nodes.Count || depth > 200) return;
            Dictionary<string, object> node = Obj(nodes[ni]);
            double[] local = Arr(Get(node, "matrix"), 16, null);
            if (local == null)
                local = Trs(Arr(Get(node, "translation"), 3, new double[] { 0, 0, 0 }),
                            Arr(Get(node, "rotation"), 4, new double[] { 0, 0, 0, 1 }),
                            Arr(Get(node, "scale"), 3, new double[] { 1, 1, 1 }));
            // A node reached through several parents keeps the world matrix from the last path
            // walked.
            double[] world = Mul(parent, local);
            NodeWorld[ni] = world;
            foreach (object c in Lst(Get(node, "children"))) ComputeWorlds(Convert.ToInt32(c, Inv), world, depth + 1);
        }

        private double[][] SkinMatrices(int si)
        {
            double[][] cached;
            if (skinCache.TryGetValue(si, out cached)) return cached;
            double[][] res = null;
            List<object> skins = Lst(Get(J, "skins"));
            if (si >= 0 && si < skins.Count)
            {
                Dictionary<string, object> skin = Obj(skins[si]);
                List<object> joints = Lst(Get(skin, "joints"));
                object ibmO = Get(skin, "inverseBindMatrices");
                double[] ibm = null;
                int ibmN = 0;
                if (ibmO != null) ibm = Read(Convert.ToInt32(ibmO, Inv), out ibmN);
                res = new double[joints.Count][];
                for (int i = 0; i < joints.Count; i++)
                {
                    int node = Convert.ToInt32(joints[i], Inv);
                    double[] w;
                    if (!NodeWorld.TryGetValue(node, out w)) w = Ident;
                    double[] ib = Ident;
                    if (ibm != null && ibmN == 16 && (i + 1) * 16 <= ibm.Length)
                    {
                        ib = new double[16];
                        Array.Copy(ibm, i * 16, ib, 0, 16);
                    }
                    res[i] = Mul(w, ib);
                }
            }
            skinCache[si] = res;
            return res;
        }

        public void Visit(int ni, double[] parent)
        {
            // The counter is not reset between roots, so the limit covers the whole scene.
            if (++Visits > 20000) return;
            List<object> nodes = Lst(Get(J, "nodes"));
            if (ni < 0 || ni >= nodes.Count) return;
            Dictionary<string, object> node = Obj(nodes[ni]);
            double[] local = Arr(Get(node, "matrix"), 16, null);
            if (local == null)
                local = Trs(Arr(Get(node, "translation"), 3, new double[] { 0, 0, 0 }),
                            Arr(Get(node, "rotation"), 4, new double[] { 0, 0, 0, 1 }),
                            Arr(Get(node, "scale"), 3, new double[] { 1, 1, 1 }));
            double[] world = Mul(parent, local);
            object mO = Get(node, "mesh");
            // The node's skin index is passed on only when it has one. Unskinned meshes get -1 and
            // are baked into world space.
            if (mO != null) EmitMesh(Convert.ToInt32(mO, Inv), world, (string)Get(node, "name"), Get(node, "skin") != null ? Convert.ToInt32(Get(node, "skin"), Inv) : -1);
            foreach (object c in Lst(Get(node, "children"))) Visit(Convert.ToInt32(c, Inv), world);
        }

        // immagine → data URL png
        private string ImageB64Of(int ii)
        {
            // Failed reads are cached as null too, so a broken image is attempted only once.
            string cached;
            if (imgCache.TryGetValue(ii, out cached)) return cached;
            string b64 = null;
            List<object> imgs = Lst(Get(J, "images"));
            if (ii >= 0 && ii < imgs.Count)
            {
                Dictionary<string, object> im = Obj(imgs[ii]);
                string uri = (string)Get(im, "uri");
                byte[] raw = null;
                if (uri == null)
                {
                    object bvO = Get(im, "bufferView");
                    if (bvO != null)
                    {
                        Dictionary<string, object> bv = Obj(Lst(Get(J, "bufferViews"))[Convert.ToInt32(bvO, Inv)]);
                        byte[] bd = Buf[GetInt(bv, "buffer", 0)];
                        int off = GetInt(bv, "byteOffset", 0), len = GetInt(bv, "byteLength", 0);
                        raw = new byte[len];
                        Buffer.BlockCopy(bd, off, raw, 0, len);
                    }
                }
                else if (uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                {
                    int comma = uri.IndexOf(',');
                    // Embedded data is the base64 text after the first comma. Malformed base64
                    // throws and aborts the load.
                    raw = Convert.FromBase64String(uri.Substring(comma + 1));
                }
                else
                {
                    // External images must lie inside the model folder, because InModelDir throws
                    // otherwise. That error, a missing file or a read error just leaves the image
                    // unset.
                    try { raw = File.ReadAllBytes(InModelDir(BaseDir, Uri.UnescapeDataString(uri))); } catch { }
                }
                if (raw != null) b64 = ImageB64(raw);
            }
            imgCache[ii] = b64;
            return b64;
        }

        /// <summary>
        /// Returns only the base colour texture. texCoord picks which TEXCOORD_n set the caller
        /// reads, defaulting to 0.
        /// </summary>
        private string MatTex(int mi, out int texCoord)
        {
            texCoord = 0;
            List<object> mats = Lst(Get(J, "materials"));
            if (mi < 0 || mi >= mats.Count) return null;
            Dictionary<string, object> pbr = Obj(Get(Obj(mats[mi]), "pbrMetallicRoughness"));
            Dictionary<string, object> tex = Obj(Get(pbr, "baseColorTexture"));
            if (tex == null) return null;
            texCoord = GetInt(tex, "texCoord", 0);
            List<object> texs = Lst(Get(J, "textures"));
            int ti = GetInt(tex, "index", -1);
            if (ti < 0 || ti >= texs.Count) return null;
            object so = Get(Obj(texs[ti]), "source");
            if (so == null) return null;
            return ImageB64Of(Convert.ToInt32(so, Inv));
        }

        /// <summary>
        /// Adds one RawMesh per primitive. Unskinned vertices are baked into world space. Skinned
        /// ones are kept in the primitive's space with four joint slots and normalised weights, and
        /// their shape deltas are carried by the skin matrices. Supported triangle modes become
        /// triangle faces with per-corner UVs and material settings.
        /// </summary>
        public void EmitMesh(int mi, double[] world, string nodeName, int skin = -1)
        {
            List<object> meshes = Lst(Get(J, "meshes"));
            if (mi < 0 || mi >= meshes.Count) return;
            Dictionary<string, object> mesh = Obj(meshes[mi]);
            string meshName = (string)Get(mesh, "name");
            List<object> prims = Lst(Get(mesh, "primitives"));
            int pi = 0;

            foreach (object po in prims)
            {
                Dictionary<string, object> prim = Obj(po);
                pi++;
                Dictionary<string, object> attrs = Obj(Get(prim, "attributes"));
                if (attrs == null || Get(attrs, "POSITION") == null)
                {
                    // A primitive with no POSITION but with extensions is taken to be compressed,
                    // which sets the flag for the Draco message. Either way the primitive is
                    // skipped.
                    if (Obj(Get(prim, "extensions")) != null) Draco = true; // es. Draco: non gestito
                    continue;
                }
                int n;
                double[] pos = Read(Convert.ToInt32(Get(attrs, "POSITION"), Inv), out n);
                if (n != 3) continue;
                // Example: node "Body" with three primitives gives "Body 1", "Body 2" and "Body
                // 3".
                RawMesh m = new RawMesh { Name = (nodeName ?? meshName ?? "Mesh") + (prims.Count > 1 ? " " + pi : "") };
                double[][] sk = skin >= 0 ? SkinMatrices(skin) : null;
                double[] jnt = null, wgt = null;
                if (sk != null && Get(attrs, "JOINTS_0") != null && Get(attrs, "WEIGHTS_0") != null)
                {
                    int jn, wn;
                    jnt = Read(Convert.ToInt32(Get(attrs, "JOINTS_0"), Inv), out jn);
                    wgt = Read(Convert.ToInt32(Get(attrs, "WEIGHTS_0"), Inv), out wn);
                    // Joints and weights must both have four components and cover every vertex, or
                    // the primitive is treated as unskinned.
                    if (jn != 4 || wn != 4 || jnt.Length < pos.Length / 3 * 4 || wgt.Length < pos.Length / 3 * 4) { jnt = null; wgt = null; }
                }
                int[] mjnt = null;
                double[] mwgt = null;
                int[] remap = null;
                if (jnt != null)
                {
                    // The first skinned primitive fixes the skin that the whole rig is built from.
                    if (RigSkin < 0) RigSkin = skin;
                    if (RigSkin != skin) remap = JointMap(skin, RigSkin);
                    mjnt = new int[pos.Length / 3 * 4];
                    mwgt = new double[pos.Length / 3 * 4];
                }
                for (int i = 0; i + 2 < pos.Length; i += 3)
                {
                    V3 v = new V3(pos[i], pos[i + 1], pos[i + 2]);
                    if (jnt != null)
                    {
                        int vi = i / 3;
                        V3 acc = new V3();
                        double wsum = 0;
                        for (int k = 0; k < 4; k++)
                        {
                            double w = wgt[vi * 4 + k];
                            if (w <= 0) continue;
                            int j = (int)jnt[vi * 4 + k];
                            if (j < 0 || j >= sk.Length || sk[j] == null) continue;
                            acc = acc + Apply(sk[j], v) * w;
                            wsum += w;
                        }
                        if (mjnt != null)
                        {
                            // A skinned vertex is stored as read, without node or skin transforms.
                            // The bone list built from the same skin carries the placement.
                            m.V.Add(new V3(v.X, v.Y, v.Z));
                            for (int k = 0; k < 4; k++)
                            {
                                int j = (int)jnt[vi * 4 + k];
                                // When the primitive's skin differs from the rig skin, each slot
                                // is translated. A joint missing from the rig skin gets weight 0
                                // and slot index 0.
                                if (remap != null) j = j >= 0 && j < remap.Length ? remap[j] : -1;
                                mjnt[vi * 4 + k] = Math.Max(0, j);
                                // Weights are divided by the sum of the usable ones. For example,
                                // (0.5,0.3,0,0) with wsum 0.8 gives (0.625,0.375,0,0). With no
                                // usable weight, the first slot gets weight 1.
                                mwgt[vi * 4 + k] = j < 0 ? 0 : wsum > 1e-9 ? Math.Max(0, wgt[vi * 4 + k]) / wsum : (k == 0 ? 1 : 0);
                            }
                        }
                        else m.V.Add(wsum > 1e-9 ? acc * (1.0 / wsum) : Apply(world, v));
                    }
                    else m.V.Add(Apply(world, v));
                }
                if (mjnt != null) { m.SkJ = mjnt; m.SkW = mwgt; }
                // forme (morph target): gli spostamenti si portano nello spazio del riposo
                // con le matrici della pelle dei vertici
                List<object> targets = Lst(Get(prim, "targets"));
                // Shape targets are read only for skinned primitives, which are the only ones
                // Finish keeps morphs for.
                if (mjnt != null && targets.Count > 0)
                {
                    List<object> tnames = Lst(Get(Obj(Get(mesh, "extras")), "targetNames"));
                    m.Morphs = new List<RawMorph>();
                    int vc = pos.Length / 3;
                    for (int ti = 0; ti < targets.Count; ti++)
                    {
                        object poO = Get(Obj(targets[ti]), "POSITION");
                        if (poO == null) continue;
                        int tn;
                        double[] dpv = Read(Convert.ToInt32(poO, Inv), out tn);
                        if (tn != 3 || dpv.Length < vc * 3) continue;
                        List<int> il = new List<int>();
                        List<float> dl2 = new List<float>();
                        for (int i = 0; i < vc; i++)
                        {
                            double dx = dpv[i * 3], dy = dpv[i * 3 + 1], dz = dpv[i * 3 + 2];
                            // Deltas that are almost zero are skipped, so a target lists only the
                            // vertices it moves.
                            if (Math.Abs(dx) + Math.Abs(dy) + Math.Abs(dz) < 1e-7) continue;
                            double ox = 0, oy = 0, oz = 0, ws = 0;
                            for (int k = 0; k < 4; k++)
                            {
                                double w = wgt[i * 4 + k];
                                if (w <= 0) continue;
                                int j = (int)jnt[i * 4 + k];
                                if (j < 0 || j >= sk.Length || sk[j] == null) continue;
                                double[] M = sk[j];
                                // Only the upper 3x3 of each joint matrix is used, because a delta
                                // is a direction and takes no translation. The weighted results
                                // are then averaged.
                                ox += w * (M[0] * dx + M[4] * dy + M[8] * dz);
                                oy += w * (M[1] * dx + M[5] * dy + M[9] * dz);
                                oz += w * (M[2] * dx + M[6] * dy + M[10] * dz);
                                ws += w;
                            }
                            if (ws > 1e-9) { ox /= ws; oy /= ws; oz /= ws; }
                            else { V3 dv = ApplyDir(world, new V3(dx, dy, dz)); ox = dv.X; oy = dv.Y; oz = dv.Z; }
                            il.Add(i); dl2.Add((float)ox); dl2.Add((float)oy); dl2.Add((float)oz);
                        }
                        // Targets take their names from the mesh's extras.targetNames by position,
                        // or "forma" plus the index.
                        if (il.Count > 0) m.Morphs.Add(new RawMorph { Name = ti < tnames.Count ? (string)tnames[ti] : ("forma" + ti), Idx = il.ToArray(), D = dl2.ToArray() });
                    }
                }
                double[] indsD;
                object ioO = Get(prim, "indices");
                if (ioO != null)
                {
                    int cnt;
                    indsD = Read(Convert.ToInt32(ioO, Inv), out cnt);
                }
                else
                {
                    // Non-indexed primitives use the vertices in order.
                    indsD = new double[m.V.Count];
                    for (int i = 0; i < indsD.Length; i++) indsD[i] = i;
                }
                int[] ind = new int[indsD.Length];
                for (int i = 0; i < indsD.Length; i++) ind[i] = (int)indsD[i];
                // The mode defaults to 4, plain triangles.
                int mode = GetInt(prim, "mode", 4);
                int matIdx = GetInt(prim, "material", -1);
                int texCoord;
                string tex = MatTex(matIdx, out texCoord);
                double[] uv = null;
                if (tex != null)
                {
                    object uvO = Get(attrs, "TEXCOORD_" + texCoord);
                    if (uvO != null)
                    {
                        int un;
                        uv = Read(Convert.ToInt32(uvO, Inv), out un);
                        // UVs must be two-component and cover every vertex. Otherwise the texture
                        // is dropped for this primitive.
                        if (un != 2 || uv.Length < m.V.Count * 2) uv = null;
                    }
                }
                if (uv != null) { m.Tex = tex; m.UVF = new List<double[]>(); }
                Action<int, int, int> Face = delegate(int a, int b, int c2)
                {
                    m.F.Add(new int[] { a, b, c2 });
                    if (uv != null) m.UVF.Add(new double[] { uv[a * 2], uv[a * 2 + 1], uv[b * 2], uv[b * 2 + 1], uv[c2 * 2], uv[c2 * 2 + 1] });
                };
                if (mode == 4)
                    for (int i = 0; i + 2 < ind.Length; i += 3) Face(ind[i], ind[i + 1], ind[i + 2]);
                else if (mode == 5)
                    for (int i = 0; i + 2 < ind.Length; i++)
                    {
                        // Odd strip triangles swap their first two corners to keep the same
                        // winding. For example, indices 0, 1, 2, 3 give (0,1,2) and (2,1,3).
                        if (i % 2 == 0) Face(ind[i], ind[i + 1], ind[i + 2]);
                        else Face(ind[i + 1], ind[i], ind[i + 2]);
                    }
                else if (mode == 6)
                    for (int i = 1; i + 1 < ind.Length; i++) Face(ind[0], ind[i], ind[i + 1]);
                else continue;
                // Point and line modes reach the 'continue' above, so they add no mesh.
                m.Color = MaterialColor(matIdx);
                MaterialAlpha(matIdx, m);
                Out.Add(m);
            }
        }

        /// <summary>
        /// Maps BLEND to 2, MASK to 1 and anything else to 0. Opacity comes from the alpha of
        /// baseColorFactor, and metallic and roughness are clamped to 0..1.
        /// </summary>
        private void MaterialAlpha(int mi, RawMesh m)
        {
            List<object> mats = Lst(Get(J, "materials"));
            if (mi < 0 || mi >= mats.Count) return;
            Dictionary<string, object> mat = Obj(mats[mi]);
            string am = (string)Get(mat, "alphaMode");
            m.AlphaMode = am == "BLEND" ? 2 : am == "MASK" ? 1 : 0;
            object ac = Get(mat, "alphaCutoff");
            if (ac != null) m.AlphaCut = D(ac);
            double[] f = Arr(Get(Obj(Get(mat, "pbrMetallicRoughness")), "baseColorFactor"), 4, null);
            if (f != null) m.Opacity = Math.Max(0, Math.Min(1, f[3]));
            Dictionary<string, object> pbr = Obj(Get(mat, "pbrMetallicRoughness"));
            object met = Get(pbr, "metallicFactor"), rou = Get(pbr, "roughnessFactor");
            if (met != null) m.Metallic = Math.Max(0, Math.Min(1, D(met)));
            if (rou != null) m.Roughness = Math.Max(0, Math.Min(1, D(rou)));
            double[] em = Arr(Get(mat, "emissiveFactor"), 3, null);
            if (em != null && (em[0] > 0 || em[1] > 0 || em[2] > 0))
            {
                // The strongest component becomes the strength (at least 1), and the colour is the
                // factor divided by it. For example, (2,1,0) gives strength 2, and (1,0.5,0) after
                // Srgb gives the colour (255,186,0).
                double emax = Math.Max(em[0], Math.Max(em[1], em[2]));
                m.EmissiveStrength = Math.Max(1, emax);
                m.Emissive = ColorOf(Srgb(em[0] / m.EmissiveStrength), Srgb(em[1] / m.EmissiveStrength), Srgb(em[2] / m.EmissiveStrength));
            }
            Dictionary<string, object> nt = Obj(Get(mat, "normalTexture"));
            if (nt != null)
            {
                List<object> texs = Lst(Get(J, "textures"));
                int ti = GetInt(nt, "index", -1);
                if (ti >= 0 && ti < texs.Count)
                {
                    object so = Get(Obj(texs[ti]), "source");
                    // The normal map uses the same image cache as the colour texture.
                    if (so != null) m.NormalTex = ImageB64Of(Convert.ToInt32(so, Inv));
                }
            }
        }

        private int MaterialColor(int mi)
        {
            List<object> mats = Lst(Get(J, "materials"));
            if (mi < 0 || mi >= mats.Count) return 0;
            Dictionary<string, object> pbr = Obj(Get(Obj(mats[mi]), "pbrMetallicRoughness"));
            double[] f = Arr(Get(pbr, "baseColorFactor"), 4, null);
            // A material without a PBR block gives 0, which later becomes the default grey. A PBR
            // block without a factor means white.
            if (f == null) return pbr == null ? 0 : ColorOf(1, 1, 1); // base bianca
            // Factors are linear and converted for display. For example, 0.5 becomes 186.
            return ColorOf(Srgb(f[0]), Srgb(f[1]), Srgb(f[2]));
        }
    }

    // ===== FBX sorgente =====
    private class FNode
    {
        /// <summary>
        /// Record name as stored in the file.
        /// </summary>
        public string Name;
        /// <summary>
        /// Property values: integers widened to long, floats to double, typed arrays, strings and
        /// raw byte arrays.
        /// </summary>
        public List<object> P = new List<object>();
        public List<FNode> Kids = new List<FNode>();
        /// <summary>
        /// Returns the first child with that name, or null.
        /// </summary>
        public FNode Kid(string n) { foreach (FNode k in Kids) if (k.Name == n) return k; return null; }
    }

    /// <summary>
    /// Collects expressions from both VRM extension layouts as name to (morph target name, weight)
    /// lists. Binds are resolved to target names through mesh extras.targetNames, and binds that do
    /// not resolve are dropped. Returns null when nothing was found, so Finish skips expressions.
    /// </summary>
    private static Dictionary<string, List<KeyValuePair<string, double>>> ReadVrmExpressions(Dictionary<string,object> J)
    {
        Dictionary<string, object> extO = Obj(Get(J, "extensions"));
        if (extO == null) return null;
        List<object> meshes = Lst(Get(J, "meshes"));
        List<object> nodes = Lst(Get(J, "nodes"));
        Dictionary<string, List<KeyValuePair<string, double>>> res = new Dictionary<string, List<KeyValuePair<string, double>>>();
        // Resolves a mesh index and a target index to the target's name, or null when either is
        // out of range.
        Func<int,int,string> refOf = delegate(int mesh, int ti)
        {
            if (mesh < 0 || mesh >= meshes.Count) return null;
            List<object> tn = Lst(Get(Obj(Get(Obj(meshes[mesh]), "extras")), "targetNames"));
            return ti >= 0 && ti < tn.Count ? (string)tn[ti] : null;
        };
        // VRM 1.0: VRMC_vrm.expressions. I binds puntano a un nodo; il mesh è quello del nodo.
        Dictionary<string, object> v1 = Obj(Get(extO, "VRMC_vrm"));
        if (v1 != null)
        {
            Dictionary<string, object> exprs = Obj(Get(v1, "expressions"));
            List<KeyValuePair<string, object>> all = new List<KeyValuePair<string, object>>();
            foreach (string sec in new string[] { "preset", "custom" })
            {
                Dictionary<string, object> g = Obj(Get(exprs, sec));
                // Preset expressions are listed before custom ones. A later entry with the same
                // key replaces the earlier result.
                if (g != null) foreach (KeyValuePair<string, object> kv in g) all.Add(kv);
            }
            foreach (KeyValuePair<string, object> kv in all)
            {
                List<KeyValuePair<string, double>> targets = new List<KeyValuePair<string, double>>();
                foreach (object bo in Lst(Get(Obj(kv.Value), "morphTargetBinds")))
                {
                    Dictionary<string, object> b = Obj(bo);
                    int ni = GetInt(b, "node", -1);
                    if (ni < 0 || ni >= nodes.Count) continue;
                    int mesh = GetInt(Obj(nodes[ni]), "mesh", -1);
                    string r = refOf(mesh, GetInt(b, "index", -1));
                    if (r == null) continue;
                    // A missing weight means 1.
                    targets.Add(new KeyValuePair<string, double>(r, Convert.ToDouble(Get(b, "weight") ?? 1.0, Inv)));
                }
                if (targets.Count > 0) res[kv.Key] = targets;
            }
        }
        // VRM 0.x: extensions.VRM.blendShapeMaster.blendShapeGroups, weight 0-100
        Dictionary<string, object> v0 = Obj(Get(extO, "VRM"));
        if (v0 != null)
        {
            Dictionary<string, object> master = Obj(Get(v0, "blendShapeMaster"));
            foreach (object go in Lst(Get(master, "blendShapeGroups")))
            {
                Dictionary<string, object> g = Obj(go);
                string pre = (string)Get(g, "presetName");
                // A preset name, lowered, is used unless it is empty or "unknown". Otherwise the
                // group's own name is used. Entries from this layout replace same-named entries
                // from the other.
                string nm = !string.IsNullOrEmpty(pre) && pre != "unknown" ? pre.ToLowerInvariant() : (string)Get(g, "name");
                if (string.IsNullOrEmpty(nm)) continue;
                List<KeyValuePair<string, double>> targets = new List<KeyValuePair<string, double>>();
                foreach (object bo in Lst(Get(g, "binds")))
                {
                    Dictionary<string, object> b = Obj(bo);
                    int mesh = GetInt(b, "mesh", -1);
                    string r = refOf(mesh, GetInt(b, "index", -1));
                    if (r == null) continue;
                    // Weights here run from 0 to 100 and are divided by 100. A missing weight
                    // means a full 100.
                    targets.Add(new KeyValuePair<string, double>(r, Convert.ToDouble(Get(b, "weight") ?? 100.0, Inv) / 100.0));
                }
                if (targets.Count > 0) res[nm] = targets;
            }
        }
        return res.Count > 0 ? res : null;
    }

    /// <summary>
    /// Reads one node record: end offset, property count, property byte length, name length, name,
    /// properties, then nested records up to the end offset. The header fields are 64-bit or 32-bit
    /// depending on 'wide'.
    /// </summary>
    private static FNode ReadFbxNode(BinaryReader r, bool wide)
    {
        long end = (long)(wide ? r.ReadUInt64() : r.ReadUInt32());
        long nump = (long)(wide ? r.ReadUInt64() : r.ReadUInt32());
        long plen = (long)(wide ? r.ReadUInt64() : r.ReadUInt32());
        int nl = r.ReadByte();
        // A record whose end offset is zero is the null record that closes a list.
        if (end == 0) return null;
        FNode n = new FNode();
        n.Name = Encoding.ASCII.GetString(r.ReadBytes(nl));
        long pend = r.BaseStream.Position + plen;
        for (long i = 0; i < nump; i++)
        {
            char t = (char)r.ReadByte();
            switch (t)
            {
                case 'Y': n.P.Add((long)r.ReadInt16()); break;
                case 'C': n.P.Add((long)r.ReadByte()); break;
                case 'I': n.P.Add((long)r.ReadInt32()); break;
                case 'L': n.P.Add(r.ReadInt64()); break;
                case 'F': n.P.Add((double)r.ReadSingle()); break;
                case 'D': n.P.Add(r.ReadDouble()); break;
                case 'd': case 'f': case 'i': case 'l': case 'b':
                {
                    // Array properties start with an element count, an encoding flag and a stored
                    // length. Flag 1 means the bytes are compressed.
                    int cnt = r.ReadInt32(), enc = r.ReadInt32(), clen = r.ReadInt32();
                    byte[] bytes = r.ReadBytes(clen);
                    if (enc == 1)
                        using (MemoryStream ms = new MemoryStream(bytes, 2, bytes.Length - 2))
                        using (DeflateStream ds = new DeflateStream(ms, CompressionMode.Decompress))
                        using (MemoryStream o = new MemoryStream()) { ds.CopyTo(o); bytes = o.ToArray(); }
                    if (t == 'd') { double[] a = new double[cnt]; for (int k = 0; k < cnt; k++) a[k] = BitConverter.ToDouble(bytes, k * 8); n.P.Add(a); }
                    else if (t == 'f') { double[] a = new double[cnt]; for (int k = 0; k < cnt; k++) a[k] = BitConverter.ToSingle(bytes, k * 4); n.P.Add(a); }
                    else if (t == 'i') { int[] a = new int[cnt]; for (int k = 0; k < cnt; k++) a[k] = BitConverter.ToInt32(bytes, k * 4); n.P.Add(a); }
                    else if (t == 'l') { long[] a = new long[cnt]; for (int k = 0; k < cnt; k++) a[k] = BitConverter.ToInt64(bytes, k * 8); n.P.Add(a); }
                    else n.P.Add(bytes);
                    break;
                }
                // Strings are UTF-8 and can hold two names joined by a NUL, which FbxName cuts at.
                case 'S': { int l = r.ReadInt32(); n.P.Add(Encoding.UTF8.GetString(r.ReadBytes(l))); break; }
                case 'R': { int l = r.ReadInt32(); n.P.Add(r.ReadBytes(l)); break; }
                // An unknown type code aborts the whole file, because the length of the data that
                // follows cannot be known.
                default: throw new InvalidDataException("FBX: tipo di dato sconosciuto.");
            }
        }
        // Seeking to the end of the property list keeps the reader aligned even if fewer bytes
        // were consumed.
        r.BaseStream.Position = pend;
        while (r.BaseStream.Position < end)
        {
            FNode c = ReadFbxNode(r, wide);
            if (c == null) break; // sentinella del blocco
            n.Kids.Add(c);
        }
        // Seeking to the record's end offset skips anything left unread.
        r.BaseStream.Position = end;
        return n;
    }

    /// <summary>
    /// Keeps the text before the first NUL. Non-string values give an empty string.
    /// </summary>
    private static string FbxName(object o) { string s = o as string; if (s == null) return ""; int z = s.IndexOf('\0'); return z < 0 ? s : s.Substring(0, z); }
    /// <summary>
    /// Objects without a leading integer property get id 0, the same value the connection code uses
    /// for the root.
    /// </summary>
    private static long FbxId(FNode n) { return n.P.Count > 0 && n.P[0] is long ? (long)n.P[0] : 0; }
    /// <summary>
    /// Returns the first "P" entry with that name, taking values 4 to 6 as the vector. Otherwise it
    /// returns the default.
    /// </summary>
    private static double[] FbxVec(FNode props, string name, double[] def)
    {
        if (props == null) return def;
        foreach (FNode q in props.Kids)
            if (q.Name == "P" && q.P.Count >= 7 && (q.P[0] as string) == name)
                return new double[] { Convert.ToDouble(q.P[4], Inv), Convert.ToDouble(q.P[5], Inv), Convert.ToDouble(q.P[6], Inv) };
        return def;
    }
    private static double[] Rot(double[] deg)
    {
        // The angles are in degrees. Each matrix below is column-major. For example, (0,0,90)
        // makes Rzm map the X axis to (0,1,0).
        double rx = deg[0] * Math.PI / 180, ry = deg[1] * Math.PI / 180, rz = deg[2] * Math.PI / 180;
        double[] Rxm = new double[] { 1, 0, 0, 0, 0, Math.Cos(rx), Math.Sin(rx), 0, 0, -Math.Sin(rx), Math.Cos(rx), 0, 0, 0, 0, 1 };
        double[] Rym = new double[] { Math.Cos(ry), 0, -Math.Sin(ry), 0, 0, 1, 0, 0, Math.Sin(ry), 0, Math.Cos(ry), 0, 0, 0, 0, 1 };
        double[] Rzm = new double[] { Math.Cos(rz), Math.Sin(rz), 0, 0, -Math.Sin(rz), Math.Cos(rz), 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
        // ordine XYZ: prima X, poi Y, poi Z (vettore-colonna)
        return Mul(Rzm, Mul(Rym, Rxm));
    }
    private static bool AnySkin(List<RawMesh> l) { foreach (RawMesh m in l) if (m.SkJ != null) return true; return false; }

    /// <summary>
    /// Parses a binary FBX into parts. Objects are indexed by id, and connections link geometry to
    /// models, materials and textures, and skin clusters to bone models. Vertices are baked with
    /// their model's world matrix, converted from Z-up when needed and given up to four normalised
    /// bone weights. Bones are built parent-first from cluster bind matrices and stored in
    /// PendingRig when any part is skinned.
    /// </summary>
    private static List<RawMesh> ReadFbx(string path, ref string note)
    {
        byte[] data = File.ReadAllBytes(path);
        if (data.Length < 27 || Encoding.ASCII.GetString(data, 0, 20) != "Kaydara FBX Binary  ")
            throw new InvalidDataException("Questo FBX è in formato testo, non supportato. Riesportalo come FBX binario (è l'opzione normale).");
        uint fver = BitConverter.ToUInt32(data, 23);
        bool wide = fver >= 7500;

        List<FNode> topNodes = new List<FNode>();
        using (BinaryReader rd = new BinaryReader(new MemoryStream(data)))
        {
            rd.BaseStream.Position = 27;
            while (rd.BaseStream.Position < data.Length - 40)
            {
                FNode nd = ReadFbxNode(rd, wide);
                if (nd == null) break;
                topNodes.Add(nd);
            }
        }
        FNode objects = null, conns = null, global = null;
        foreach (FNode w in topNodes)
        {
            if (w.Name == "Objects") objects = w;
            else if (w.Name == "Connections") conns = w;
            else if (w.Name == "GlobalSettings") global = w;
        }
        if (objects == null) throw new InvalidDataException("FBX senza oggetti.");

        // Read from the "UpAxis" property. Only the value 2 changes anything.
        int upAxis = 1; // 1 = Y, 2 = Z
        if (global != null)
        {
            FNode ps = global.Kid("Properties70");
            if (ps != null) foreach (FNode p in ps.Kids) if (p.Name == "P" && p.P.Count >= 5 && (p.P[0] as string) == "UpAxis") upAxis = Convert.ToInt32(p.P[4], Inv);
        }

        Dictionary<long, FNode> models = new Dictionary<long, FNode>();
        Dictionary<long, FNode> geoms = new Dictionary<long, FNode>();
        Dictionary<long, FNode> mats = new Dictionary<long, FNode>();
        foreach (FNode o in objects.Kids)
        {
            long id = FbxId(o);
            if (o.Name == "Model") models[id] = o;
            else if (o.Name == "Geometry") geoms[id] = o;
            else if (o.Name == "Material") mats[id] = o;
        }
        Dictionary<long, FNode> textures = new Dictionary<long, FNode>();
        Dictionary<long, FNode> videos = new Dictionary<long, FNode>();
        Dictionary<long, long> texVideo = new Dictionary<long, long>();
        foreach (FNode o in objects.Kids)
        {
            long id = FbxId(o);
            if (o.Name == "Texture") textures[id] = o;
            else if (o.Name == "Video") videos[id] = o;
        }
        string fbxDir = Path.GetDirectoryName(path);
        Dictionary<long, string> fbxTexCache = new Dictionary<long, string>();
        // Resolves and caches a texture's image. Embedded bytes on the linked Video are tried
        // first, then the file names stored on the texture and the video.
        Func<long, string> FbxTexB64 = delegate(long tid)
        {
            string cached;
            if (fbxTexCache.TryGetValue(tid, out cached)) return cached;
            string res = null;
            // il contenuto incorporato sta sul Video, non sulla Texture
            long vid;
            FNode vn = texVideo.TryGetValue(tid, out vid) ? videos[vid] : null;
            if (vn != null)
            {
                FNode cnt = vn.Kid("Content");
                if (cnt != null && cnt.P.Count > 0 && cnt.P[0] is byte[] && ((byte[])cnt.P[0]).Length > 0)
                    res = ImageB64((byte[])cnt.P[0]);
            }
            if (res == null)
            {
                List<string> names = new List<string>();
                FNode t = textures[tid];
                foreach (string key in new string[] { "FileName", "RelativeFilename" })
                {
                    FNode a = t.Kid(key);
                    if (a != null && a.P.Count > 0 && a.P[0] is string) names.Add((string)a.P[0]);
                    if (vn != null)
                    {
                        FNode b = vn.Kid(key);
                        if (b != null && b.P.Count > 0 && b.P[0] is string) names.Add((string)b.P[0]);
                    }
                }
                foreach (string nm in names)
                {
                    if (string.IsNullOrEmpty(nm)) continue;
                    // Example for "textures/skin.png": the name as written, then the FBX folder
                    // plus "textures/skin.png", then the FBX folder plus "skin.png".
                    foreach (string cand in new string[] { nm, Path.Combine(fbxDir, nm), Path.Combine(fbxDir, Path.GetFileName(nm.Replace('/', Path.DirectorySeparatorChar))) })
                    {
                        try { res = ImageFileB64(cand); } catch { }
                        if (res != null) break;
                    }
                    if (res != null) break;
                }
            }
            fbxTexCache[tid] = res;
            return res;
        };
        Dictionary<long, FNode> skins = new Dictionary<long, FNode>(); // Deformer Skin
        Dictionary<long, FNode> fbxclusters = new Dictionary<long, FNode>(); // Deformer Cluster
        Dictionary<long, long> clusterToModel = new Dictionary<long, long>(); // Cluster -> Model dell'osso
        Dictionary<long, long> clusterToSkin = new Dictionary<long, long>();
        Dictionary<long, long> skinToGeom = new Dictionary<long, long>();
        foreach (FNode o in objects.Kids)
        {
            if (o.Name != "Deformer") continue;
            long id = FbxId(o);
            // The deformer subtype is the third property, and only Skin and Cluster are kept.
            string stype = o.P.Count > 2 ? o.P[2] as string : null;
            if (stype == "Skin") skins[id] = o;
            else if (stype == "Cluster") fbxclusters[id] = o;
        }
        Dictionary<long, long> parentOf = new Dictionary<long, long>(); // Model -> Model padre (0 = radice)
        Dictionary<long, long> geomModel = new Dictionary<long, long>(); // Geometry -> Model
        Dictionary<long, long> matOf = new Dictionary<long, long>(); // Model -> Material
        Dictionary<long, long> diffOf = new Dictionary<long, long>(); // Material -> Texture
        if (conns != null)
            foreach (FNode c in conns.Kids)
            {
                if (c.Name != "C" || c.P.Count < 3 || !(c.P[1] is long) || !(c.P[2] is long)) continue;
                long child = (long)c.P[1], par = (long)c.P[2];
                // A bone's model is connected as a child of its cluster, so this direction is
                // checked before the general model-parent rule further down.
                if (fbxclusters.ContainsKey(par) && models.ContainsKey(child)) { clusterToModel[par] = child; continue; }
                if (skins.ContainsKey(par) && fbxclusters.ContainsKey(child)) { clusterToSkin[child] = par; continue; }
                if (geoms.ContainsKey(par) && skins.ContainsKey(child)) { skinToGeom[child] = par; continue; }
                if (models.ContainsKey(child) && (models.ContainsKey(par) || par == 0)) parentOf[child] = par;
                else if (geoms.ContainsKey(child) && models.ContainsKey(par)) geomModel[child] = par;
                else if (mats.ContainsKey(child) && models.ContainsKey(par)) matOf[par] = child;
                // vince la texture collegata al campo diffuso o base; altrimenti la prima trovata
                else if (textures.ContainsKey(child) && mats.ContainsKey(par))
                {
                    string fld = c.P.Count > 3 ? c.P[3] as string : null;
                    if (fld != null && (fld.IndexOf("Diffuse", StringComparison.OrdinalIgnoreCase) >= 0 || fld.IndexOf("Base", StringComparison.OrdinalIgnoreCase) >= 0) || !diffOf.ContainsKey(par)) diffOf[par] = child;
                }
                else if (videos.ContainsKey(child) && textures.ContainsKey(par)) texVideo[par] = child;
            }

        Dictionary<long, int> boneIndex = new Dictionary<long, int>();
        List<RawBone> boneList = new List<RawBone>();
        Dictionary<long, double[]> boneBind = new Dictionary<long, double[]>();
        Dictionary<long, List<long>> geomClusters = new Dictionary<long, List<long>>();
        Dictionary<long, double[]> geomMesh = new Dictionary<long, double[]>();
        // Each cluster is kept only when it leads, through its skin, to a geometry. TransformLink
        // gives the bone's bind-time world matrix, and the first Transform found per geometry is
        // only shown in debug output.
        foreach (KeyValuePair<long, FNode> kv in fbxclusters)
        {
            long skinId, bid;
            if (!clusterToSkin.TryGetValue(kv.Key, out skinId) || !clusterToModel.TryGetValue(kv.Key, out bid)) continue;
            long gid;
            if (!skinToGeom.TryGetValue(skinId, out gid)) continue;
            List<long> g2;
            if (!geomClusters.TryGetValue(gid, out g2)) { g2 = new List<long>(); geomClusters[gid] = g2; }
            g2.Add(kv.Key);
            FNode tl = kv.Value.Kid("TransformLink"), tr2 = kv.Value.Kid("Transform");
            if (tl != null && tl.P.Count > 0 && tl.P[0] is double[] && ((double[])tl.P[0]).Length == 16) boneBind[bid] = (double[])tl.P[0];
            if (tr2 != null && tr2.P.Count > 0 && tr2.P[0] is double[] && ((double[])tr2.P[0]).Length == 16 && !geomMesh.ContainsKey(gid)) geomMesh[gid] = (double[])tr2.P[0];
        }

        // matrice mondo di un Model (traslazione, pre-rotazione, rotazione, scala)
        Dictionary<long, double[]> worldCache = new Dictionary<long, double[]>();
        Func<long, double[]> world = null;
        // Recursive and cached. Only translation, pre-rotation, rotation and scale enter the
        // matrix, in the same order as compose in ReadFbxAnimations.
        world = delegate(long id)
        {
            double[] cached;
            if (worldCache.TryGetValue(id, out cached)) return cached;
            FNode md;
            if (!models.TryGetValue(id, out md)) return Ident;
            FNode ps = md.Kid("Properties70");
            double[] T = FbxVec(ps, "Lcl Translation", new double[] { 0, 0, 0 });
            double[] R = FbxVec(ps, "Lcl Rotation", new double[] { 0, 0, 0 });
            double[] S = FbxVec(ps, "Lcl Scaling", new double[] { 1, 1, 1 });
            double[] pre = FbxVec(ps, "PreRotation", new double[] { 0, 0, 0 });
            double[] m = new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
            m[12] = T[0]; m[13] = T[1]; m[14] = T[2];
            double[] lcl = Mul(m, Mul(Rot(pre), Mul(Rot(R), new double[] { S[0], 0, 0, 0, 0, S[1], 0, 0, 0, 0, S[2], 0, 0, 0, 0, 1 })));
            long parent;
            double[] res = parentOf.TryGetValue(id, out parent) && parent != 0 && parent != id ? Mul(world(parent), lcl) : lcl;
            worldCache[id] = res;
            return res;
        };
        // asse Z in alto: le ossa vengono riportate a Y in alto
        double[] cvt = upAxis == 2 ? new double[] { 1, 0, 0, 0, 0, 0, -1, 0, 0, 1, 0, 0, 0, 0, 0, 1 } : Ident;
        Func<long, int> boneFor = null;
        // Creates the parent first, so a parent always has a lower index than its child. Every
        // model ancestor becomes a bone even when no cluster uses it. The bind matrix falls back
        // to the model's world matrix.
        boneFor = delegate(long id)
        {
            int existing;
            if (boneIndex.TryGetValue(id, out existing)) return existing;
            FNode md;
            if (!models.TryGetValue(id, out md)) return -1;
            long par;
            int pi = -1;
            if (parentOf.TryGetValue(id, out par) && par != 0 && par != id && models.ContainsKey(par)) pi = boneFor(par);
            double[] bindW;
            if (!boneBind.TryGetValue(id, out bindW)) bindW = world(id);
            int idx = boneList.Count;
            boneIndex[id] = idx;
            boneList.Add(new RawBone { Name = FbxName(md.P.Count > 1 ? md.P[1] : null), Parent = pi, World = Mul(cvt, bindW) });
            return idx;
        };
        foreach (KeyValuePair<long, List<long>> kv in geomClusters)
        {
            foreach (long cid in kv.Value)
            {
                long bid;
                if (!clusterToModel.TryGetValue(cid, out bid)) continue;
                if (!boneIndex.ContainsKey(bid)) boneFor(bid);
            }
        }
        // Setting this environment variable to "1" prints cluster counts, a few bone bind matrices
        // and mesh world matrices to the console.
        if (Environment.GetEnvironmentVariable("NICE_DEBUG_FBX") == "1")
        {
            foreach (KeyValuePair<long, List<long>> kv in geomClusters)
            {
                double[] bm; System.Console.WriteLine("geom " + kv.Key + " cluster " + kv.Value.Count + " bindMesh=" + (geomMesh.TryGetValue(kv.Key, out bm) ? string.Join(",", Array.ConvertAll(bm, v => v.ToString("0.###"))) : "nessuno"));
            }
            int bc = 0; foreach (KeyValuePair<long, int> kv in boneIndex) { if (bc++ > 3) break; double[] bm; System.Console.WriteLine("osso " + boneList[kv.Value].Name + " bind=" + (boneBind.TryGetValue(kv.Key, out bm) ? string.Join(",", Array.ConvertAll(bm, v => v.ToString("0.###"))) : "da modello")); }
            foreach (KeyValuePair<long, FNode> kv in geoms) { long om; if (geomModel.TryGetValue(kv.Key, out om)) System.Console.WriteLine("mesh " + FbxName(models[om].P.Count > 1 ? models[om].P[1] : null) + " world=" + string.Join(",", Array.ConvertAll(world(om), v => v.ToString("0.###")))); }
        }

        List<RawMesh> r = new List<RawMesh>();
        foreach (KeyValuePair<long, FNode> kv in geoms)
        {
            FNode g = kv.Value;
            FNode vz = g.Kid("Vertices"), pv = g.Kid("PolygonVertexIndex");
            if (vz == null || pv == null || vz.P.Count == 0 || pv.P.Count == 0) continue;
            double[] vert = vz.P[0] as double[];
            int[] pvi = pv.P[0] as int[];
            // Geometries without double vertices and integer polygon indices are skipped.
            if (vert == null || pvi == null) continue;

            double[] xf = Ident;
            int col = 0;
            string texData = null;
            string nm = FbxName(g.P.Count > 1 ? g.P[1] : null);
            long mid;
            if (geomModel.TryGetValue(kv.Key, out mid))
            {
                // A geometry linked to a model takes that model's world matrix, name and material
                // colour and texture. DiffuseColor is used with no gamma conversion.
                xf = world(mid);
                nm = FbxName(models[mid].P.Count > 1 ? models[mid].P[1] : null);
                long mat;
                FNode mn;
                if (matOf.TryGetValue(mid, out mat) && mats.TryGetValue(mat, out mn))
                {
                    double[] d = FbxVec(mn.Kid("Properties70"), "DiffuseColor", null);
                    if (d != null) col = ColorOf(d[0], d[1], d[2]);
                    long tx;
                    if (diffOf.TryGetValue(mat, out tx)) texData = FbxTexB64(tx);
                }
            }
            RawMesh m = new RawMesh { Name = nm, Color = col };
            for (int i = 0; i + 2 < vert.Length; i += 3)
            {
                V3 p = Apply(xf, new V3(vert[i], vert[i + 1], vert[i + 2]));
                // Converts Z-up to Y-up after the world transform, matching cvt on the bones.
                if (upAxis == 2) p = new V3(p.X, p.Z, -p.Y);
                m.V.Add(p);
            }
            List<long> clusters = null;
            if (geomClusters.TryGetValue(kv.Key, out clusters))
            {
                int nv = vert.Length / 3;
                List<KeyValuePair<int, double>>[] infl = new List<KeyValuePair<int, double>>[nv];
                foreach (long cid in clusters)
                {
                    long mid2;
                    if (!clusterToModel.TryGetValue(cid, out mid2) || !boneIndex.ContainsKey(mid2)) continue;
                    int j = boneIndex[mid2];
                    FNode ix = fbxclusters[cid].Kid("Indexes"), wt = fbxclusters[cid].Kid("Weights");
                    int[] idx2 = ix != null && ix.P.Count > 0 ? ix.P[0] as int[] : null;
                    double[] wts = wt != null && wt.P.Count > 0 ? wt.P[0] as double[] : null;
                    if (idx2 == null || wts == null) continue;
                    for (int k = 0; k < idx2.Length && k < wts.Length; k++)
                    {
                        int vi = idx2[k];
                        // Invalid vertex indices and non-positive weights are ignored.
                        if (vi < 0 || vi >= nv || wts[k] <= 0) continue;
                        if (infl[vi] == null) infl[vi] = new List<KeyValuePair<int, double>>();
                        infl[vi].Add(new KeyValuePair<int, double>(j, wts[k]));
                    }
                }
                m.SkJ = new int[nv * 4];
                m.SkW = new double[nv * 4];
                for (int vi = 0; vi < nv; vi++)
                {
                    List<KeyValuePair<int, double>> lst = infl[vi];
                    // A vertex without influences is bound fully to bone 0.
                    if (lst == null || lst.Count == 0) { m.SkJ[vi * 4] = 0; m.SkW[vi * 4] = 1; continue; }
                    lst.Sort(delegate(KeyValuePair<int, double> a, KeyValuePair<int, double> b) { return b.Value.CompareTo(a.Value); });
                    double sum = 0;
                    for (int k = 0; k < 4 && k < lst.Count; k++) sum += lst[k].Value;
                    // Keeps the four heaviest influences and rescales them to sum to 1. For
                    // example, 0.5, 0.3, 0.2, 0.1, 0.1 keeps the first four, sum 1.1, giving about
                    // 0.455, 0.273, 0.182 and 0.091.
                    for (int k = 0; k < 4 && k < lst.Count; k++) { m.SkJ[vi * 4 + k] = lst[k].Key; m.SkW[vi * 4 + k] = lst[k].Value / sum; }
                }
            }
            double[] uv = null;
            int[] uvIx = null;
            string mapping = "", fuv = null;
            FNode le = g.Kid("LayerElementUV");
            // UVs are read only when the material resolved a texture, because Finish would drop
            // them otherwise.
            if (texData != null && le != null)
            {
                FNode uvn = le.Kid("UV"), uvi = le.Kid("UVIndex"), mi = le.Kid("MappingInformationType");
                if (uvn != null && uvn.P.Count > 0) uv = uvn.P[0] as double[];
                if (uvi != null && uvi.P.Count > 0) uvIx = uvi.P[0] as int[];
                if (mi != null && mi.P.Count > 0) mapping = mi.P[0] as string ?? "";
                fuv = texData;
            }
            bool hasUv = uv != null && fuv != null;
            if (hasUv) { m.Tex = fuv; m.UVF = new List<double[]>(); }
            List<int> poly = new List<int>();
            int corner = 0;
            foreach (int v in pvi)
            {
                if (v < 0)
                {
                    // A negative entry marks the last corner of a polygon, and ~v recovers the
                    // index. For example, -3 gives 2.
                    poly.Add(~v);
                    m.F.Add(poly.ToArray());
                    if (hasUv)
                    {
                        double[] puv = new double[poly.Count * 2];
                        for (int k = 0; k < poly.Count; k++)
                        {
                            // Per-vertex mapping uses the vertex index. Otherwise the running
                            // corner count is used. For example, a triangle ending at corner 5
                            // uses corners 3, 4 and 5. UVIndex, when present, redirects to the UV
                            // array.
                            int u = (mapping == "ByVertice" || mapping == "ByVertex") ? poly[k] : (corner - poly.Count + 1 + k);
                            int ix = uvIx != null && u < uvIx.Length ? uvIx[u] : u;
                            // V is flipped to match the OBJ reader. An index outside the UV array
                            // leaves (0,0).
                            if (ix * 2 + 1 < uv.Length) { puv[k * 2] = uv[ix * 2]; puv[k * 2 + 1] = 1 - uv[ix * 2 + 1]; }
                        }
                        m.UVF.Add(puv);
                    }
                    poly.Clear();
                }
                else poly.Add(v);
                // Counts every polygon corner in file order, including the closing one.
                corner++;
            }
            r.Add(m);
        }
        if (r.Count == 0) throw new InvalidDataException("L'FBX non contiene mesh.");
        // The rig is kept only when a part actually carries skin weights, because Finish treats
        // only such parts as rigged.
        if (boneList.Count > 0 && AnySkin(r))
        {
            PendingRig = boneList;
            note = (note.Length > 0 ? note + ". " : "") + boneList.Count + " ossa importate";
        }
        return r;
    }

    // ===== file BLEND via Blender (esportazione glTF in un file temporaneo) =====
    private static string FindBlender()
    {
        // Cartella "Blender Foundation" sotto i Program Files (con tutte le versioni installate)
        List<string> roots = new List<string>();
        // Looks in the Blender install folder under the program-files and local-app-data roots.
        // Among version subfolders that contain blender.exe, the one whose folder name sorts
        // highest wins.
        foreach (string env in new string[] { Environment.GetEnvironmentVariable("ProgramFiles"), Environment.GetEnvironmentVariable("ProgramFiles(x86)"), Environment.GetEnvironmentVariable("LOCALAPPDATA") })
            if (!string.IsNullOrEmpty(env)) roots.Add(Path.Combine(env, "Blender Foundation"));
        string best = null;
        foreach (string root in roots)
        {
            if (!Directory.Exists(root)) continue;
            foreach (string ver in Directory.GetDirectories(root))
            {
                string exe = Path.Combine(ver, "blender.exe");
                if (File.Exists(exe) && (best == null || string.Compare(ver, Path.GetDirectoryName(best), StringComparison.OrdinalIgnoreCase) > 0)) best = exe;
            }
        }
        if (best != null) return best;
        // Oppure il PATH
        foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
            foreach (string name in new[] { "blender.exe", "blender" })
                try { string exe = Path.Combine(dir.Trim(), name); if (File.Exists(exe)) return exe; } catch { }
        return null;
    }

    private static List<RawMesh> ReadBlend(string path, ref string note)
    {
        // Converts through Blender: it exports the .blend to a temporary GLB and reads that file
        // with the glTF reader. The temporary file is deleted in the finally block whether reading
        // succeeds or fails.
        string blender = FindBlender();
        if (blender == null)
            throw new InvalidDataException("I file .blend si aprono tramite Blender, che non risulta installato.\n\nIn alternativa, da Blender usa File > Esporta > glTF 2.0 (.glb) e apri quel file.");
        string tmp = Path.Combine(Path.GetTempPath(), "nice3d-" + Guid.NewGuid().ToString("N") + ".glb");
        try
        {
            // Blender passes arguments after "--" on to the script, so sys.argv[-1] is the
            // temporary file path given at the end of the command line.
            string script = "import bpy, sys; bpy.ops.export_scene.gltf(filepath=sys.argv[-1], export_format='GLB', export_apply=True)";
            var psi = new System.Diagnostics.ProcessStartInfo(blender, "--factory-startup -b \"" + path + "\" --python-expr \"" + script + "\" -- \"" + tmp + "\"");
            psi.UseShellExecute = false; psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
            using (var p = System.Diagnostics.Process.Start(psi))
            {
                p.OutputDataReceived += delegate { };
                // Both output streams are read and discarded in the background. Otherwise Blender
                // could block once the pipe buffer fills.
                p.BeginOutputReadLine();
                p.ErrorDataReceived += delegate { };
                p.BeginErrorReadLine();
                var sw = System.Diagnostics.Stopwatch.StartNew();
                long lastSize = -1; int stable = 0;
                while (!p.WaitForExit(500))
                {
                    // il file compare prima che tutti gli oggetti siano stati scritti:
                    // si aspetta finché la dimensione non si ferma.
                    if (System.IO.File.Exists(tmp))
                    {
                        long sz = new System.IO.FileInfo(tmp).Length;
                        // Sizes are compared every half second. Eight unchanged readings in a row,
                        // about four seconds, count as a finished export, and Blender is stopped
                        // even if it has not exited.
                        if (sz > 0 && sz == lastSize) stable++; else { stable = 0; lastSize = sz; }
                        if (stable >= 8) { try { p.Kill(); } catch { } break; }
                    }
                    // Past two minutes Blender is stopped and the import fails.
                    if (sw.ElapsedMilliseconds > 120000) { try { p.Kill(); } catch { } throw new InvalidDataException("Blender non ha finito la conversione entro 2 minuti."); }
                }
            }
            // A process that exited without writing the file means the conversion failed.
            if (!File.Exists(tmp)) throw new InvalidDataException("Blender non è riuscito a convertire il file.");
            return ReadGltf(tmp, ref note);
        }
        finally { try { File.Delete(tmp); } catch { } }
    }

    // ===== file glTF / GLB =====
    private static Gltf OpenGltf(string path)
    {
        // Builds a Gltf from a GLB container or a plain JSON file. It loads every declared buffer:
        // the GLB binary chunk, inline base64 data or files inside the model folder.
        byte[] data = File.ReadAllBytes(path);
        Gltf G = new Gltf { BaseDir = Path.GetDirectoryName(path) };
        byte[] bin = null;
        string json;
        if (data.Length >= 12 && data[0] == (byte)'g' && data[1] == (byte)'l' && data[2] == (byte)'T' && data[3] == (byte)'F')
        {
            json = null;
            int pos = 12;
            // Each chunk has a 4-byte length and a 4-byte type, then data padded to 4 bytes. For
            // example, a length of 13 advances 16. The first binary chunk is kept and later ones
            // are ignored.
            while (pos + 8 <= data.Length)
            {
                int len = (int)BitConverter.ToUInt32(data, pos);
                int type = (int)BitConverter.ToUInt32(data, pos + 4);
                pos += 8;
                if (pos + len > data.Length) break;
                if (type == 0x4E4F534A) json = Encoding.UTF8.GetString(data, pos, len); // JSON
                else if (type == 0x004E4942 && bin == null) { bin = new byte[len]; Buffer.BlockCopy(data, pos, bin, 0, len); } // BIN
                pos += (len + 3) & ~3;
            }
            if (json == null) throw new InvalidDataException("File GLB non valido.");
        }
        else json = Encoding.UTF8.GetString(data);
        // The serializer gives dictionaries for objects and object arrays for lists. The raised
        // limits let large or deeply nested files through.
        G.J = Obj(new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 200 }.DeserializeObject(json));
        if (G.J == null) throw new InvalidDataException("File glTF non valido.");
        foreach (object bo in Lst(Get(G.J, "buffers")))
        {
            string uri = (string)Get(Obj(bo), "uri");
            // A buffer without a uri refers to the GLB binary chunk, or to an empty array in a
            // plain glTF file.
            if (uri == null) G.Buf.Add(bin ?? new byte[0]);
            else if (uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            {
                int comma = uri.IndexOf(',');
                G.Buf.Add(Convert.FromBase64String(uri.Substring(comma + 1)));
            }
            else G.Buf.Add(File.ReadAllBytes(InModelDir(Path.GetDirectoryName(path), Uri.UnescapeDataString(uri))));
        }
        return G;
    }

    private static List<RawMesh> ReadGltf(string path, ref string note)
    {
        // Reads meshes, rig and VRM expressions from a glTF file. World matrices for all roots are
        // computed before any mesh is visited, because a skinned mesh can use joints from another
        // root's subtree. The rig is built after the visit because the visit is what picks
        // RigSkin.
        Gltf G = OpenGltf(path);
        List<object> scenes = Lst(Get(G.J, "scenes"));
        List<int> roots = new List<int>();
        if (scenes.Count > 0)
        {
            // The chosen scene index is clamped to the last scene.
            Dictionary<string, object> sc = Obj(scenes[Math.Min(scenes.Count - 1, GetInt(G.J, "scene", 0))]);
            foreach (object o in Lst(Get(sc, "nodes"))) roots.Add(Convert.ToInt32(o, Inv));
        }
        else
        {
            List<object> nodes = Lst(Get(G.J, "nodes"));
            HashSet<int> kids = new HashSet<int>();
            foreach (object o in nodes)
            {
                foreach (object c in Lst(Get(Obj(o), "children"))) kids.Add(Convert.ToInt32(c, Inv));
            }
            // With no scenes, every node that is not a child of another node is a root.
            for (int i = 0; i < nodes.Count; i++) if (!kids.Contains(i)) roots.Add(i);
        }
        foreach (int ri in roots)
        {
            G.ComputeWorlds(ri, Ident, 0);
        }
        foreach (int ri in roots)
        {
            G.Visit(ri, Ident);
        }
        if (G.RigSkin >= 0) PendingRig = G.BuildRig(G.RigSkin);
        // Errors in the expression data are ignored, so the model still loads without expressions.
        try { PendingExpr = ReadVrmExpressions(G.J); } catch { PendingExpr = null; }
        // Files that have meshes but no nodes get every mesh emitted untransformed.
        if (G.Out.Count == 0 && Lst(Get(G.J, "nodes")).Count == 0)
        {
            List<object> meshes = Lst(Get(G.J, "meshes"));
            for (int i = 0; i < meshes.Count; i++) G.EmitMesh(i, Ident, null);
        }
        if (G.Draco && G.Out.Count == 0) throw new InvalidDataException("Questo file usa la compressione Draco, che non è supportata. Riesportalo senza compressione.");
        // Some parts loaded and some were compressed, so the note reports the gap instead of
        // failing.
        if (G.Draco) note = "alcune parti con compressione Draco non sono state lette";
        return G.Out;
    }

    // ===== utilità condivise =====

    // percorso di un file collegato, risolto dentro la cartella del modello
    private static string InModelDir(string baseDir, string rel)
    {
        // Resolves a linked path against the model folder and rejects anything outside it. For
        // example, "tex/a.png" is accepted and "../a.png" throws.
        string root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
        string full = Path.GetFullPath(Path.Combine(root, rel));
        // The trailing separator makes a sibling folder such as "model2" fail the prefix test when
        // the root is "model".
        string prefix = root.EndsWith(Path.DirectorySeparatorChar.ToString()) ? root : root + Path.DirectorySeparatorChar;
        if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Il file collegato è fuori dalla cartella del modello: " + rel);
        return full;
    }

    private static double[] Mul(double[] a, double[] b)
    {
        double[] r = new double[16];
        for (int col = 0; col < 4; col++)
            for (int row = 0; row < 4; row++)
            {
                double s = 0;
                // Column-major product a * b. Applying the result to a point equals applying b
                // first, then a.
                for (int k = 0; k < 4; k++) s += a[k * 4 + row] * b[col * 4 + k];
                r[col * 4 + row] = s;
            }
        return r;
    }

    private static V3 ApplyDir(double[] m, V3 p)
    {
        // Uses only the 3x3 part, so it transforms directions without translation.
        return new V3(m[0] * p.X + m[4] * p.Y + m[8] * p.Z, m[1] * p.X + m[5] * p.Y + m[9] * p.Z, m[2] * p.X + m[6] * p.Y + m[10] * p.Z);
    }

    private static V3 Apply(double[] m, V3 p)
    {
        // Treats p as a point with w = 1, so the translation in m[12..14] is added.
        return new V3(m[0] * p.X + m[4] * p.Y + m[8] * p.Z + m[12], m[1] * p.X + m[5] * p.Y + m[9] * p.Z + m[13], m[2] * p.X + m[6] * p.Y + m[10] * p.Z + m[14]);
    }

    private static double[] Trs(double[] t, double[] q, double[] s)
    {
        // The quaternion is normalised first, and a zero quaternion is left as it is. Each
        // rotation column is multiplied by its scale, so the result is T * R * S.
        double x = q[0], y = q[1], z = q[2], w = q[3];
        double len = Math.Sqrt(x * x + y * y + z * z + w * w);
        if (len > 0) { x /= len; y /= len; z /= len; w /= len; }
        double[] m = new double[16];
        m[0] = (1 - 2 * (y * y + z * z)) * s[0]; m[1] = 2 * (x * y + z * w) * s[0]; m[2] = 2 * (x * z - y * w) * s[0];
        m[4] = 2 * (x * y - z * w) * s[1]; m[5] = (1 - 2 * (x * x + z * z)) * s[1]; m[6] = 2 * (y * z + x * w) * s[1];
        m[8] = 2 * (x * z + y * w) * s[2]; m[9] = 2 * (y * z - x * w) * s[2]; m[10] = (1 - 2 * (x * x + y * y)) * s[2];
        m[12] = t[0]; m[13] = t[1]; m[14] = t[2]; m[15] = 1;
        return m;
    }

    private static double[] Arr(object o, int n, double[] def) // valori numerici da un array JSON
    {
        System.Collections.IEnumerable e = o as System.Collections.IEnumerable;
        // Strings are enumerable too, so they are excluded to avoid reading characters as numbers.
        if (e == null || o is string) return def;
        List<double> l = new List<double>();
        foreach (object x in e) l.Add(D(x));
        // The count must match exactly. For example, a four-element array asked for three values
        // returns the default.
        return l.Count == n ? l.ToArray() : def;
    }

    private static Dictionary<string, object> Obj(object o) { return o as Dictionary<string, object>; }

    private static List<object> Lst(object o)
    {
        List<object> l = new List<object>();
        System.Collections.IEnumerable e = o as System.Collections.IEnumerable;
        // Null or non-list values give an empty list, so callers can loop without checking.
        if (e != null && !(o is string)) foreach (object x in e) l.Add(x);
        return l;
    }

    private static object Get(Dictionary<string, object> d, string k)
    {
        object v;
        // Safe on a null dictionary, which lets calls on Obj results be chained without checks.
        return d != null && d.TryGetValue(k, out v) ? v : null;
    }

    private static int GetInt(Dictionary<string, object> d, string k, int def)
    {
        object v = Get(d, k);
        // A missing key gives the default. A value that is present but not numeric throws.
        return v == null ? def : Convert.ToInt32(v, Inv);
    }
}
