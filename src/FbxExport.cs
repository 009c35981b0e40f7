/*
 * Writes a scene to a binary FBX 7.4 file. It first builds FBX text for the bone models, the
 * non-hidden meshes with their materials, textures and skins, and the bone animations, then parses
 * that text into a node tree and serializes it. Export fills two buffers, one for objects and one
 * for connections. A static counter hands out object ids, and a dictionary tallies object types
 * for the Definitions block. The header is assembled last because those tallies are complete only
 * after every object has been appended, and WriteNode then emits each parsed node recursively.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Globalization;
using System.Drawing;
using System.Drawing.Imaging;

public static class FbxExport
{
    /// <summary>
    /// All numbers are formatted and parsed with the invariant culture, so a comma decimal
    /// separator can never appear and collide with the comma-separated values in the text.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Id counter shared by every method of the class. Export resets it, so the first id handed out
    /// is 1000001 and 0 stays free to mean the scene root in connections.
    /// </summary>
    static long ids = 1000000;

    /// <summary>
    /// Up to eight decimals with no trailing zeros and no exponent: 0.5 gives "0.5", 2.0 gives "2"
    /// and 1e-10 gives "0". Whole numbers therefore carry no decimal point, which is why the parser
    /// needs per-node hints to tell doubles from integers.
    /// </summary>
    static string F(double v) { return v.ToString("0.########", Inv); }
    /// <summary>
    /// Pre-increments, so ids are unique within one export and never equal the reset value.
    /// </summary>
    static long NewId() { return ++ids; }
    /// <summary>
    /// A double quote inside a name would end the quoted string early when Split and Val parse the
    /// text, so each one is swapped for a single quote.
    /// </summary>
    static string Q(string n) { return n.Replace("\"", "'"); }

    // Quaternion to Euler angles in degrees
    static double[] Euler(double[] q, double[] prev)
    {
        // Input order is x, y, z, w. The matrix formulas below are the unit-quaternion forms, so q
        // is expected to be normalized, and only the five entries the angles need are computed.
        double x = q[0], y = q[1], z = q[2], w = q[3];
        double m00 = 1 - 2 * (y * y + z * z);
        double m01 = 2 * (x * y + z * w);
        double m02 = 2 * (x * z - y * w);
        double m12 = 2 * (y * z + x * w);
        double m22 = 1 - 2 * (x * x + y * y);
        // m02 is clamped to [-1, 1] because rounding on a near-unit quaternion can push it
        // slightly outside, where Asin returns NaN.
        double ry = -Math.Asin(Math.Max(-1, Math.Min(1, m02)));
        double rx, rz;
        // When |m02| reaches 0.99999, ry is near plus or minus 90 degrees and the x and z
        // rotations become coupled. rz is then fixed at 0, and the remaining rotation goes into
        // rx, taken from other matrix entries.
        if (Math.Abs(m02) < 0.99999) { rx = Math.Atan2(m12, m22); rz = Math.Atan2(m01, m00); }
        else { rx = Math.Atan2(-2 * (y * z - x * w), 1 - 2 * (x * x + z * z)); rz = 0; }
        var e = new double[] { rx * 180 / Math.PI, ry * 180 / Math.PI, rz * 180 / Math.PI };
        // Given the previous frame's angles, each component is shifted by whole turns until it
        // lies within 180 degrees of the previous value, so curves do not jump at the wrap.
        // Example: prev 170 and computed -175 differ by -345, which is below -180, so adding 360
        // gives 185.
        if (prev != null)
        {
            for (int i = 0; i < 3; i++)
            {
                while (e[i] - prev[i] > 180) e[i] -= 360;
                while (e[i] - prev[i] < -180) e[i] += 360;
            }
        }
        return e;
    }

    /// <summary>
    /// Comma-joins values through F; used for every numeric array and triple in the text.
    /// </summary>
    static string Arr(IEnumerable<double> v)
    {
        return string.Join(",", v.Select(F).ToArray());
    }

    public static string Export(string path, SceneData sc, List<Anim> anims)
    {
        // Texture images are saved in this directory, named after the FBX file's base name.
        string dir = Path.GetDirectoryName(path);
        string baseName = Path.GetFileNameWithoutExtension(path);
        // Resetting makes a given scene produce the same ids on every export.
        ids = 1000000;
        int nBones = sc.Bones.Count;
        // world holds one array per bone, written later as a cluster's TransformLink. It stays
        // empty without bones, since skins and animations are then not emitted.
        double[][] world = nBones > 0 ? Rig.Worlds(sc.Bones, false) : new double[0][];
        StringBuilder objects = new StringBuilder();
        StringBuilder conns = new StringBuilder();

        // Tally per FBX object type. Every appended object calls addDef with its type, and the
        // header's Definitions counts come only from here.
        var defCount = new Dictionary<string, int>();
        Action<string> addDef = t => { int v; defCount[t] = defCount.TryGetValue(t, out v) ? v + 1 : 1; };

        // ===== Bones =====
        long[] boneId = new long[nBones];
        // Each bone becomes a LimbNode Model plus a Skeleton NodeAttribute, carrying its rest
        // translation, its rest rotation as Euler degrees and its rest scale.
        for (int i = 0; i < nBones; i++)
        {
            var b = sc.Bones[i];
            long mid = NewId(), aid = NewId();
            // Stored before moving on, so bones later in the list can connect to this id as their
            // parent.
            boneId[i] = mid;
            double[] eu = Euler(b.RestR, null);
            addDef("Model"); addDef("NodeAttribute");
            objects.Append("    NodeAttribute: " + aid + ", \"NodeAttribute::\", \"LimbNode\" {\n        TypeFlags: \"Skeleton\"\n    }\n");
            objects.Append("    Model: " + mid + ", \"Model::" + Q(b.Name) + "\", \"LimbNode\" {\n        Version: 232\n"
                + "        Properties70:  {\n            P: \"RotationOrder\", \"enum\", \"\", \"\",0\n"
                + "            P: \"Lcl Translation\", \"Lcl Translation\", \"\", \"A\"," + Arr(b.RestT) + "\n"
                + "            P: \"Lcl Rotation\", \"Lcl Rotation\", \"\", \"A\"," + Arr(eu) + "\n"
                + "            P: \"Lcl Scaling\", \"Lcl Scaling\", \"\", \"A\"," + Arr(b.RestS) + "\n"
                + "        }\n        Shading: Y\n        Culling: \"CullingOff\"\n    }\n");
            // Connections name the child first and the parent second: here the attribute belongs
            // to its model.
            conns.Append("    C: \"OO\"," + aid + "," + mid + "\n");
            // A negative Parent connects the bone to the scene root, id 0. The lookup reads an id
            // stored by an earlier iteration, so parents must precede their children in sc.Bones;
            // a parent at a later index still reads the array's default 0 here.
            conns.Append("    C: \"OO\"," + mid + "," + (b.Parent >= 0 ? boneId[b.Parent].ToString() : "0") + "\n");
        }

        // ===== Objects =====
        var texIds = new Dictionary<string, long>();
        int exported = 0;

        foreach (var o in sc.Objects)
        {
            // Hidden objects and meshes without faces produce nothing and are not counted.
            if (o.Hidden) continue;
            Mesh m = Meshes.For(o);
            if (m.F.Length == 0) continue;
            // Skinning applies only when bones exist and RestMV holds exactly one xyz triplet per
            // mesh vertex; otherwise the object is exported as a static mesh.
            bool rigged = Rig.IsRigged(o) && nBones > 0 && o.RestMV.Length == m.V.Length * 3;
            exported++;
            // world-space current pose (Bake)
            var wv = new V3[m.V.Length];
            // Rigged meshes take positions straight from RestMV; the others are placed by
            // Meshes.Transform. Either way the mesh Model gets no transform properties, so these
            // positions are final.
            for (int i = 0; i < wv.Length; i++) wv[i] = rigged
                ? new V3(o.RestMV[i * 3], o.RestMV[i * 3 + 1], o.RestMV[i * 3 + 2])
                : Meshes.Transform(m.V[i], o);
            // area-weighted vertex normals
            var avg = new V3[wv.Length];
            // Each polygon is fanned from its first corner: a quad a,b,c,d gives triangles (a,b,c)
            // and (a,c,d). The cross product is left unnormalized; its length is twice the
            // triangle's area, so larger triangles pull the shared vertex normals harder.
            foreach (var f in m.F)
                for (int k = 1; k + 1 < f.I.Length; k++)
                {
                    var fn = (wv[f.I[k]] - wv[f.I[0]]).Cross(wv[f.I[k + 1]] - wv[f.I[0]]);
                    avg[f.I[0]] += fn; avg[f.I[k]] += fn; avg[f.I[k + 1]] += fn;
                }

            // Every mesh gets its own Geometry, Model and Material, even when objects share
            // settings.
            long gid = NewId(), mid = NewId(), matId = NewId();
            addDef("Geometry"); addDef("Model"); addDef("Material");
            // vertices
            var verts = new List<double>();
            foreach (var v in wv) { verts.Add(v.X); verts.Add(v.Y); verts.Add(v.Z); }
            // FBX marks the last corner of each polygon by storing the bitwise complement of its
            // index. Triangle 0,1,2 becomes 0,1,-3, and index 5 closing a quad becomes -6.
            var pvi = new List<int>();
            foreach (var f in m.F)
                for (int k = 0; k < f.I.Length; k++)
                    pvi.Add(k == f.I.Length - 1 ? ~f.I[k] : f.I[k]);
            // normals per vertex
            var norm = new List<double>();
            foreach (var a in avg)
            {
                // A vertex whose summed normal is near zero, such as one used by no face or only
                // by degenerate triangles, gets +Y instead of a division by zero.
                var nn = a.Dot(a) > 1e-18 ? a.Unit() : new V3(0, 1, 0);
                norm.Add(nn.X); norm.Add(nn.Y); norm.Add(nn.Z);
            }
            // uvs optional
            bool hasUv = m.UV != null && m.Start != null;
            var uvs = new List<double>();
            var uvIdx = new List<int>();
            if (hasUv)
            {
                // V is stored as 1 - v, so 0.25 becomes 0.75.
                for (int i = 0; i < m.UV.Length / 2; i++) { uvs.Add(m.UV[i * 2]); uvs.Add(1 - m.UV[i * 2 + 1]); }
                // UVIndex is simply 0,1,2,... across every polygon corner in face order. The UV
                // array is therefore read as one pair per corner in that order, and its pair count
                // is expected to equal the total corner count.
                int pcount = 0;
                foreach (var f in m.F) for (int k = 0; k < f.I.Length; k++) uvIdx.Add(pcount++);
            }

            var gs = new StringBuilder();
            gs.Append("    Geometry: " + gid + ", \"Geometry::" + Q(o.Name) + "\", \"Mesh\" {\n");
            // The *N counts are dropped when the text is parsed; array lengths in the binary file
            // come from the a: lists themselves.
            gs.Append("        Vertices: *" + verts.Count + " {\n            a: " + Arr(verts) + "\n        }\n");
            gs.Append("        PolygonVertexIndex: *" + pvi.Count + " {\n            a: "
                + String.Join(",", pvi.Select(x => x.ToString(Inv)).ToArray()) + "\n        }\n");
            gs.Append("        GeometryVersion: 124\n");
            // ByVertice with Direct means one normal per control point, in the same order as
            // Vertices.
            gs.Append("        LayerElementNormal: 0 {\n            Version: 101\n            Name: \"\"\n"
                + "            MappingInformationType: \"ByVertice\"\n            ReferenceInformationType: \"Direct\"\n"
                + "            Normals: *" + norm.Count + " {\n                a: " + Arr(norm) + "\n            }\n        }\n");
            if (hasUv)
                gs.Append("        LayerElementUV: 0 {\n            Version: 101\n            Name: \"UVMap\"\n"
                    + "            MappingInformationType: \"ByPolygonVertex\"\n            ReferenceInformationType: \"IndexToDirect\"\n"
                    + "            UV: *" + uvs.Count + " {\n                a: " + Arr(uvs) + "\n            }\n"
                    + "            UVIndex: *" + uvIdx.Count + " {\n                a: "
                    + String.Join(",", uvIdx.Select(x => x.ToString()).ToArray()) + "\n            }\n        }\n");
            // AllSame with index 0 assigns the whole mesh to the first material connected to the
            // model. Layer 0 then lists the active elements, adding the UV element only when UVs
            // were written.
            gs.Append("        LayerElementMaterial: 0 {\n            Version: 101\n            Name: \"\"\n"
                + "            MappingInformationType: \"AllSame\"\n            ReferenceInformationType: \"IndexToDirect\"\n"
                + "            Materials: *1 {\n                a: 0\n            }\n        }\n"
                + "        Layer: 0 {\n            Version: 100\n"
                + "            LayerElement:  {\n                Type: \"LayerElementNormal\"\n                TypedIndex: 0\n            }\n"
                + "            LayerElement:  {\n                Type: \"LayerElementMaterial\"\n                TypedIndex: 0\n            }\n"
                + (hasUv ? "            LayerElement:  {\n                Type: \"LayerElementUV\"\n                TypedIndex: 0\n            }\n" : "")
                + "        }\n    }\n");
            objects.Append(gs.ToString());
            // An empty Properties70 leaves the mesh Model at identity, since the vertex positions
            // already include its placement.
            objects.Append("    Model: " + mid + ", \"Model::" + Q(o.Name) + "\", \"Mesh\" {\n"
                + "        Version: 232\n        Properties70:  {\n        }\n        Shading: T\n        Culling: \"CullingOff\"\n    }\n");

            // Material
            var col = Color.FromArgb(o.ColorArgb);
            // Shininess falls with the square of roughness: roughness 0 gives 252, 0.5 gives 64.5
            // and 1 gives 2.
            double shin = 2 + (1 - o.Roughness) * (1 - o.Roughness) * 250;
            // Diffuse uses only the RGB bytes of ColorArgb scaled to 0-1, so alpha is dropped. The
            // grey specular is 0.04 + 0.4 * (1 - roughness), which is 0.44 at roughness 0 and 0.04
            // at 1. Opacity is taken from the object only for AlphaMode 2, else it is 1.
            // EmissiveColor is left out entirely when EmissiveArgb is 0.
            objects.Append("    Material: " + matId + ", \"Material::" + Q(o.Name) + "\", \"\" {\n        Version: 102\n        ShadingModel: \"phong\"\n        Properties70:  {\n"
                + "            P: \"DiffuseColor\", \"Color\", \"\", \"A\"," + F(col.R / 255.0) + "," + F(col.G / 255.0) + "," + F(col.B / 255.0) + "\n"
                + "            P: \"SpecularColor\", \"Color\", \"\", \"A\"," + F(0.04 + (1 - o.Roughness) * 0.4) + "," + F(0.04 + (1 - o.Roughness) * 0.4) + "," + F(0.04 + (1 - o.Roughness) * 0.4) + "\n"
                + "            P: \"Shininess\", \"double\", \"Number\", \"\"," + F(shin) + "\n"
                + "            P: \"Opacity\", \"double\", \"Number\", \"\"," + F(o.AlphaMode == 2 ? o.Opacity : 1.0) + "\n"
                + (o.EmissiveArgb == 0 ? "" : "            P: \"EmissiveColor\", \"Color\", \"\", \"A\"," + F(Color.FromArgb(o.EmissiveArgb).R / 255.0) + "," + F(Color.FromArgb(o.EmissiveArgb).G / 255.0) + "," + F(Color.FromArgb(o.EmissiveArgb).B / 255.0) + "\n")
                + "        }\n    }\n");

            // The geometry and material attach to the mesh model, and the model attaches to the
            // scene root.
            conns.Append("    C: \"OO\"," + gid + "," + mid + "\n");
            conns.Append("    C: \"OO\"," + matId + "," + mid + "\n");
            conns.Append("    C: \"OO\"," + mid + ",0\n");

            // Texture (if UV available)
            TexImg ti = o.TexId == null ? null : sc.Textures.FirstOrDefault(t => t.Id == o.TexId);
            // A null TexId, or no matching entry in sc.Textures, gives null and skips the texture.
            // A texture also needs image data and UVs to be written.
            if (ti != null && ti.Data != null && hasUv)
            {
                // texIds maps a texture id to its FBX Texture id, so an image shared by several
                // objects is saved and defined only once.
                if (!texIds.TryGetValue(ti.Id, out var tid))
                {
                    // Count is read after insertion, so the first distinct texture saves as
                    // base_tex1.png and the second as base_tex2.png.
                    tid = NewId(); long vid = NewId(); texIds[ti.Id] = tid;
                    string img = baseName + "_tex" + (texIds.Count) + ".png";
                    // The decoded bitmap is written as PNG next to the FBX and disposed right
                    // after saving.
                    using (var bm = Viewport3D.DecodeRef(ti.Data)) bm.Save(Path.Combine(dir, img), ImageFormat.Png);
                    addDef("Texture"); addDef("Video");
                    // The Video clip holds the file reference and the Texture points at it. Both
                    // use the bare file name, so the image is found relative to the FBX.
                    objects.Append("    Video: " + vid + ", \"Video::" + img + "\", \"Clip\" {\n        Type: \"Clip\"\n        Properties70:  {\n"
                        + "            P: \"Path\", \"KString\", \"XRefUrl\", \"\", \"" + img + "\"\n"
                        + "        }\n        UseMipMap: 0\n        Filename: \"" + img + "\"\n        RelativeFilename: \"" + img + "\"\n    }\n");
                    objects.Append("    Texture: " + tid + ", \"Texture::" + img + "\", \"\" {\n        Type: \"TextureVideoClip\"\n        Version: 202\n"
                        + "        TextureName: \"Texture::" + img + "\"\n        Media: \"Video::" + img + "\"\n        FileName: \"" + img + "\"\n        RelativeFilename: \"" + img + "\"\n"
                        + "        ModelUVTranslation: 0,0\n        ModelUVScaling: 1,1\n        Texture_Alpha_Source: \"None\"\n        Cropping: 0,0,0,0\n    }\n");
                    // The video-to-texture link is made only once, when the texture is first
                    // defined.
                    conns.Append("    C: \"OO\"," + vid + "," + tid + "\n");
                }
                // OP attaches the texture to the material's DiffuseColor property. This runs for
                // every object using the texture, cache hits included.
                conns.Append("    C: \"OP\"," + tid + "," + matId + ", \"DiffuseColor\"\n");
            }

            // Skin
            if (rigged)
            {
                // One Skin deformer per rigged mesh, attached to its Geometry; the clusters hang
                // below it.
                long sk = NewId();
                addDef("Deformer");
                objects.Append("    Deformer: " + sk + ", \"Deformer::\", \"Skin\" {\n        Version: 101\n        Link_DeformAcuracy: 50\n    }\n");
                conns.Append("    C: \"OO\"," + sk + "," + gid + "\n");
                int nv = wv.Length;
                // influenze per osso
                var perBone = new List<KeyValuePair<int, double>>[nBones];
                // Per-vertex influences are regrouped into per-bone lists of (vertex, weight). SkW
                // and SkJ hold four slots per vertex; slots with a weight of zero or less, or a
                // joint outside the bone range, are skipped. Weights are written as found, not
                // renormalized.
                for (int i = 0; i < nBones; i++) perBone[i] = new List<KeyValuePair<int, double>>();
                for (int vi = 0; vi < nv; vi++)
                    for (int k = 0; k < 4; k++)
                    {
                        double ww = o.SkW[vi * 4 + k];
                        if (ww <= 0) continue;
                        int bi = o.SkJ[vi * 4 + k];
                        if (bi >= 0 && bi < nBones) perBone[bi].Add(new KeyValuePair<int, double>(vi, ww));
                    }
                for (int i = 0; i < nBones; i++)
                {
                    // Bones with no influence on this mesh get no cluster.
                    if (perBone[i].Count == 0) continue;
                    long cl = NewId();
                    addDef("Deformer");
                    var idxs = perBone[i];
                    // Transform is identity, matching vertex positions that are already final.
                    // TransformLink is the bone's array from Rig.Worlds.
                    objects.Append("    Deformer: " + cl + ", \"SubDeformer::\", \"Cluster\" {\n        Version: 100\n        UserData: \"\", \"\"\n"
                        + "        Indexes: *" + idxs.Count + " {\n            a: " + String.Join(",", idxs.Select(x => x.Key.ToString()).ToArray()) + "\n        }\n"
                        + "        Weights: *" + idxs.Count + " {\n            a: " + Arr(idxs.Select(x => x.Value)) + "\n        }\n"
                        + "        Transform: *16 {\n            a: 1,0,0,0,0,1,0,0,0,0,1,0,0,0,0,1\n        }\n"
                        + "        TransformLink: *16 {\n            a: " + Arr(world[i]) + "\n        }\n    }\n");
                    // The cluster hangs under the skin, and the bone model connects to the
                    // cluster.
                    conns.Append("    C: \"OO\"," + cl + "," + sk + "\n");
                    conns.Append("    C: \"OO\"," + boneId[i] + "," + cl + "\n");
                }
            }
        }

        // ===== Animations =====
        int animCount = 0;
        var anim = new StringBuilder();
        // Each animation becomes one stack with one base layer, and only when the scene has bones.
        if (nBones > 0 && anims != null)
    foreach (var an in anims)
    {
        // At least one frame is sampled, even when Length is zero or negative.
        int fr = Math.Max(1, an.Length);
        var evals = new List<double[]>();
        bool ok = true;
        for (int f = 0; f < fr; f++)
        {
            double[] dd; List<MorphW> mw;
            // Every frame is evaluated before anything is written. If any frame fails to evaluate
            // or does not fit the scene, the whole animation is skipped rather than written
            // partially. The morph weights returned alongside are not used.
            if (!AnimUtil.Evaluate(an, f, an.Loop, out dd, out mw) || !AnimUtil.Fits(sc, dd)) { ok = false; break; }
            evals.Add(dd);
        }
        if (!ok) continue;
        long stackId = NewId(), layerId = NewId();
        addDef("AnimationStack"); addDef("AnimationLayer");
        animCount++;
        // LocalStop is frame max(1, fr - 1) on the same time scale as the keys: 31 frames at 30
        // fps give 30 * 46186158000 / 30 = 46186158000. Fps below 1 is treated as 1.
        anim.Append("    AnimationStack: " + stackId + ", \"AnimStack::" + Q(an.Name) + "\", \"\" {\n        Properties70:  {\n"
            + "            P: \"LocalStop\", \"KTime\", \"Time\", \"\"," + (long)(Math.Max(1, fr - 1) * 46186158000.0 / Math.Max(1, an.Fps)) + "\n        }\n    }\n"
            + "    AnimationLayer: " + layerId + ", \"AnimLayer::BaseLayer\", \"\" {\n    }\n");
        conns.Append("    C: \"OO\"," + layerId + "," + stackId + "\n");

        var times = new List<long>();
        // Frame f maps to f * 46186158000 / fps. At 30 fps one frame is 1539538600, so frame 15 is
        // 23093079000.
        for (int f = 0; f < fr; f++) times.Add((long)(f * 46186158000.0 / Math.Max(1, an.Fps)));

        // Curves are built per bone; each bone gets up to three curve nodes (translation,
        // rotation, scale).
        for (int i = 0; i < nBones; i++)
        {
            var b = sc.Bones[i];
            double[][] tr = new double[3][], ro = new double[3][], sc2 = new double[3][];
            for (int k = 0; k < 3; k++) { tr[k] = new double[fr]; ro[k] = new double[fr]; sc2[k] = new double[fr]; }
            double[] prevE = null;
            bool vt = false, vr = false, vs = false;
            double[] restE = Euler(b.RestR, null);
            for (int f = 0; f < fr; f++)
            {
                double[] dd = evals[f];
                // dd holds eight values per bone starting at i * 8. Offsets 0-2 add to the rest
                // translation, 3-6 are a quaternion applied after the rest rotation, and 7 scales
                // the rest scale uniformly.
                int o7 = i * 8;
                // RestR * q is renormalized, so the rotation curve holds the full local rotation,
                // not a delta.
                double[] qLoc = Rig.QNorm(Rig.QMul(b.RestR, new double[] { dd[o7 + 3], dd[o7 + 4], dd[o7 + 5], dd[o7 + 6] }));
                // Passing the previous frame's angles keeps each rotation curve continuous across
                // the wrap.
                double[] e = Euler(qLoc, prevE); prevE = e;
                for (int k = 0; k < 3; k++)
                {
                    tr[k][f] = b.RestT[k] + dd[o7 + k];
                    ro[k][f] = e[k];
                    sc2[k][f] = b.RestS[k] * dd[o7 + 7];
                    // A channel becomes active only if some frame departs from rest by more than
                    // 1e-7 (translation or scale) or 1e-4 degrees (rotation). An unchanged channel
                    // gets no curve node, so the bone keeps its rest value there.
                    if (Math.Abs(tr[k][f] - b.RestT[k]) > 1e-7) vt = true;
                    if (Math.Abs(ro[k][f] - restE[k]) > 1e-4) vr = true;
                    if (Math.Abs(sc2[k][f] - b.RestS[k]) > 1e-7) vs = true;
                }
            }
            // These parallel arrays are indexed by c, so one loop emits all three channel kinds.
            string[] chanTag = { "T", "R", "S" };
            string[] chanName = { "Lcl Translation", "Lcl Rotation", "Lcl Scaling" };
            bool[] active = { vt, vr, vs };
            double[][][] vals = { tr, ro, sc2 };
            double[][] restVals = { b.RestT, restE, b.RestS };
            for (int c = 0; c < 3; c++)
            {
                if (!active[c]) continue;
                long cnId = NewId();
                addDef("AnimationCurveNode");
                // The node's d|X, d|Y and d|Z defaults are the rest values. It connects to the
                // layer, and to the bone's matching Lcl property by name.
                anim.Append("    AnimationCurveNode: " + cnId + ", \"AnimCurveNode::" + chanTag[c] + "\", \"\" {\n        Properties70:  {\n"
                    + "            P: \"d|X\", \"Number\", \"\", \"A\"," + F(restVals[c][0]) + "\n"
                    + "            P: \"d|Y\", \"Number\", \"\", \"A\"," + F(restVals[c][1]) + "\n"
                    + "            P: \"d|Z\", \"Number\", \"\", \"A\"," + F(restVals[c][2]) + "\n        }\n    }\n");
                conns.Append("    C: \"OO\"," + cnId + "," + layerId + "\n");
                conns.Append("    C: \"OP\"," + cnId + "," + boneId[i] + ", \"" + chanName[c] + "\"\n");
                string[] comp = { "d|X", "d|Y", "d|Z" };
                for (int k = 0; k < 3; k++)
                {
                    // One curve per axis, with a key at every sampled frame even where the value
                    // stays the same. A single attribute entry, whose KeyAttrRefCount is fr, is
                    // shared by all keys.
                    long cvId = NewId();
                    addDef("AnimationCurve");
                    anim.Append("    AnimationCurve: " + cvId + ", \"AnimCurve::\", \"\" {\n        Default: " + F(restVals[c][k]) + "\n        KeyVer: 4009\n"
                        + "        KeyTime: *" + fr + " {\n            a: " + String.Join(",", times.Select(x => x.ToString()).ToArray()) + "\n        }\n"
                        + "        KeyValueFloat: *" + fr + " {\n            a: " + Arr(vals[c][k]) + "\n        }\n"
                        + "        KeyAttrFlags: *1 {\n            a: 4\n        }\n"
                        + "        KeyAttrDataFloat: *4 {\n            a: 0,0,0,0\n        }\n"
                        + "        KeyAttrRefCount: *1 {\n            a: " + fr + "\n        }\n    }\n");
                    // OP ties each curve to its d|X, d|Y or d|Z slot on the curve node.
                    conns.Append("    C: \"OP\"," + cvId + "," + cnId + ", \"" + comp[k] + "\"\n");
                }
            }
        }
    }
    // Animation objects are placed after all mesh objects inside the Objects section.
    objects.Append(anim.ToString());

        // ===== Header =====
        var h = new StringBuilder();
        // Lines starting with ';' are skipped by ToBinary, so this banner does not reach the
        // binary file.
        h.Append("; FBX 7.4.0 project file\n; Creato da Nice 3D Maker\n\n");
        h.Append("FBXHeaderExtension:  {\n    FBXHeaderVersion: 1003\n    FBXVersion: 7400\n    Creator: \"Nice 3D Maker\"\n}\n");
        // The same axis and unit settings are written for every scene.
        h.Append("GlobalSettings:  {\n    Version: 1000\n    Properties70:  {\n"
            + "        P: \"UpAxis\", \"int\", \"Integer\", \"\",1\n        P: \"UpAxisSign\", \"int\", \"Integer\", \"\",1\n"
            + "        P: \"FrontAxis\", \"int\", \"Integer\", \"\",2\n        P: \"FrontAxisSign\", \"int\", \"Integer\", \"\",1\n"
            + "        P: \"CoordAxis\", \"int\", \"Integer\", \"\",0\n        P: \"CoordAxisSign\", \"int\", \"Integer\", \"\",1\n"
            + "        P: \"UnitScaleFactor\", \"double\", \"Number\", \"\",100\n    }\n}\n\n");
        // Count adds one for the GlobalSettings entry written directly below, which addDef never
        // counts.
        h.Append("Definitions:  {\n    Version: 100\n    Count: " + (defCount.Values.Sum() + 1) + "\n"
            + "    ObjectType: \"GlobalSettings\" {\n        Count: 1\n    }\n");
        foreach (var kvDef in defCount) h.Append("    ObjectType: \"" + kvDef.Key + "\" {\n        Count: " + kvDef.Value + "\n    }\n");
        h.Append("}\n\n");
        // The text is only an intermediate form; it is parsed, never written as is.
        h.Append("Objects:  {\n" + objects.ToString() + "}\n\nConnections:  {\n" + conns.ToString() + "}\n\nTakes:  {\n    Current: \"\"\n}\n");

        // The whole file is built in memory and written in one call, replacing any existing file
        // at path.
        File.WriteAllBytes(path, ToBinary(h.ToString()));
        // Summary counts for the caller: exported meshes, bones and animations that passed
        // evaluation.
        return exported + " oggetti, " + nBones + " ossa, " + animCount + " animazioni (FBX binario 7.4; le forme espressive non vengono esportate)";

    }


    // ===== Scrittura FBX binario 7.4 (parser di testo + writer binario, specifica Kaydara) =====
    class BNode
    {
        /// <summary>
        /// One FBX node: its name, its ordered property values and its child nodes. The CLR type of
        /// each value decides its binary type code in WriteNode.
        /// </summary>
        public string Name;
        public List<object> P = new List<object>();     // int|long|double|string|byte(bool)|array
        public List<BNode> Kids = new List<BNode>();
    }

    /// <summary>
    /// Object types whose first value is a 64-bit id and whose second value is a Class::Name to be
    /// rewritten by BinName.
    /// </summary>
    static readonly HashSet<string> IdNodes = new HashSet<string>
        { "Model", "Geometry", "Material", "NodeAttribute", "Deformer", "Texture", "Video",
          "AnimationStack", "AnimationLayer", "AnimationCurve", "AnimationCurveNode" };
    /// <summary>
    /// a: arrays under these nodes become int32 arrays. KeyTime arrays become int64, FloatArr ones
    /// float32, and all others double.
    /// </summary>
    static readonly HashSet<string> IntArr = new HashSet<string>
        { "PolygonVertexIndex", "UVIndex", "Indexes", "Materials", "KeyAttrFlags", "KeyAttrRefCount" };
    static readonly HashSet<string> FloatArr = new HashSet<string> { "KeyValueFloat", "KeyAttrDataFloat" };
    /// <summary>
    /// Nodes whose plain numbers are written as doubles even when F printed them without a decimal
    /// point, such as "Default: 0" or "Cropping: 0,0,0,0".
    /// </summary>
    static readonly HashSet<string> DblScalar = new HashSet<string>
        { "Default", "ModelUVTranslation", "ModelUVScaling", "Cropping", "Link_DeformAcuracy" };

    /// <summary>
    /// Splits on commas outside double quotes and trims each piece, keeping the quotes on quoted
    /// pieces, so a P line with an empty "" field still yields that field. Quoting toggles at every
    /// quote character, which is why Q removes quotes from names. An empty last piece is dropped.
    /// </summary>
    static List<string> Split(string s)
    {
        var r = new List<string>(); var cur = new StringBuilder(); bool q = false;
        foreach (char ch in s)
        {
            if (ch == '"') { q = !q; cur.Append(ch); }
            else if (ch == ',' && !q) { r.Add(cur.ToString().Trim()); cur.Clear(); }
            else cur.Append(ch);
        }
        if (cur.ToString().Trim().Length > 0) r.Add(cur.ToString().Trim());
        return r;
    }

    // Object names "Class::Name" are stored as "Name\0\x01Class"; other strings go unchanged.
    static string BinName(string n, bool objHeader)
    {
        // Only the first "::" counts: "Model::Hip" becomes "Hip\0\x01Model", and "Deformer::"
        // becomes "\0\x01Deformer" with an empty name.
        int i = n.IndexOf("::");
        return (objHeader && i >= 0) ? n.Substring(i + 2) + "\0\x01" + n.Substring(0, i) : n;
    }

    static object Val(string t, bool asLong, bool asDouble, bool objName)
    {
        // Quoted tokens lose their quotes and become strings.
        if (t.Length >= 2 && t[0] == '"') return BinName(t.Substring(1, t.Length - 2), objName);
        // Unquoted T and Y become byte 1, as in "Shading: Y", and N becomes byte 0; WriteNode
        // writes these with code C.
        if (t == "T" || t == "Y") return (byte)1;
        if (t == "N") return (byte)0;
        // A decimal point, an exponent or the asDouble hint makes a double. Otherwise the token is
        // an integer, kept as long only when asLong asks and else narrowed to int.
        if (asDouble || t.IndexOf('.') >= 0 || t.IndexOf('E') >= 0 || t.IndexOf('e') >= 0)
            return double.Parse(t, Inv);
        long v = long.Parse(t, Inv);
        return asLong ? (object)v : (object)(int)v;
    }

    static byte[] ToBinary(string text)
    {
        // A stack tracks open blocks: a line ending in "{" opens a child, and a lone "}" closes
        // the innermost one. The nameless root is never written itself; only its children become
        // top-level records.
        var root = new BNode { Name = "" };
        var stk = new Stack<BNode>(); stk.Push(root);
        foreach (var line in text.Split('\n'))
        {
            var l = line.Trim();
            if (l.Length == 0 || l[0] == ';') continue;
            if (l == "}") { stk.Pop(); continue; }
            // The node name is everything before the first colon, so every line that is not a
            // brace, blank or ';' line must contain one.
            int ci = l.IndexOf(':');
            string name = l.Substring(0, ci);
            string rest = l.Substring(ci + 1).Trim();
            bool block = rest.EndsWith("{");
            if (block) rest = rest.Substring(0, rest.Length - 1).Trim();
            // An a: line is not a node. It attaches one typed array to the enclosing node, with
            // the type chosen by that node's name.
            if (name == "a")
            {
                // An empty list gives a zero-length array.
                var sv = rest.Length == 0 ? new string[0] : rest.Split(',');
                string owner = stk.Peek().Name;
                if (IntArr.Contains(owner))
                {
                    var arr = new int[sv.Length];
                    for (int i = 0; i < arr.Length; i++) arr[i] = int.Parse(sv[i], Inv);
                    stk.Peek().P.Add(arr);
                }
                else if (owner == "KeyTime")
                {
                    var arr = new long[sv.Length];
                    for (int i = 0; i < arr.Length; i++) arr[i] = long.Parse(sv[i], Inv);
                    stk.Peek().P.Add(arr);
                }
                else if (FloatArr.Contains(owner))
                {
                    var arr = new float[sv.Length];
                    for (int i = 0; i < arr.Length; i++) arr[i] = (float)double.Parse(sv[i], Inv);
                    stk.Peek().P.Add(arr);
                }
                else
                {
                    var arr = new double[sv.Length];
                    for (int i = 0; i < arr.Length; i++) arr[i] = double.Parse(sv[i], Inv);
                    stk.Peek().P.Add(arr);
                }
                continue;
            }
            var node = new BNode { Name = name };
            stk.Peek().Kids.Add(node);
            var vals = Split(rest);
            // A leading *N is the count marker of an array block, not a property.
            if (vals.Count > 0 && vals[0].StartsWith("*")) vals.Clear(); // array length markers (e.g. "Vertices: *12 {")
            bool isId = IdNodes.Contains(name);
            for (int i = 0; i < vals.Count; i++)
            {
                // Ids at position 0 of object nodes, and the two ids at positions 1 and 2 of every
                // C connection, are written as longs, including the root id 0.
                bool asLong = (isId && i == 0) || (name == "C" && i > 0 && vals[0] != "\"OO\"" && (i == 1 || i == 2)) || (name == "C" && i > 0 && i < 3);
                bool asDouble = DblScalar.Contains(name);
                // For P, values from index 4 on are typed by the type name at index 1: KTime
                // becomes long, int, enum and bool become int, and anything else becomes double.
                // So "Lcl Translation" with 0,1.5,0 yields three doubles, even though 0 was
                // printed without a point.
                if (name == "P" && i >= 4)
                {
                    string tn = vals[1].Trim('"');
                    asLong = (tn == "KTime");
                    asDouble = !(tn == "int" || tn == "enum" || tn == "bool" || tn == "KTime");
                }
                if (name == "C" && i == 0) asLong = false;
                // Only the second value of an id node is treated as an object name.
                node.P.Add(Val(vals[i], asLong, asDouble, isId && i == 1));
            }
            // Pushed only after being added to its parent, so the lines that follow fill this node
            // until its "}".
            if (block) stk.Push(node);
        }

        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        // The header is the 20-character magic, the bytes 0x00 0x1A 0x00, and the version 7400 as
        // a 32-bit integer: 27 bytes in all.
        w.Write(Encoding.ASCII.GetBytes("Kaydara FBX Binary  "));
        w.Write((byte)0); w.Write((byte)0x1A); w.Write((byte)0);
        w.Write(7400);
        foreach (var tn in root.Kids) WriteNode(w, tn);
        w.Write(new byte[13]); // null record to close top level
        w.Write(new byte[160]); // footer code + padding
        w.Flush();
        return ms.ToArray();
    }

    /// <summary>
    /// Writes one node with 32-bit header fields: end offset, property count and property-list byte
    /// length, then a one-byte name length and the name. The end offset and list length are known
    /// only afterwards, so placeholders are written and patched by seeking back. Offsets are
    /// absolute stream positions, which equal file offsets because the stream begins with the file
    /// header.
    /// </summary>
    static void WriteNode(BinaryWriter w, BNode n)
    {
        long eoPos = w.BaseStream.Position;
        w.Write(0); // EndOffset placeholder
        w.Write(n.P.Count);
        long plPos = w.BaseStream.Position;
        w.Write(0); // PropertyListLen placeholder
        var nb = Encoding.ASCII.GetBytes(n.Name);
        // The name length is a single byte, so a name is limited to 255 ASCII bytes.
        w.Write((byte)nb.Length); w.Write(nb);
        long plStart = w.BaseStream.Position;
        foreach (var p in n.P)
        {
            // Each property is a one-letter type code followed by its value, with upper case for
            // scalars. Strings are UTF-8 with a 32-bit byte length, so the \0\x01 inside object
            // names is kept.
            if (p is int) { w.Write((byte)'I'); w.Write((int)p); }
            else if (p is long) { w.Write((byte)'L'); w.Write((long)p); }
            else if (p is double) { w.Write((byte)'D'); w.Write((double)p); }
            else if (p is byte) { w.Write((byte)'C'); w.Write((byte)p); }
            else if (p is string) { var b = Encoding.UTF8.GetBytes((string)p); w.Write((byte)'S'); w.Write(b.Length); w.Write(b); }
            else if (p is int[])
            {
                var a = (int[])p;
                // An array writes its element count, encoding 0 (uncompressed) and its byte length
                // before the raw elements; a 3-element int array carries 12 data bytes.
                w.Write((byte)'i'); w.Write(a.Length); w.Write(0); w.Write(a.Length * 4);
                foreach (var x in a) w.Write(x);
            }
            else if (p is long[])
            {
                var a = (long[])p;
                w.Write((byte)'l'); w.Write(a.Length); w.Write(0); w.Write(a.Length * 8);
                foreach (var x in a) w.Write(x);
            }
            else if (p is float[])
            {
                var a = (float[])p;
                w.Write((byte)'f'); w.Write(a.Length); w.Write(0); w.Write(a.Length * 4);
                foreach (var x in a) w.Write(x);
            }
            else if (p is double[])
            {
                var a = (double[])p;
                w.Write((byte)'d'); w.Write(a.Length); w.Write(0); w.Write(a.Length * 8);
                foreach (var x in a) w.Write(x);
            }
        }
        long plEnd = w.BaseStream.Position;
        // The list length counts only the property bytes, not the header fields or the name.
        w.BaseStream.Position = plPos; w.Write((int)(plEnd - plStart));
        w.BaseStream.Position = plEnd;
        // Only nodes with children close their child list with a 13-byte zero record; leaf nodes
        // end right after their properties.
        if (n.Kids.Count > 0) { foreach (var c in n.Kids) WriteNode(w, c); w.Write(new byte[13]); }
        long here = w.BaseStream.Position;
        // The end offset points just past this node, its children and their closing record
        // included.
        w.BaseStream.Position = eoPos; w.Write((int)here);
        w.BaseStream.Position = here;
    }
}
