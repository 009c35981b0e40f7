/*
 * Writes the visible scene objects as a Wavefront OBJ file plus a matching MTL file beside it, and
 * returns a short summary of how many objects and textures it wrote. For each object it builds
 * world-space vertices and smoothed normals, then emits v, vt, vn and f records. The running
 * vOff/vtOff/vnOff counters let every object's face indices point into the file-wide 1-based
 * lists. Material records are built in a parallel buffer, and any referenced texture is saved once
 * as a PNG. Both files are written only after the whole loop finishes.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

public static class ObjExport {
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Formats with at most seven decimals and a '.' separator whatever the user's locale, so 0.5
    /// gives "0.5" and 1.0 gives "1".
    /// </summary>
    static string F(double v) { return v.ToString("0.#######", Inv); }

    public static string Export(string path, SceneData sc) {
        string dir = Path.GetDirectoryName(path), baseName = Path.GetFileNameWithoutExtension(path);
        string mtlName = baseName + ".mtl";
        var obj = new StringBuilder();
        var mtl = new StringBuilder();
        obj.Append("# Nice 3D Maker\nmtllib " + mtlName + "\n");
        // OBJ indices start at 1 and run across all objects. After a mesh with 8 vertices, the
        // next object's vertex 0 is written as index 9.
        int vOff = 1, vtOff = 1, vnOff = 1, n = 0;
        var texMap = new Dictionary<string, string>();
        var names = new HashSet<string>();
        foreach (SceneObject o in sc.Objects) {
            if (o.Hidden) continue;
            Mesh m = Meshes.For(o);
            if (m.F.Length == 0) continue;
            bool rigged = Rig.IsRigged(o);
            n++;
            string mat = new string(o.Name.Select(ch => char.IsLetterOrDigit(ch) ? ch : '_').ToArray());
            // Object names become unique material and object names. Non-alphanumeric characters
            // turn into '_', so two objects named "Cube.1" become "Cube_1" and "Cube_1_2".
            var uniq = mat; int k = 2; while (!names.Add(uniq)) uniq = mat + "_" + k++; mat = uniq;
            var ev = new V3[m.V.Length];
            // Rigged meshes keep their stored vertex positions. All other meshes are moved into
            // world space with the object's transform.
            for (int i = 0; i < ev.Length; i++) ev[i] = rigged ? m.V[i] : Meshes.Transform(m.V[i], o);
            var nrm = new V3[ev.Length];
            // Each face is fanned into triangles from its first corner. The unnormalized cross
            // product is added to each triangle corner, so larger triangles weigh more in the
            // smoothed vertex normal.
            foreach (Face f in m.F)
                for (int t = 1; t + 1 < f.I.Length; t++) {
                    V3 nn = (ev[f.I[t]] - ev[f.I[0]]).Cross(ev[f.I[t + 1]] - ev[f.I[0]]);
                    nrm[f.I[0]] += nn; nrm[f.I[t]] += nn; nrm[f.I[t + 1]] += nn;
                }
            obj.Append("o " + mat + "\n");
            foreach (V3 v in ev) obj.Append("v " + F(v.X) + " " + F(v.Y) + " " + F(v.Z) + "\n");
            bool hasUv = m.UV != null && m.Start != null;
            if (hasUv) for (int i = 0; i < m.UV.Length / 2; i++)
                obj.Append("vt " + F(m.UV[i * 2]) + " " + F(1 - m.UV[i * 2 + 1]) + "\n");
            foreach (V3 nn in nrm) {
                // A vertex used by no face, or only by degenerate faces, has a near-zero sum. It
                // gets an up normal so that Unit never divides by zero.
                V3 u = nn.Dot(nn) > 1e-18 ? nn.Unit() : new V3(0, 1, 0);
                obj.Append("vn " + F(u.X) + " " + F(u.Y) + " " + F(u.Z) + "\n");
            }
            obj.Append("usemtl " + mat + "\ns 1\n");
            for (int fi = 0; fi < m.F.Length; fi++) {
                int[] I = m.F[fi].I;
                obj.Append("f");
                for (int c2 = 0; c2 < I.Length; c2++)
                    obj.Append(" " + (I[c2] + vOff) + (hasUv ? "/" + (m.Start[fi] + c2 + vtOff) : "/") + "/" + (I[c2] + vnOff));
                obj.Append("\n");
            }
            vOff += ev.Length; vnOff += ev.Length;
            if (hasUv) vtOff += m.UV.Length / 2;
            Color c = Color.FromArgb(o.ColorArgb);
            // Lower roughness gives stronger, sharper highlights. Roughness 0 gives Ks 0.44 and Ns
            // 252, roughness 0.5 gives Ks 0.24 and Ns 64.5, and roughness 1 gives Ks 0.04 and Ns
            // 2.
            mtl.Append("newmtl " + mat + "\nKd " + F(c.R / 255.0) + " " + F(c.G / 255.0) + " " + F(c.B / 255.0)
                + "\nKa 0 0 0\nKs " + F(.04 + (1 - o.Roughness) * .4) + " " + F(.04 + (1 - o.Roughness) * .4) + " " + F(.04 + (1 - o.Roughness) * .4)
                + "\nNs " + F(2 + (1 - o.Roughness) * (1 - o.Roughness) * 250) + "\n");
            if (o.AlphaMode == 2) mtl.Append("d " + F(o.Opacity) + "\n");
            if (o.EmissiveArgb != 0) {
                Color e = Color.FromArgb(o.EmissiveArgb);
                // A strength of zero or less is treated as 1, so a set emissive colour is never
                // written as black.
                double sc2 = o.EmissiveStrength <= 0 ? 1 : o.EmissiveStrength;
                mtl.Append("Ke " + F(e.R / 255.0 * sc2) + " " + F(e.G / 255.0 * sc2) + " " + F(e.B / 255.0 * sc2) + "\n");
            }
            TexImg tex = o.TexId != null ? sc.Textures.FirstOrDefault(x => x.Id == o.TexId) : null;
            if (tex != null && tex.Data != null && hasUv) {
                string img;
                // Each texture id is saved only once. Later objects that share it reuse the same
                // file name, numbered base_tex1.png, base_tex2.png and so on.
                if (!texMap.TryGetValue(tex.Id, out img)) {
                    img = baseName + "_tex" + (texMap.Count + 1) + ".png";
                    using (Bitmap bm = Viewport3D.DecodeRef(tex.Data)) bm.Save(Path.Combine(dir, img), System.Drawing.Imaging.ImageFormat.Png);
                    texMap[tex.Id] = img;
                }
                mtl.Append("map_Kd " + img + "\n");
            }
            mtl.Append("\n");
        }
        File.WriteAllText(path, obj.ToString(), new UTF8Encoding(false));
        File.WriteAllText(Path.Combine(dir, mtlName), mtl.ToString(), new UTF8Encoding(false));
        return n + " oggetti, " + texMap.Count + " texture";
    }
}
