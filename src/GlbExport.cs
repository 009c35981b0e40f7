/*
 * Writes the scene as a binary glTF (.glb) file and returns a short summary of what went in. Bones
 * become the first nodes, so a bone's index is also its node index and its joint index in the
 * single skin. Each visible object is then flattened into non-indexed triangles with normals, UVs,
 * skin attributes, a material and optional morph targets. Each animation is sampled frame by frame
 * into bone channels. All binary data is appended to one shared Builder buffer, and the JSON and
 * the buffer are finally written as the two chunks of the container.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

/// <summary>
/// Export in glTF 2.0 binario (.glb). Standard aperto, leggibile da Maya, Blender, Unity, Unreal,
/// Godot, three.js. Poiche' quasi tutto in questa app e' una mesh triangolata, il file produce
/// un modello poligonale a tutti gli effetti: materiali PBR (colore base, texture, emissivo,
/// trasparenza, normal map), scheletro giunti con skinning e animazioni campionate fotogramma
/// per fotogramma.
/// </summary>
public static class GlbExport
{
    /// <summary>
    /// BlockCopy copies the raw in-memory bytes, so each value keeps the machine's byte order; 4
    /// bytes per float or int and 2 per ushort.
    /// </summary>
    static byte[] Bytes(float[] f) { var b = new byte[f.Length * 4]; Buffer.BlockCopy(f, 0, b, 0, b.Length); return b; }
    static byte[] Bytes(int[] f) { var b = new byte[f.Length * 4]; Buffer.BlockCopy(f, 0, b, 0, b.Length); return b; }
    static byte[] Bytes(ushort[] f) { var b = new byte[f.Length * 2]; Buffer.BlockCopy(f, 0, b, 0, b.Length); return b; }

    /// <summary>
    /// Gathers the single binary buffer and the bufferView and accessor lists that the JSON refers
    /// to by index, so views and accessors must be created in the same order as their indices are
    /// used.
    /// </summary>
    class Builder
    {
        public List<byte> Bin = new List<byte>();
        public List<object> Views = new List<object>();
        public List<object> Accs = new List<object>();

        /// <summary>
        /// Pads with zero bytes to a multiple of 4 so every view, and so every float or int
        /// accessor, starts on an aligned offset.
        /// </summary>
        void Align() { while (Bin.Count % 4 != 0) Bin.Add(0); }
        /// <summary>
        /// Aligns, records the offset where the data starts, appends the data and returns the new
        /// view index; a target of 0 means no target key is written, as for images, inverse bind
        /// matrices and animation data.
        /// </summary>
        public int View(byte[] data, int target)
        {
            Align();
            var v = new Dictionary<string, object> { { "buffer", 0 }, { "byteOffset", Bin.Count }, { "byteLength", data.Length } };
            Bin.AddRange(data);
            if (target != 0) v["target"] = target;
            Views.Add(v);
            return Views.Count - 1;
        }
        /// <summary>
        /// Creates one view per accessor, so accessors never share a view; when min is given, max
        /// must be given too, since both are read.
        /// </summary>
        public int Acc(byte[] data, int target, int comp, int count, string type, double[] min, double[] max)
        {
            int view = View(data, target);
            var a = new Dictionary<string, object>
            {
                { "bufferView", view }, { "componentType", comp }, { "count", count }, { "type", type }
            };
            if (min != null) { a["min"] = min.Cast<object>().ToArray(); a["max"] = max.Cast<object>().ToArray(); }
            Accs.Add(a);
            return Accs.Count - 1;
        }
    }

    /// <summary>
    /// Boxes the doubles into an object array so the serializer writes them as a JSON number array.
    /// </summary>
    static object[] Arr(params double[] v) { return v.Cast<object>().ToArray(); }

    public static string Export(string path, SceneData sc, List<Anim> anims)
    {
        var b = new Builder();
        var nodes = new List<object>();
        var meshes = new List<object>();
        var materials = new List<object>();
        var textures = new List<object>();
        var images = new List<object>();
        var skins = new List<object>();
        var roots = new List<object>();

        // Bones are added to nodes before any mesh, which keeps bone i at node i; skin joints,
        // children lists and animation targets all depend on this.
        int nb = sc.Bones.Count;
        var worlds = nb > 0 ? Rig.Worlds(sc.Bones, false) : new double[0][];
        var kids = new List<int>[nb];
        for (int i = 0; i < nb; i++) kids[i] = new List<int>();
        // Builds each bone's child list from the parent index; a negative parent makes the bone a
        // scene root.
        for (int i = 0; i < nb; i++)
        {
            int p = sc.Bones[i].Parent;
            if (p >= 0) kids[p].Add(i); else roots.Add(i);
        }
        for (int i = 0; i < nb; i++)
        {
            var bo = sc.Bones[i];
            var node = new Dictionary<string, object>
            {
                { "name", bo.Name },
                { "translation", Arr(bo.RestT) },
                { "rotation", Arr(bo.RestR) },
                { "scale", Arr(bo.RestS) }
            };
            if (kids[i].Count > 0) node["children"] = kids[i].Cast<object>().ToArray();
            nodes.Add(node);
        }
        int skinIdx = -1;
        // One inverse bind matrix per bone, 16 floats each, taken from the inverse of the world
        // matrix Rig.Worlds returns; for 3 bones that is 48 floats as a MAT4 accessor with count
        // 3.
        if (nb > 0)
        {
            var mats = new float[nb * 16];
            for (int i = 0; i < nb; i++)
            {
                var inv = Rig.InvAffine(worlds[i]);
                for (int k = 0; k < 16; k++) mats[i * 16 + k] = (float)inv[k];
            }
            int ibm = b.Acc(Bytes(mats), 0, 5126, nb, "MAT4", null, null);
            skins.Add(new Dictionary<string, object>
            {
                { "name", "Scheletro" }, { "inverseBindMatrices", ibm },
                { "joints", Enumerable.Range(0, nb).Cast<object>().ToArray() },
                { "skeleton", roots.Count > 0 ? roots[0] : 0 }
            });
            // Only one skin exists, so every rigged mesh node points to index 0.
            skinIdx = 0;
        }

        var texIndex = new Dictionary<string, int>();
        // Mesh nodes are appended after the root bones, so every mesh node is a top-level node of
        // the scene.
        var sceneNodes = new List<object>(roots);
        int exported = 0;

        foreach (var o in sc.Objects)
        {
            if (o.Hidden) continue;
            var m = Meshes.For(o);
            // An object counts as rigged only if Rig.IsRigged says so and the scene has bones;
            // rigged objects use their rest positions from RestMV, while the rest are passed
            // through Meshes.Transform with the object, since the mesh node carries no transform
            // of its own.
            bool rigged = Rig.IsRigged(o) && nb > 0;
            int nv = m.V.Length;
            var pos = new V3[nv];
            for (int i = 0; i < nv; i++)
                pos[i] = rigged ? new V3(o.RestMV[i * 3], o.RestMV[i * 3 + 1], o.RestMV[i * 3 + 2]) : Meshes.Transform(m.V[i], o);

            var nrm = new V3[nv];
            // Faces are fanned from their first corner, and each triangle's unnormalized cross
            // product is added to its three vertices, so larger triangles weigh more in the
            // smoothed normal.
            foreach (var f in m.F)
                for (int k = 1; k + 1 < f.I.Length; k++)
                {
                    var p0 = pos[f.I[0]]; var p1 = pos[f.I[k]]; var p2 = pos[f.I[k + 1]];
                    var nq = (p1 - p0).Cross(p2 - p0);
                    nrm[f.I[0]] += nq; nrm[f.I[k]] += nq; nrm[f.I[k + 1]] += nq;
                }

            var P = new List<float>(); var N = new List<float>(); var U = new List<float>();
            var J = new List<ushort>(); var Wt = new List<float>();
            // UVs are exported only when both the per-corner UV array and the per-face start
            // offsets exist.
            bool uv = m.UV != null && m.Start != null;
            var mn = new double[] { 1e18, 1e18, 1e18 }; var mx = new double[] { -1e18, -1e18, -1e18 };
            // cv records, for each emitted vertex, the source vertex it came from; the morph
            // targets use it to map deltas onto the flattened vertices.
            var cv = new List<int>();

            // Emits one corner: vi indexes positions, normals and skin data, ci indexes the
            // per-corner UVs; it also grows the position bounds that POSITION's min and max need.
            Action<int, int> emit = (vi, ci) =>
            {
                cv.Add(vi);
                var p = pos[vi];
                P.Add((float)p.X); P.Add((float)p.Y); P.Add((float)p.Z);
                mn[0] = Math.Min(mn[0], p.X); mn[1] = Math.Min(mn[1], p.Y); mn[2] = Math.Min(mn[2], p.Z);
                mx[0] = Math.Max(mx[0], p.X); mx[1] = Math.Max(mx[1], p.Y); mx[2] = Math.Max(mx[2], p.Z);
                var n = nrm[vi]; double ln = Math.Sqrt(n.Dot(n));
                // A near-zero summed normal, as on a degenerate area, falls back to +Y.
                n = ln > 1e-12 ? n * (1 / ln) : new V3(0, 1, 0);
                N.Add((float)n.X); N.Add((float)n.Y); N.Add((float)n.Z);
                if (uv) { U.Add((float)m.UV[ci * 2]); U.Add((float)m.UV[ci * 2 + 1]); }
                if (rigged)
                    for (int k = 0; k < 4; k++)
                    {
                        // Negative joint indices are clamped to 0 because JOINTS_0 is written as
                        // unsigned shorts; exactly 4 joints and weights are read per vertex.
                        J.Add((ushort)Math.Max(0, o.SkJ[vi * 4 + k]));
                        Wt.Add((float)o.SkW[vi * 4 + k]);
                    }
            };
            // Every triangle gets its own three vertices: a 5-corner face gives 3 triangles and 9
            // emitted vertices, with UV corners Start[fi], Start[fi]+k and Start[fi]+k+1.
            for (int fi = 0; fi < m.F.Length; fi++)
            {
                var vs = m.F[fi].I;
                int cBase = uv ? m.Start[fi] : 0;
                for (int k = 1; k + 1 < vs.Length; k++) { emit(vs[0], cBase); emit(vs[k], cBase + k); emit(vs[k + 1], cBase + k + 1); }
            }
            int cnt = P.Count / 3;
            // An object without triangles is skipped before any accessor, material or node is
            // created for it.
            if (cnt == 0) continue;

            var attrs = new Dictionary<string, object>();
            // 34962 and 34963 are the glTF array and element-array buffer targets; 5126 is float,
            // 5123 unsigned short and 5125 unsigned int.
            attrs["POSITION"] = b.Acc(Bytes(P.ToArray()), 34962, 5126, cnt, "VEC3", mn, mx);
            attrs["NORMAL"] = b.Acc(Bytes(N.ToArray()), 34962, 5126, cnt, "VEC3", null, null);
            if (uv) attrs["TEXCOORD_0"] = b.Acc(Bytes(U.ToArray()), 34962, 5126, cnt, "VEC2", null, null);
            if (rigged)
            {
                attrs["JOINTS_0"] = b.Acc(Bytes(J.ToArray()), 34962, 5123, cnt, "VEC4", null, null);
                attrs["WEIGHTS_0"] = b.Acc(Bytes(Wt.ToArray()), 34962, 5126, cnt, "VEC4", null, null);
            }
            // Since vertices are never shared, the index list is simply 0, 1, 2 ... cnt-1.
            var idx = new int[cnt];
            for (int i = 0; i < cnt; i++) idx[i] = i;
            int idxAcc = b.Acc(Bytes(idx), 34963, 5125, cnt, "SCALAR", null, null);

            // Materiale
            var baseC = Color4.From(o.ColorArgb);
            var mat = new Dictionary<string, object>
            {
                { "name", o.Name }, { "doubleSided", true }
            };
            var pbr = new Dictionary<string, object>
            {
                { "metallicFactor", Math.Max(0, Math.Min(1, o.Metallic)) },
                { "roughnessFactor", Math.Max(0, Math.Min(1, o.Roughness)) }
            };
            // An emissive colour of 0 means no emission; a strength of 0 or less counts as 1, and
            // each channel is capped at 1, so 0.5 with strength 3 becomes 1.
            if (o.EmissiveArgb != 0)
            {
                var e = Color4.From(o.EmissiveArgb);
                double es = o.EmissiveStrength <= 0 ? 1 : o.EmissiveStrength;
                mat["emissiveFactor"] = Arr(Math.Min(1, e.R * es), Math.Min(1, e.G * es), Math.Min(1, e.B * es));
            }
            TexImg normTex = o.NormalTexId != null ? sc.Textures.FirstOrDefault(t => t.Id == o.NormalTexId) : null;
            if (normTex != null && normTex.Data != null)
            {
                // Senza UV la normal map e' senza senso: si esporta solo se la mesh li ha.
                if (uv)
                {
                    // texIndex is keyed by texture Id, so one image is stored once even when several
                    // objects, or both normal and base colour slots, use it.
                    if (!texIndex.TryGetValue(normTex.Id, out int ni))
                    {
                        // The stored image is Base64 text; data starting with 0xFF 0xD8, the JPEG
                        // start marker, is labelled JPEG and anything else PNG.
                        var data = Convert.FromBase64String(normTex.Data);
                        string mime = data.Length > 3 && data[0] == 0xFF && data[1] == 0xD8 ? "image/jpeg" : "image/png";
                        int bv = b.View(data, 0);
                        images.Add(new Dictionary<string, object> { { "bufferView", bv }, { "mimeType", mime } });
                        textures.Add(new Dictionary<string, object> { { "source", images.Count - 1 } });
                        ni = textures.Count - 1;
                        texIndex[normTex.Id] = ni;
                    }
                    mat["normalTexture"] = new Dictionary<string, object> { { "index", ni } };
                }
            }
            TexImg tex = o.TexId != null ? sc.Textures.FirstOrDefault(t => t.Id == o.TexId) : null;
            // Opacity reaches the base colour alpha only in blend mode 2; other modes keep 1.
            double alpha = o.AlphaMode == 2 ? o.Opacity : 1.0;
            if (tex != null && tex.Data != null)
            {
                // With a texture and UVs the factor is white so the texture colour is not tinted;
                // without UVs the texture is dropped and the object colour is used as if it had
                // none.
                if (uv)
                {
                    if (!texIndex.TryGetValue(tex.Id, out int ti))
                    {
                        var data = Convert.FromBase64String(tex.Data);
                        string mime = data.Length > 3 && data[0] == 0xFF && data[1] == 0xD8 ? "image/jpeg" : "image/png";
                        int bv = b.View(data, 0);
                        images.Add(new Dictionary<string, object> { { "bufferView", bv }, { "mimeType", mime } });
                        textures.Add(new Dictionary<string, object> { { "source", images.Count - 1 } });
                        ti = textures.Count - 1;
                        texIndex[tex.Id] = ti;
                    }
                    pbr["baseColorTexture"] = new Dictionary<string, object> { { "index", ti } };
                    pbr["baseColorFactor"] = Arr(1, 1, 1, alpha);
                }
                else pbr["baseColorFactor"] = Arr(baseC.R, baseC.G, baseC.B, alpha);
            }
            else pbr["baseColorFactor"] = Arr(baseC.R, baseC.G, baseC.B, alpha);
            mat["pbrMetallicRoughness"] = pbr;
            // Mode 1 maps to MASK with the object's cutoff, 2 to BLEND, and any other value writes
            // no alphaMode, which glTF reads as opaque.
            if (o.AlphaMode == 1) { mat["alphaMode"] = "MASK"; mat["alphaCutoff"] = o.AlphaCut; }
            else if (o.AlphaMode == 2) mat["alphaMode"] = "BLEND";
            materials.Add(mat);

            var prim = new Dictionary<string, object>
            {
                { "attributes", attrs }, { "indices", idxAcc },
                { "material", materials.Count - 1 }
            };
            var meshJ = new Dictionary<string, object> { { "name", o.Name }, { "primitives", new object[] { prim } } };
            // Forme espressive come morph target: per ogni chiave uno scostamento di posizione
            // per ciascun vertice emesso, con il peso attuale della scena come peso iniziale.
            if (Rig.HasMorphs(o))
            {
                var targets = new List<object>(); var tNames = new List<object>(); var tWeights = new List<object>();
                foreach (var name in o.MorphNames)
                {
                    if (!Rig.MorphDeltas(o, name, out int[] vids, out float[] d)) continue;
                    // Expands the sparse deltas into a dense per-vertex array; ids at or beyond
                    // the vertex count are ignored and vertices with no entry keep a zero delta.
                    var del = new float[nv * 3];
                    for (int k = 0; k < vids.Length; k++) if (vids[k] < nv)
                    { del[vids[k] * 3] = d[k * 3]; del[vids[k] * 3 + 1] = d[k * 3 + 1]; del[vids[k] * 3 + 2] = d[k * 3 + 2]; }
                    var arr = new float[cnt * 3];
                    var tmn = new double[] { 1e18, 1e18, 1e18 }; var tmx = new double[] { -1e18, -1e18, -1e18 };
                    // Copies each emitted vertex's delta through cv, so the target has exactly cnt
                    // entries to match POSITION, with its own bounds.
                    for (int i = 0; i < cnt; i++)
                        for (int k = 0; k < 3; k++)
                        {
                            float v = del[cv[i] * 3 + k]; arr[i * 3 + k] = v;
                            tmn[k] = Math.Min(tmn[k], v); tmx[k] = Math.Max(tmx[k], v);
                        }
                    targets.Add(new Dictionary<string, object> { { "POSITION", b.Acc(Bytes(arr), 34962, 5126, cnt, "VEC3", tmn, tmx) } });
                    tNames.Add(name);
                    // The scene's current weight for the key becomes the mesh's default weight;
                    // names go into extras.targetNames because glTF has no standard field for
                    // them.
                    tWeights.Add(sc.GetMorph(name));
                }
                // If every key fails Rig.MorphDeltas, no targets, weights or names are written.
                if (targets.Count > 0)
                {
                    prim["targets"] = targets.ToArray();
                    meshJ["weights"] = tWeights.ToArray();
                    meshJ["extras"] = new Dictionary<string, object> { { "targetNames", tNames.ToArray() } };
                }
            }
            meshes.Add(meshJ);
            var nd = new Dictionary<string, object> { { "name", o.Name }, { "mesh", meshes.Count - 1 } };
            if (rigged) nd["skin"] = skinIdx;
            nodes.Add(nd);
            sceneNodes.Add(nodes.Count - 1);
            exported++;
        }

        var animations = new List<object>();
        int nAnimOut = 0;
        if (nb > 0 && anims != null)
            foreach (var an in anims)
            {
            // At least one frame is sampled; times are frame divided by fps, with fps floored at
            // 1, so frame 3 at 30 fps is at 0.1 seconds.
            int frames = Math.Max(1, an.Length);
            var times = new float[frames];
            for (int f = 0; f < frames; f++) times[f] = (float)f / Math.Max(1, an.Fps);
            // Per-bone sample arrays: 3 floats per frame for translation and scale, 4 for
            // rotation.
            var rT = new float[nb][]; var rR = new float[nb][]; var rS = new float[nb][];
            for (int i = 0; i < nb; i++) { rT[i] = new float[frames * 3]; rR[i] = new float[frames * 4]; rS[i] = new float[frames * 3]; }
            bool ok = true;
            for (int f = 0; f < frames && ok; f++)
            {
                // A failure to evaluate any frame, or a pose that AnimUtil.Fits rejects, drops the
                // whole animation rather than writing part of it.
                if (!AnimUtil.Evaluate(an, f, an.Loop, out var pb, out var mw) || !AnimUtil.Fits(sc, pb)) { ok = false; break; }
                for (int i = 0; i < nb; i++)
                {
                    // Each bone reads 8 pose values: offsets 0-2 are added to the rest
                    // translation, 3-6 are a quaternion combined with the rest rotation by
                    // Rig.QMul, and 7 multiplies the rest scale.
                    var bo = sc.Bones[i]; int o0 = i * 8;
                    var r = Rig.QNorm(Rig.QMul(bo.RestR, new double[] { pb[o0 + 3], pb[o0 + 4], pb[o0 + 5], pb[o0 + 6] }));
                    // Flips a quaternion whose dot product with the previous frame's is negative;
                    // q and -q are the same rotation, and keeping them in one hemisphere stops
                    // LINEAR interpolation from spinning the long way round.
                    if (f > 0)
                    {
                        int p = (f - 1) * 4;
                        if (r[0] * rR[i][p] + r[1] * rR[i][p + 1] + r[2] * rR[i][p + 2] + r[3] * rR[i][p + 3] < 0)
                            r = new double[] { -r[0], -r[1], -r[2], -r[3] };
                    }
                    for (int k = 0; k < 4; k++) rR[i][f * 4 + k] = (float)r[k];
                    for (int k = 0; k < 3; k++)
                    {
                        rT[i][f * 3 + k] = (float)(bo.RestT[k] + pb[o0 + k]);
                        rS[i][f * 3 + k] = (float)(bo.RestS[k] * pb[o0 + 7]);
                    }
                }
            }
            // Accessors already added for a dropped animation's frames are not created, since the
            // time accessor comes after this check.
            if (!ok) continue;
            // The time accessor needs min and max under glTF, here 0 and the last sample time; all
            // channels of the animation share it.
            int tAcc = b.Acc(Bytes(times), 0, 5126, frames, "SCALAR",
                new double[] { 0 }, new double[] { times[frames - 1] });
            var samplers = new List<object>();
            var channels = new List<object>();
            // Each channel gets its own sampler with LINEAR interpolation; the bone index is used
            // directly as the node index.
            Action<int, string, float[], string, int> addCh = (bone, chPath, data, type, comps) =>
            {
                int outT = b.Acc(Bytes(data), 0, 5126, frames, type, null, null);
                samplers.Add(new Dictionary<string, object> { { "input", tAcc }, { "output", outT }, { "interpolation", "LINEAR" } });
                channels.Add(new Dictionary<string, object> { { "sampler", samplers.Count - 1 }, { "target", new Dictionary<string, object> { { "node", bone }, { "path", chPath } } } });
            };
            // A channel is written only when some frame departs from the rest value by more than
            // 1e-6, so bones that never move add no data.
            for (int i = 0; i < nb; i++)
            {
                var bo = sc.Bones[i];
                bool movT = false, movR = false, movS = false;
                for (int f = 0; f < frames; f++)
                {
                    for (int k = 0; k < 3; k++)
                    {
                        if (Math.Abs(rT[i][f * 3 + k] - bo.RestT[k]) > 1e-6) movT = true;
                        if (Math.Abs(rS[i][f * 3 + k] - bo.RestS[k]) > 1e-6) movS = true;
                    }
                    double dot = 0;
                    for (int k = 0; k < 4; k++) dot += rR[i][f * 4 + k] * bo.RestR[k];
                    // The absolute dot product is compared so that q and -q both count as the rest
                    // rotation; the 1e-6 margin, as for translation and scale, covers float rounding.
                    if (Math.Abs(dot) < 0.999999) movR = true;
                }
                if (movR) addCh(i, "rotation", rR[i], "VEC4", 4);
                if (movT) addCh(i, "translation", rT[i], "VEC3", 3);
                if (movS) addCh(i, "scale", rS[i], "VEC3", 3);
            }
            // An animation with no moving channel is left out and not counted.
            if (channels.Count > 0)
            {
                animations.Add(new Dictionary<string, object>
                {
                    { "name", an.Name }, { "samplers", samplers.ToArray() }, { "channels", channels.ToArray() }
                });
                nAnimOut++;
            }
            }

        // The single buffer has no uri, which in a .glb file makes it the binary chunk.
        var root = new Dictionary<string, object>
        {
            { "asset", new Dictionary<string, object> { { "version", "2.0" }, { "generator", "Nice 3D Maker" } } },
            { "scene", 0 },
            { "scenes", new object[] { new Dictionary<string, object> { { "nodes", sceneNodes.ToArray() } } } },
            { "nodes", nodes.ToArray() },
            { "buffers", new object[] { new Dictionary<string, object> { { "byteLength", b.Bin.Count } } } },
            { "bufferViews", b.Views.ToArray() },
            { "accessors", b.Accs.ToArray() }
        };
        if (meshes.Count > 0) root["meshes"] = meshes.ToArray();
        if (materials.Count > 0) root["materials"] = materials.ToArray();
        if (textures.Count > 0)
        {
            root["textures"] = textures.ToArray();
            root["images"] = images.ToArray();
        }
        if (skins.Count > 0) root["skins"] = skins.ToArray();
        if (animations.Count > 0) root["animations"] = animations.ToArray();

        // The length limit is raised to the maximum so a large scene's JSON is not refused by the
        // serializer.
        byte[] js = Encoding.UTF8.GetBytes(new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 200 }.Serialize(root));
        // Rounds up to a multiple of 4, as chunk lengths must be: a 101-byte JSON gives 104.
        int pad = (js.Length + 3) & ~3;
        int bin = (b.Bin.Count + 3) & ~3;
        // 12 bytes of file header, plus an 8-byte length-and-type header for each of the two
        // chunks.
        int total = 12 + 8 + pad + 8 + bin;
        using (var fs = new FileStream(path, FileMode.Create))
        using (var w = new BinaryWriter(fs))
        {
            w.Write(0x46546C67); // 'glTF'
            w.Write(2);
            w.Write(total);
            w.Write(pad); w.Write(0x4E4F534A); // 'JSON'
            w.Write(js);
            // The JSON chunk is padded with spaces and the binary chunk with zeros, so the written
            // lengths match the padded sizes.
            for (int i = js.Length; i < pad; i++) w.Write((byte)0x20);
            w.Write(bin); w.Write(0x004E4942); // 'BIN'
            w.Write(b.Bin.ToArray());
            for (int i = b.Bin.Count; i < bin; i++) w.Write((byte)0);
        }
        // The counts are objects actually written, bones and animations kept after the checks
        // above.
        return exported + " oggetti, " + nb + " ossa, " + nAnimOut + " animazioni, forme espressive comprese";
    }

    /// <summary>
    /// The alpha byte is ignored; each sRGB channel 0..255 becomes a linear 0..1 value, as glTF
    /// factors are linear (the importer turns them back to sRGB).
    /// </summary>
    struct Color4 { public double R, G, B; public static Color4 From(int argb) { return new Color4 { R = Math.Pow(((argb >> 16) & 255) / 255.0, 2.2), G = Math.Pow(((argb >> 8) & 255) / 255.0, 2.2), B = Math.Pow((argb & 255) / 255.0, 2.2) }; } }
}
