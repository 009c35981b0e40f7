/*
 * Holds an editable polygon mesh in several parallel lists: vertex positions in V, N-gon
 * corner-index arrays in F, an optional per-face UV list FUV, a set of seam edge keys, and
 * optional four-joint skin rows in SkJ/SkW that line up with V. From reads a SceneObject's flat
 * arrays, or welds its raw primitive mesh, into these lists. The editing operations then rewrite
 * the lists, and To or ToPositions flatten them back into the object. Operations that append
 * vertices call SkinCopy, SkinBlend or copy skin rows directly, in the same order as V. Compact
 * renumbers faces, seams and skin together whenever unused vertices are dropped. Edges are
 * identified by the 64-bit key from EK, and EdgeFaces and Neighbors build adjacency from F only
 * when called, so their results go stale once F changes.
 */
using System;
using System.Collections.Generic;

/// <summary>Live editable mesh: VERTICES ARE INDEX-STABLE (mirror symmetry,
///  lasting selections). FUV holds one UV polygon per face, parallel to F.</summary>
public class EMesh {
    // Vertices are index-stable: mirror symmetry, and selections that survive edits.
    public List<V3> V = new List<V3>();
    // Faces are arbitrary N-gons (CCW).
    public List<int[]> F = new List<int[]>();
    /// <summary>
    /// Null means the mesh has no UVs. Each entry holds 2·n doubles for an n-corner face, with
    /// corners in the same order as that face in F. Every operation that rebuilds F builds the new
    /// FUV in the same pass, so the two lists never disagree on face index.
    /// </summary>
    public List<double[]> FUV; // parallel to F: per-corner UV pairs
    /// <summary>
    /// Keys come from EK, so an edge is the same key whichever way it is walked. Compact remaps
    /// these keys when vertices are renumbered, and To drops any key whose ends are out of range.
    /// </summary>
    public HashSet<long> Seams = new HashSet<long>();
    // Skinning: four joint indices and four weights per vertex, parallel to V (null when unskinned).
    public List<int[]> SkJ;
    /// <summary>
    /// Each row lines up with the joint row at the same index in SkJ. The skin helpers test only
    /// SkJ for null, so SkW is expected to be present whenever SkJ is.
    /// </summary>
    public List<double[]> SkW;

    // ---- skinning: one influence set per vertex, rides the topology ----
    // Every editing op that adds vertices runs through these so SkJ/SkW never
    // fall out of step with V.

    // Copy one vertex's influences onto a newly appended vertex.
    void SkinCopy(int src) {
        // An unskinned mesh needs no work here. The vertex was already appended to V, and only the
        // skin lists would have to grow to match it.
        if (SkJ == null) return;
        // The rows are cloned, so a later change to the source vertex's influences does not also
        // change the new vertex, and the reverse holds too.
        SkJ.Add((int[])SkJ[src].Clone());
        SkW.Add((double[])SkW[src].Clone());
    }
    // Weight a newly created vertex by the shares of the vertices it's derived from
    // — e.g. a centroid or a midpoint for a new edge vertex — keeping the four
    // strongest joints, normalised.
    void SkinBlend(int[] verts, double[] share) {
        // Worked case: two sources with share 0.5 each. Source a has joint 2 at weight 1. Source b
        // has joint 2 at 0.4 and joint 5 at 0.6. The accumulator ends as {2: 0.7, 5: 0.3}, which
        // already sums to 1.
        if (SkJ == null) return;
        var acc = new Dictionary<int, double>();
        for (int i = 0; i < verts.Length; i++)
            for (int k = 0; k < 4; k++) {
                double w = SkW[verts[i]][k] * share[i];
                // Weights of zero or less are skipped, so the empty slots of a row (joint 0 at
                // weight 0) do not add joint 0 to the blend.
                if (w <= 0) continue;
                int jo = SkJ[verts[i]][k];
                acc[jo] = acc.TryGetValue(jo, out var cur) ? cur + w : w;
            }
        var top = new List<KeyValuePair<int, double>>(acc);
        // Sorting puts the strongest joint first, so the loop below keeps the heaviest four when
        // more than four joints contributed.
        top.Sort((a, b) => b.Value.CompareTo(a.Value));
        int[] j = new int[4]; double[] w2 = new double[4]; double total = 0;
        // When fewer than four joints contributed, the remaining slots stay at joint 0 with weight
        // 0.
        for (int k = 0; k < 4 && k < top.Count; k++) { j[k] = top[k].Key; w2[k] = top[k].Value; total += w2[k]; }
        // After dropping a fifth or later joint, this rescales the kept weights back to a sum of
        // 1. When no weight was positive, total is 0 and the row stays all zeros instead of
        // dividing by zero.
        if (total > 0) for (int k = 0; k < 4; k++) w2[k] /= total;
        // The row is appended to the end of the lists, so the caller must have appended exactly
        // one matching vertex to V just before this call.
        SkJ.Add(j); SkW.Add(w2);
    }

    // ---- undirected edge key: smaller index in the high half ----
    public static long EK(int a, int b) { return a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a; }
    /// <summary>
    /// Returns the high half, which EK fills with the smaller index. Example: EK(7, 3) packs 3 into
    /// the high half and 7 into the low half, so EA gives 3 and EB gives 7. This assumes
    /// non-negative indices.
    /// </summary>
    public static int  EA(long k) { return (int)(k >> 32); }
    /// <summary>
    /// Masking the low 32 bits recovers the larger index that EK stored through the uint cast.
    /// </summary>
    public static int  EB(long k) { return (int)(k & 0xffffffff); }

    /// <summary>
    /// Face arrays, seams, skin rows and UV arrays are each copied into new containers, so edits on
    /// the clone's faces, seams, skin or UVs do not reach this mesh.
    /// </summary>
    public EMesh Clone() {
        var m = new EMesh();
        m.V.AddRange(V);
        m.Seams = new HashSet<long>(Seams);
        foreach (var f in F) m.F.Add((int[])f.Clone());
        if (SkJ != null) { m.SkJ = new List<int[]>(); m.SkW = new List<double[]>();
            for (int i = 0; i < SkJ.Count; i++) { m.SkJ.Add((int[])SkJ[i].Clone()); m.SkW.Add((double[])SkW[i].Clone()); } }
        if (FUV != null) {
            m.FUV = new List<double[]>();
            foreach (var f in FUV) m.FUV.Add((double[])f.Clone());
        }
        return m;
    }

    /// <summary>
    /// Only the vertex list is new. Faces, UVs, seams and skin lists are the same objects as in
    /// this mesh, so any in-place change to them through either mesh shows in both.
    /// </summary>
    public EMesh WithVerts() { var m = new EMesh(); m.V.AddRange(V); m.Seams = Seams; m.F = F; m.FUV = FUV;
        m.SkJ = SkJ; m.SkW = SkW; return m; }   // shares topology and rig arrays — read-only

    // Write only the positions when the vertex count is unchanged; otherwise a full To.
    public void ToPositions(SceneObject o) {
        // Falls back to the full To when the object is not a custom mesh or its position array no
        // longer holds three doubles per vertex. Example: 8 vertices against an MV of 30 doubles
        // takes the fallback.
        if (!o.Custom || o.MV.Length != V.Count * 3) { To(o); return; }
        // A new array replaces MV instead of being written into the old one. The old array is kept
        // so both arrays can be passed on after the swap.
        var prev = o.MV; var mv = new double[V.Count * 3];
        for (int i = 0; i < V.Count; i++) { mv[i*3]=V[i].X; mv[i*3+1]=V[i].Y; mv[i*3+2]=V[i].Z; }
        o.MV = mv;
        // A rest basis already sized to this mesh follows the new positions.
        if ((o.SkJ != null || Rig.HasMorphs(o)) && o.RestMV != null && o.RestMV.Length == mv.Length) o.RestMV = (double[])mv.Clone();
        Meshes.Reuse(prev, mv);
    }
    /// <summary>
    /// There are two paths. A custom object is read back from its flat arrays; any other object is
    /// rebuilt from its raw primitive mesh, with coincident vertices welded.
    /// </summary>
    public static EMesh From(SceneObject o) {
        var m = new EMesh();
        if (o.Custom) {
            // The i + 2 bound ignores a trailing partial triple instead of reading past the end of
            // MV.
            for (int i = 0; i + 2 < o.MV.Length; i += 3) m.V.Add(new V3(o.MV[i], o.MV[i+1], o.MV[i+2]));
            // Seams are stored as flat index pairs, and an odd trailing entry is ignored.
            if (o.Seams != null) for (int i = 0; i + 1 < o.Seams.Length; i += 2) m.Seams.Add(EK(o.Seams[i], o.Seams[i+1]));
            // The skin is accepted only when both arrays hold exactly four entries per vertex.
            // Otherwise SkJ stays null and the mesh is treated as unskinned.
            if (o.SkJ != null && o.SkW != null && o.SkJ.Length == m.V.Count * 4 && o.SkW.Length == m.V.Count * 4) {
                m.SkJ = new List<int[]>(); m.SkW = new List<double[]>();
                for (int i = 0; i < m.V.Count; i++) {
                    m.SkJ.Add(new int[]{o.SkJ[i*4],o.SkJ[i*4+1],o.SkJ[i*4+2],o.SkJ[i*4+3]});
                    m.SkW.Add(new double[]{o.SkW[i*4],o.SkW[i*4+1],o.SkW[i*4+2],o.SkW[i*4+3]});
                }
            }
            // u counts the face corners read so far. Corner u's UV pair therefore starts at
            // MUV[u·2].
            int p = 0, u = 0; bool hasUV = o.MUV != null; if (hasUV) m.FUV = new List<double[]>();
            while (p < o.MF.Length) {
                // MF is run-length coded: a corner count, then that many indices. Example:
                // [4,0,1,2,3, 3,0,3,4] decodes to the quad [0,1,2,3] followed by the triangle
                // [0,3,4].
                int n = o.MF[p++];
                // Reading stops at the first face with fewer than three corners or one that would
                // overrun MF. All faces after it are dropped, not just the bad one.
                if (n < 3 || p + n > o.MF.Length) break;
                var f = new int[n];
                for (int k = 0; k < n; k++) f[k] = o.MF[p++];
                m.F.Add(f);
                if (hasUV) {
                    var fu = new double[n * 2];
                    // A MUV that is too short pads the missing coordinates with 0 instead of
                    // throwing.
                    for (int k = 0; k < n * 2; k++) { int j = u * 2 + k; fu[k] = j < o.MUV.Length ? o.MUV[j] : 0; }
                    m.FUV.Add(fu); u += n;
                }
            }
            // Compact removes vertices that no face references and renumbers faces, seams and skin
            // to match.
            m.Compact();
            return m;
        }
        // Weld by rounded coordinates, preserving face order.
        var raw = Meshes.ForRaw(o);
        // map takes a raw vertex index to its welded index in m.V, and faces are rewritten through
        // it below.
        var map = new int[raw.V.Length];
        var idx = new Dictionary<string, int>();
        for (int i = 0; i < raw.V.Length; i++) {
            var v = raw.V[i];
            // rounded to 1e-4; the +0 folds -0 into 0
            string key = (Math.Round(v.X * 1e4) + 0) + "," + (Math.Round(v.Y * 1e4) + 0) + "," + (Math.Round(v.Z * 1e4) + 0);
            int n;
            // The first raw vertex with a given key keeps its exact position and becomes the
            // welded vertex. Later raw vertices with that key reuse its index.
            if (!idx.TryGetValue(key, out n)) { n = m.V.Count; m.V.Add(v); idx[key] = n; }
            map[i] = n;
        }
        foreach (var rf in raw.F) {
            var ids = new List<int>();
            // Neighbouring corners that welded onto the same vertex are collapsed into one.
            foreach (int x in rf.I) { int i2 = map[x]; if (ids.Count == 0 || ids[ids.Count - 1] != i2) ids.Add(i2); }
            // The closing pair of corners is checked too, because the face wraps from its last
            // corner back to its first.
            if (ids.Count > 1 && ids[0] == ids[ids.Count - 1]) ids.RemoveAt(ids.Count - 1);
            // A face left with fewer than three distinct consecutive corners after welding is
            // dropped.
            if (ids.Count >= 3) m.F.Add(ids.ToArray());
        }
        // Orient faces away from the mesh centroid.
        if (o.Kind != PrimitiveKind.Piano) {
            var cen = new V3();
            foreach (var v in m.V) cen += v;
            // Math.Max guards the division when no vertex survived.
            cen = cen * (1.0 / Math.Max(1, m.V.Count));
            for (int i = 0; i < m.F.Count; i++) {
                var f = m.F[i]; var cc = new V3();
                foreach (int x in f) cc = cc + m.V[x];
                cc = cc * (1.0 / f.Length);
                // The test compares each face's own normal with the direction from the mesh
                // centroid to the face centroid. A face whose normal points back toward the centre
                // has its corner order reversed.
                if (m.Normal(f).Dot(cc - cen) < 0) Array.Reverse(f);
            }
        }
        // Compact also drops any welded vertex that was left in no face after degenerate faces
        // were discarded.
        m.Compact();
        return m;
    }

    // Merge an edited mesh back into the object as a custom mesh: positions,
    // faces, UVs, seams and skin.
    public void To(SceneObject o) {
        // Vertex count before the write, to tell a topology change apart.
        int oldVn = o.MV != null ? o.MV.Length / 3 : -1;
        // Compact runs first, so the written arrays carry no unused vertices. It also makes
        // V.Count the final count that is compared with oldVn below.
        Compact();
        var mv = new double[V.Count * 3];
        for (int i = 0; i < V.Count; i++) { mv[i*3]=V[i].X; mv[i*3+1]=V[i].Y; mv[i*3+2]=V[i].Z; }
        var fa = new List<int>();
        // Faces are written as a count followed by the indices, the same layout From decodes.
        foreach (var f in F) { fa.Add(f.Length); fa.AddRange(f); }
        double[] fuv = null;
        // UVs are written only when FUV lines up one-to-one with F. Otherwise MUV becomes null.
        if (FUV != null && FUV.Count == F.Count) {
            var fl2 = new List<double>();
            foreach (var f in FUV) fl2.AddRange(f);
            fuv = fl2.ToArray();
        }
        o.MV = mv; o.MF = fa.ToArray(); o.MUV = fuv;
        // Seam keys whose ends fall outside the vertex range are dropped. If none survive, the
        // object gets null instead of an empty array.
        if (Seams.Count > 0) {
            var sl = new List<int>();
            foreach (var key in Seams)
                if (EA(key) < V.Count && EB(key) < V.Count) { sl.Add(EA(key)); sl.Add(EB(key)); }
            o.Seams = sl.Count > 0 ? sl.ToArray() : null;
        } else o.Seams = null;
        // An intact skin is kept and its rest basis repointed to the written geometry.
        if (SkJ != null && SkJ.Count == V.Count) {
            // The skin is flattened to four joints and four weights per vertex, the layout From
            // requires before it will accept a skin.
            var j = new int[V.Count * 4]; var w = new double[V.Count * 4];
            for (int i = 0; i < V.Count; i++) for (int k = 0; k < 4; k++) { j[i*4+k] = SkJ[i][k]; w[i*4+k] = SkW[i][k]; }
            o.SkJ = j; o.SkW = w; o.RestMV = (double[])mv.Clone();
        } else { o.SkJ = null; o.SkW = null;
                 // Morph rest pose follows a vertex-preserving edit.
                 o.RestMV = (o.MorphData != null && oldVn == V.Count) ? (double[])mv.Clone() : null; }
        // A changed vertex count makes the morph library the wrong length: drop it.
        if (o.MorphData != null && oldVn != V.Count) { o.MorphNames = null; o.MorphData = null; o.RestMV = o.SkJ != null ? o.RestMV : null; }
    }

    // ---- topology ----

    public V3 Normal(int[] f) {
        // Computes the normal with Newell's sums over the polygon's edges, which also gives a
        // usable normal for concave or non-planar N-gons. Example: corners (0,0,0), (1,0,0),
        // (0,1,0) give nz = 1 and nx = ny = 0, so counter-clockwise corners face +Z.
        double nx = 0, ny = 0, nz = 0;
        for (int i = 0; i < f.Length; i++) {
            var c = V[f[i]]; var n = V[f[(i + 1) % f.Length]];
            nx += (c.Y - n.Y) * (c.Z + n.Z);
            ny += (c.Z - n.Z) * (c.X + n.X);
            nz += (c.X - n.X) * (c.Y + n.Y);
        }
        return new V3(nx, ny, nz).Unit();
    }
    public V3[] VertexNormals() {
        var n = new V3[V.Count];
        // Each face adds its unit normal, so a small face pulls a vertex normal as much as a large
        // one does.
        foreach (var f in F) { var fn = Normal(f); foreach (int i in f) n[i] = n[i] + fn; }
        for (int i = 0; i < n.Length; i++) n[i] = n[i].Unit();
        return n;
    }
    public List<int>[] Neighbors() {
        var adj = new List<int>[V.Count];
        for (int i = 0; i < adj.Length; i++) adj[i] = new List<int>();
        // es removes duplicate undirected edges, so an edge shared by two faces adds each end to
        // the other's list only once.
        var es = new HashSet<long>();
        foreach (var f in F)
            for (int i = 0; i < f.Length; i++) {
                int a = f[i], b = f[(i + 1) % f.Length];
                if (es.Add(EK(a, b))) { adj[a].Add(b); adj[b].Add(a); }
            }
        return adj;
    }

    /// <summary>
    /// Runs Laplacian smoothing on the given vertices only. Unselected neighbours still pull on
    /// selected vertices but never move themselves.
    /// </summary>
    public void Relax(HashSet<int> verts, int iterations, double strength) {
        var adj = Neighbors();
        for (int it = 0; it < iterations; it++) {
            // New positions are collected in d and written only after the pass. Within one
            // iteration every vertex therefore reads its neighbours' positions from before that
            // iteration.
            var d = new Dictionary<int, V3>();
            foreach (int i in verts) {
                // Indices past the adjacency array, and vertices with no edges, are skipped.
                if (i >= adj.Length || adj[i].Count == 0) continue;
                var avg = new V3();
                foreach (int j in adj[i]) avg += V[j];
                avg *= 1.0 / adj[i].Count;
                // strength scales the step toward the neighbour average. At 1 the vertex lands on
                // the average; at 0.5 it moves halfway.
                d[i] = V[i] + (avg - V[i]) * strength;
            }
            foreach (var kv in d) V[kv.Key] = kv.Value;
        }
    }

    // ---- edits ----

    public void Compact() {
        // used starts at -1 for vertices no face references. Used vertices are marked 0 and then
        // overwritten with their new index.
        var used = new int[V.Count];
        for (int i = 0; i < used.Length; i++) used[i] = -1;
        foreach (var f in F) foreach (int i in f) used[i] = 0;
        var nv = new List<V3>();
        var nSkJ = SkJ != null ? new List<int[]>() : null;
        var nSkW = SkJ != null ? new List<double[]>() : null;
        // New indices follow the old order, so surviving vertices keep their relative order. The
        // skin rows move with them.
        for (int i = 0; i < V.Count; i++) if (used[i] == 0) { used[i] = nv.Count; nv.Add(V[i]);
            if (nSkJ != null) { nSkJ.Add(SkJ[i]); nSkW.Add(SkW[i]); } }
        // When nothing is unused, the method returns and leaves faces, seams and skin untouched.
        if (nv.Count == V.Count) return;
        if (nSkJ != null) { SkJ = nSkJ; SkW = nSkW; }     // skin is compacted along with V
        foreach (var f in F)
            for (int i = 0; i < f.Length; i++) f[i] = used[f[i]];
        if (Seams.Count > 0) {
            var ns = new HashSet<long>();
            foreach (long k in Seams) {
                int a = EA(k), b = EB(k);
                // A seam survives only if both of its ends survive. It is re-keyed with the new
                // indices.
                if (a < used.Length && b < used.Length && used[a] >= 0 && used[b] >= 0) ns.Add(EK(used[a], used[b]));
            }
            Seams = ns;
        }
        V = nv;
    }

    // Shared midpoint per edge, created once and reused by both faces that share
    // it so the mesh stays watertight. Its skin is the blend of the two corners.
    int Mid(Dictionary<long, int> mid, int a, int b) {
        long k = EK(a, b);
        // The dictionary is keyed by the undirected edge, so the second face reaching an edge from
        // the other direction finds the same vertex.
        if (!mid.TryGetValue(k, out var i)) {
            i = V.Count; V.Add((V[a] + V[b]) * 0.5);
            SkinBlend(new[] { a, b }, new[] { 0.5, 0.5 });
            mid[k] = i;
        }
        return i;
    }
    /// <summary>
    /// u is a flat UV polygon, and a and b are corner positions in it, not vertex indices.
    /// </summary>
    static double[] UvMid(double[] u, int a, int b) { return new[] { (u[a * 2] + u[b * 2]) / 2, (u[a * 2 + 1] + u[b * 2 + 1]) / 2 }; }
    static double[] UvAvg(double[] u, int n) {
        double x = 0, y = 0; for (int k = 0; k < n; k++) { x += u[k * 2]; y += u[k * 2 + 1]; }
        return new[] { x / n, y / n };
    }
    static double[] UvPack(params double[][] pts) {
        var o = new double[pts.Length * 2];
        for (int k = 0; k < pts.Length; k++) { o[k * 2] = pts[k][0]; o[k * 2 + 1] = pts[k][1]; }
        return o;
    }
    static double[] UvAt(double[] u, int i) { return new[] { u[i * 2], u[i * 2 + 1] }; }
    /// <summary>
    /// Rebuilds face fi, inserting a corner after every corner whose edge to the next corner has an
    /// entry in mid. Example: quad [0,1,2,3] with vertex 9 on edge 1–2 becomes [0,1,9,2,3], and the
    /// inserted UV is the mean of the two corner UVs.
    /// </summary>
    void WithMids(int fi, Dictionary<long, int> mid, List<int[]> nf, List<double[]> nuv) {
        int[] f = F[fi]; double[] u = FUV != null ? FUV[fi] : null;
        var vl = new List<int>(); var ul = new List<double>();
        for (int i = 0; i < f.Length; i++) {
            vl.Add(f[i]); if (u != null) { ul.Add(u[i * 2]); ul.Add(u[i * 2 + 1]); }
            int m;
            if (mid.TryGetValue(EK(f[i], f[(i + 1) % f.Length]), out m)) {
                vl.Add(m);
                if (u != null) { var q = UvMid(u, i, (i + 1) % f.Length); ul.Add(q[0]); ul.Add(q[1]); }
            }
        }
        // nuv is null when the mesh has no UVs, and only the face list grows.
        nf.Add(vl.ToArray()); if (nuv != null) nuv.Add(ul.ToArray());
    }

    // Split every selected face (all faces if none) into quads around its
    // centroid, one per corner: (corner, next-edge mid, centroid, previous-edge
    // mid). Unselected faces take the new midpoints into their corner lists.
    public void Subdivide(HashSet<int> set) {
        // mid is shared across all faces, so an edge between two selected faces gets one midpoint,
        // and an unselected neighbour later picks up that same vertex.
        var mid = new Dictionary<long, int>();
        var nf = new List<int[]>(); var nuv = FUV != null ? new List<double[]>() : null;
        // Unselected faces are handled only after every selected face is split, so mid already
        // holds every new midpoint when WithMids runs.
        var keep = new List<int>();
        for (int fi = 0; fi < F.Count; fi++) {
            var f = F[fi];
            if (set != null && !set.Contains(fi)) { keep.Add(fi); continue; } // keep whole
            var u = FUV != null ? FUV[fi] : null;
            int n = f.Length;
            var cen = new V3();
            foreach (int i in f) cen += V[i];
            // The face centroid becomes a new vertex. Its skin is the equal blend of the face
            // corners, computed just below.
            int ci = V.Count; V.Add(cen * (1.0 / n));
            if (SkJ != null) {
                var verts = (int[])f.Clone();
                var share = new double[n]; for (int k = 0; k < n; k++) share[k] = 1.0 / n;
                SkinBlend(verts, share);
            }
            var m = new int[n];
            // m[i] is the midpoint of the edge from corner i to corner i+1.
            for (int i = 0; i < n; i++) m[i] = Mid(mid, f[i], f[(i + 1) % n]);
            for (int i = 0; i < n; i++) {
                // Example: the triangle [a,b,c] gives [a, mid(ab), ci, mid(ca)], [b, mid(bc), ci,
                // mid(ab)] and [c, mid(ca), ci, mid(bc)].
                nf.Add(new[] { f[i], m[i], ci, m[(i - 1 + n) % n] });
                if (u != null) nuv.Add(UvPack(UvAt(u, i), UvMid(u, i, (i + 1) % n), UvAvg(u, n), UvMid(u, (i - 1 + n) % n, i)));
            }
        }
        // Kept faces are added after all split faces, so face indices change. A face selection
        // made before this call no longer points at the same faces.
        foreach (int fi in keep) WithMids(fi, mid, nf, nuv);
        F = nf; FUV = nuv;
    }

    // Loop cut over an EDGE RING: the ring grows from the start edges through the
    // opposite sides of quads. Every ring edge gets a midpoint; a quad it crosses
    // is split in two (or in four, around its centroid, when both its edge
    // directions are ringed); other faces take the midpoints into their corners.
    public bool LoopCut(HashSet<long> start) {
        // Edge-to-face adjacency is built once, before any face is rewritten, and the ring walk
        // uses only that snapshot.
        var adj = EdgeFaces();
        var ring = new HashSet<long>();
        var queue = new Queue<long>();
        // Start edges that belong to no face are ignored.
        foreach (long e in start) if (adj.ContainsKey(e) && ring.Add(e)) queue.Enqueue(e);
        while (queue.Count > 0) {
            long e = queue.Dequeue();
            foreach (int fi in adj[e]) {
                // For a quad [p,q,r,s] entered through edge p–q, the walk continues through the
                // opposite edge r–s.
                int[] f = F[fi]; if (f.Length != 4) continue;     // ring only crosses quads
                for (int i = 0; i < 4; i++) if (EK(f[i], f[(i + 1) % 4]) == e) {
                    long opp = EK(f[(i + 2) % 4], f[(i + 3) % 4]);
                    // Add fails for edges already in the ring, so a ring that closes on itself
                    // stops instead of looping forever.
                    if (ring.Add(opp)) queue.Enqueue(opp);
                    break;
                }
            }
        }
        if (ring.Count == 0) return false;
        var mid = new Dictionary<long, int>();
        // Every ring edge gets its midpoint before any face is rebuilt. The lookups below always
        // succeed, and a ring edge on a non-quad face still gets its vertex inserted through
        // WithMids.
        foreach (long e in ring) Mid(mid, EA(e), EB(e));
        var nf = new List<int[]>(); var nuv = FUV != null ? new List<double[]>() : null;
        for (int fi = 0; fi < F.Count; fi++) {
            int[] f = F[fi]; double[] u = FUV != null ? FUV[fi] : null;
            int n = f.Length;
            if (n == 4) {
                // Only edges 0–1 and 1–2 are tested. The walk adds the opposite edge of every quad
                // a ring edge touches, so when 0–1 is ringed 2–3 is too, and when 1–2 is ringed
                // 3–0 is too.
                bool m01 = ring.Contains(EK(f[0], f[1])),
                     m12 = ring.Contains(EK(f[1], f[2]));
                if (m01 && m12) {
                    // both directions ringed: a vertex at the centroid so all four
                    // pieces stay quads.
                    var c0 = (V[f[0]] + V[f[1]] + V[f[2]] + V[f[3]]) * 0.25;
                    // The centre vertex is the mean of the four corners, and its skin is blended
                    // with equal quarter shares.
                    int vc = V.Count; V.Add(c0);
                    SkinBlend(new[] { f[0], f[1], f[2], f[3] }, new double[]{0.25,0.25,0.25,0.25});
                    int n01 = mid[EK(f[0], f[1])], n12 = mid[EK(f[1], f[2])],
                        n23 = mid[EK(f[2], f[3])], n30 = mid[EK(f[3], f[0])];
                    // The four quads keep the original corner order, so each piece winds the same
                    // way as the quad it replaces.
                    nf.Add(new[] { f[0], n01, vc, n30 });
                    nf.Add(new[] { n01, f[1], n12, vc });
                    nf.Add(new[] { vc, n12, f[2], n23 });
                    nf.Add(new[] { n30, vc, n23, f[3] });
                    if (u != null) { var c = UvAvg(u, 4); double[] m0 = UvMid(u,0,1), m1 = UvMid(u,1,2),
                        m2 = UvMid(u,2,3), m3 = UvMid(u,3,0);
                        nuv.Add(UvPack(UvAt(u,0), m0, c, m3)); nuv.Add(UvPack(m0, UvAt(u,1), m1, c));
                        nuv.Add(UvPack(c, m1, UvAt(u,2), m2)); nuv.Add(UvPack(m3, c, m2, UvAt(u,3))); }
                    continue;
                }
                if (m01) {
                    int m01v = mid[EK(f[0], f[1])], m23v = mid[EK(f[2], f[3])];
                    // The quad is split along the line from mid(0,1) to mid(2,3), giving a left
                    // half and a right half.
                    nf.Add(new[] { f[0], m01v, m23v, f[3] });
                    nf.Add(new[] { m01v, f[1], f[2], m23v });
                    if (u != null) { double[] a = UvMid(u,0,1), b = UvMid(u,2,3);
                        nuv.Add(UvPack(UvAt(u,0), a, b, UvAt(u,3)));
                        nuv.Add(UvPack(a, UvAt(u,1), UvAt(u,2), b)); }
                    continue;
                }
                if (m12) {
                    int m12v = mid[EK(f[1], f[2])], m03v = mid[EK(f[3], f[0])];
                    // The quad is split along the line from mid(1,2) to mid(3,0), giving a lower
                    // half and an upper half.
                    nf.Add(new[] { f[0], f[1], m12v, m03v });
                    nf.Add(new[] { m03v, m12v, f[2], f[3] });
                    if (u != null) { nuv.Add(UvPack(UvAt(u,0),UvAt(u,1),UvMid(u,1,2),UvMid(u,3,0)));
                                     nuv.Add(UvPack(UvMid(u,3,0),UvMid(u,1,2),UvAt(u,2),UvAt(u,3))); }
                    continue;
                }
            }
            // This branch catches non-quads and quads with no ringed edge. Their ringed edges
            // still get the midpoints, which keeps them joined to the split quads next to them.
            WithMids(fi, mid, nf, nuv);
        }
        // The new face list is built in face order, but a split quad adds two or four faces, so
        // the indices of later faces shift.
        F = nf; FUV = nuv;
        return true;
    }

    // ---- extrude: pull each connected region of selected faces off the mesh ----
    // The selected faces move to new vertices; side quads close each region's border.
    public void Extrude(HashSet<int> sel, double amount) {
        // One averaged normal per vertex: that corner's move direction,
        // shared by its cap face and its side quads → a watertight lift.
        var vn = new Dictionary<int, V3>();
        // A count of 1 marks an edge on the border of the selected region. A count of 2 marks an
        // edge between two selected faces.
        var ec = new Dictionary<long, int>(); // edge -> selected faces owning it
        foreach (int fi in sel) {
            var f = F[fi]; var n = Normal(f);
            for (int i = 0; i < f.Length; i++) {
                // The face normals at a vertex are summed here and normalised when the vertex is
                // duplicated. Example: normals (0,0,1) and (1,0,0) sum to (1,0,1), giving the
                // direction (0.707, 0, 0.707).
                vn[f[i]] = vn.TryGetValue(f[i], out var t) ? t + n : n;
                long e = EK(f[i], f[(i + 1) % f.Length]);
                ec[e] = ec.TryGetValue(e, out var c) ? c + 1 : 1;
            }
        }
        var dup = new Dictionary<int, int>();
        // Every vertex of a selected face gets a duplicate placed amount along its unit summed
        // normal. The original vertex stays in place for unselected faces and for the bottom of
        // the side quads.
        foreach (var kv in vn) { dup[kv.Key] = V.Count; V.Add(V[kv.Key] + kv.Value.Unit() * amount); SkinCopy(kv.Key); }
        var sides = new List<int[]>();
        var sideUv = FUV != null ? new List<double[]>() : null;
        foreach (int fi in sel) {
            var f = F[fi]; var gu = FUV != null ? FUV[fi] : null;
            for (int i = 0; i < f.Length; i++) {
                int a = f[i], b = f[(i + 1) % f.Length];
                if (ec[EK(a, b)] != 1) continue; // shared with another selected face: interior
                // The side quad runs a → b along the original edge and back through the lifted
                // copies, closing the gap between the old border and the moved cap.
                sides.Add(new[] { a, b, dup[b], dup[a] });
                if (gu != null) { double[] p = UvAt(gu, i), q = UvAt(gu, (i + 1) % f.Length);
                    // The side quad reuses the edge's two UVs at both its top and bottom, so it
                    // occupies zero height in UV space.
                    sideUv.Add(UvPack(p, q, q, p)); }
            }
        }
        // Selected faces are re-pointed in place to the lifted copies, so their indices in F stay
        // the same after the extrude.
        foreach (int fi in sel) { var f = F[fi]; for (int i = 0; i < f.Length; i++) f[i] = dup[f[i]]; }
        // Side quads go after all existing faces, so the selection's face indices are still valid
        // once this returns.
        F.AddRange(sides);
        if (FUV != null) FUV.AddRange(sideUv);
    }

    // Delete the selected faces and compact (removed vertices die too)
    public void DeleteFaces(HashSet<int> sel) {
        // Faces are kept in their original order, so every surviving face moves down by the number
        // of selected faces before it.
        var keep = new List<int[]>();
        var keepU = FUV != null ? new List<double[]>() : null;
        for (int i = 0; i < F.Count; i++) if (!sel.Contains(i)) { keep.Add(F[i]); if (keepU != null) keepU.Add(FUV[i]); }
        F = keep; FUV = keepU;
        // Compact drops the vertices that only the deleted faces used and renumbers the rest.
        Compact();
    }

    // Apply old→new vertex indices everywhere, dropping corners that merged to
    // repeats or faces that degenerated.
    void ApplyMap(int[] map) {
        // Every corner is passed through map, and the new face and UV lists are built alongside
        // each other.
        var nf = new List<int[]>(); var nu = FUV != null ? new List<double[]>() : null;
        for (int fi = 0; fi < F.Count; fi++) {
            var f = F[fi]; var u = FUV != null ? FUV[fi] : null;
            var rv = new List<int>(); var ru = new List<double>();
            for (int i = 0; i < f.Length; i++) {
                int m = map[f[i]];
                // A corner that maps to the same vertex as the one before it is skipped together
                // with its UV pair.
                if (rv.Count > 0 && rv[rv.Count - 1] == m) continue;
                rv.Add(m); if (u != null) { ru.Add(u[i * 2]); ru.Add(u[i * 2 + 1]); }
            }
            while (rv.Count > 1 && rv[0] == rv[rv.Count - 1]) { rv.RemoveAt(rv.Count - 1);
                // Two entries are removed, the u and v of the dropped closing corner, so the UV
                // polygon stays in step with the corners.
                if (u != null) { ru.RemoveAt(ru.Count - 1); ru.RemoveAt(ru.Count - 1); } }
            // a face whose corners collapsed to a NON-ADJACENT repeat encloses zero
            // area yet passes the loop dedup: reject any face reusing a vertex.
            if (rv.Count >= 3 && new HashSet<int>(rv).Count == rv.Count) {
                // Only faces with at least three corners and no repeated vertex are kept.
                nf.Add(rv.ToArray()); if (nu != null) nu.Add(ru.ToArray());
            }
        }
        // Compact then removes the merged-away vertices that no face references anymore.
        F = nf; FUV = nu; Compact();
    }

    static int[] IdentityMap(int n) { var m = new int[n]; for (int i = 0; i < n; i++) m[i] = i; return m; }

    // Merge a drag-welded group into ONE vertex at the target position.
    public void MergeAt(HashSet<int> set, V3 pos) {
        // A group of fewer than two vertices has nothing to merge.
        if (set.Count < 2) return;
        // The smallest index is the survivor. Example: {5, 2, 9} keeps vertex 2 at pos and maps 5
        // and 9 onto it. Compact then removes 5 and 9 together with their skin rows, while vertex
        // 2 keeps its own skin.
        int rep = int.MaxValue;
        foreach (int i in set) rep = Math.Min(rep, i);
        var map = IdentityMap(V.Count);
        foreach (int i in set) map[i] = rep;
        V[rep] = pos;
        ApplyMap(map);
    }

    // Union-find vertex weld: every pair transitively within d becomes ONE
    // vertex at the group average. Spatial hash at cell size d; each vertex is
    // compared against the already-hashed vertices of the 27 neighbouring cells.
    public int WeldByDistance(HashSet<int> sel, double d) {
        int n = V.Count;
        int[] parent = IdentityMap(n);
        Func<int,int> find = null;
        // This find uses path halving: each step links a node to its grandparent, which shortens
        // later lookups.
        find = (int a) => { while (parent[a] != a) { parent[a] = parent[parent[a]]; a = parent[a]; } return a; };
        // Keeps the cell size positive when d is 0, so the floor division below stays finite.
        double cell = Math.Max(d, 1e-9);
        var grid = new Dictionary<long, List<int>>();
        Func<double,long> gi = p => (long)Math.Floor(p / cell);
        // The hash of three cell coordinates can collide for different cells. A collision only
        // adds extra candidates, which the exact distance test below then rejects.
        Func<long,long,long,long> hk = (a,b,c) => a * 73856093L ^ b * 19349663L ^ c * 83492791L;
        for (int i = 0; i < n; i++) {
            // Unselected vertices are never hashed or tested, so they never join a group.
            if (sel != null && !sel.Contains(i)) continue;
            var v = V[i];
            long cx = gi(v.X), cy = gi(v.Y), cz = gi(v.Z);
            // With cells of size d, any vertex within d of v lies in one of the 27 cells around
            // v's cell.
            for (long dx = -1; dx <= 1; dx++)
            for (long dy = -1; dy <= 1; dy++)
            for (long dz = -1; dz <= 1; dz++) {
                if (!grid.TryGetValue(hk(cx + dx, cy + dy, cz + dz), out var list)) continue;
                foreach (int j in list) {
                    var w = V[j]; var dd = w - v;
                    // Squared distances are compared against d², and a distance exactly equal to d
                    // still welds.
                    if (dd.Dot(dd) <= d * d) {
                        int ra = find(i), rb = find(j);
                        // The lower root always wins, so each group's root is its smallest vertex
                        // index, the same rule MergeAt uses.
                        if (ra != rb) parent[Math.Max(ra, rb)] = Math.Min(ra, rb); // root = lowest id
                    }
                }
            }
            // A vertex is hashed only after its own search, so each pair is tested once, from the
            // later vertex against the earlier one.
            long k2 = hk(cx, cy, cz);
            if (!grid.TryGetValue(k2, out var lst)) { lst = new List<int>(); grid[k2] = lst; }
            lst.Add(i);
        }
        var acc = new Dictionary<int, V3>();
        var cnt = new Dictionary<int, int>();
        int merged = 0;
        // Every root starts with an empty sum and count.
        for (int i = 0; i < n; i++) { int r = find(i); if (r == i && !cnt.ContainsKey(i)) { cnt[i] = 0; acc[i] = new V3(); } }
        for (int i = 0; i < n; i++) {
            int r = find(i);
            // Unselected vertices are never united with anything, so they stay their own roots and
            // are left out of the averages.
            if (sel != null && !sel.Contains(i) && r == i) continue;
            if (!cnt.ContainsKey(r)) continue;
            acc[r] = acc[r] + V[i]; cnt[r]++;
        }
        var map2 = IdentityMap(n);
        // merged counts the vertices that map to another root, which is the number of vertices
        // removed. Example: three vertices chained within d of each other collapse into one, so
        // merged is 2.
        for (int i = 0; i < n; i++) { int r = find(i); map2[i] = r; if (r != i) merged++; }
        // Only groups of two or more are moved, to their average. Example: vertices at x = 0 and x
        // = 0.01 with d = 0.02 leave the root at x = 0.005.
        foreach (var kv in cnt) if (kv.Value > 1) V[kv.Key] = acc[kv.Key] * (1.0 / kv.Value);
        // ApplyMap rewrites the faces, drops any that degenerated, and compacts the vertex list.
        if (merged > 0) ApplyMap(map2);
        return merged;
    }
    // ---- fill faces: every open border loop that lies within the selected verts
    //  becomes one (or, above 4, a centroid fan of) new face with a zeroed UV polygon ----
    Dictionary<long, List<int>> EdgeFaces() {
        // Each undirected edge key maps to the faces that use it. Null faces are skipped so the
        // map can be built over a face list that holds nulls.
        var adj = new Dictionary<long, List<int>>();
        for (int fi = 0; fi < F.Count; fi++) {
            var f = F[fi]; if (f == null) continue;
            for (int k = 0; k < f.Length; k++) {
                long e = EK(f[k], f[(k + 1) % f.Length]);
                if (!adj.TryGetValue(e, out var lst)) { lst = new List<int>(); adj[e] = lst; }
                lst.Add(fi);
            }
        }
        return adj;
    }

    public int Fill(HashSet<int> verts) {
        // open border edges between selected verts
        var adj = EdgeFaces();
        // nxt is a graph built only from border edges (exactly one face) whose two ends are both
        // selected.
        var nxt = new Dictionary<int, List<int>>();
        foreach (var kv in adj) {
            if (kv.Value.Count != 1) continue;
            int a = EA(kv.Key), b = EB(kv.Key);
            if (!verts.Contains(a) || !verts.Contains(b)) continue;
            if (!nxt.TryGetValue(a, out var l1)) { l1 = new List<int>(); nxt[a] = l1; }
            if (!nxt.TryGetValue(b, out var l2)) { l2 = new List<int>(); nxt[b] = l2; }
            l1.Add(b); l2.Add(a);
        }
        var visited = new HashSet<int>(); int made = 0;
        foreach (int start in new List<int>(nxt.Keys)) {
            // A walk starts only at a vertex with exactly two border neighbours and not yet
            // visited.
            if (visited.Contains(start) || nxt[start].Count != 2) continue;
            var loop = new List<int>() { start }; int prev = -1, cur = start; bool ok = true;
            while (true) {
                var nb = nxt[cur];
                if (nb.Count != 2) { ok = false; break; }
                // After the first step the walk takes the neighbour it did not just come from.
                int nxv = nb[0] != prev ? nb[0] : nb[1];
                if (prev == -1) nxv = nb[0];
                // Returning to the start closes the loop.
                if (nxv == start) break;
                // Reaching a vertex already in the loop, other than the start, aborts the walk, as
                // does running past 100000 steps.
                if (loop.Contains(nxv) || loop.Count > 100000) { ok = false; break; }
                loop.Add(nxv);
                prev = cur; cur = nxv;
            }
            // Every vertex touched is marked visited, even when the walk failed, so a broken
            // border is not walked again from another start.
            foreach (int x in loop) visited.Add(x);
            if (!ok || loop.Count < 3) continue;
            // Reverse the loop when its first edge already runs this way in the
            // neighbouring face, so the new face winds opposite to it.
            int s0 = loop[0], s1 = loop[1]; bool flip = false;
            foreach (int fi in adj[EK(s0, s1)]) {
                var ff = F[fi];
                // A border edge has one face. If that face already runs s0 → s1, the new face must
                // run s1 → s0 to wind consistently with it, so the loop is reversed.
                for (int k = 0; k < ff.Length; k++) if (ff[k] == s0 && ff[(k + 1) % ff.Length] == s1) flip = true;
            }
            if (flip) loop.Reverse();
            // Loops of three or four vertices become one face with an all-zero UV polygon.
            if (loop.Count <= 4) {
                F.Add(loop.ToArray()); if (FUV != null) FUV.Add(new double[loop.Count * 2]); made++;
            } else {
                // Centroid fan of triangles for more than 4 loop verts.
                var c0 = new V3(); foreach (int vv in loop) c0 += V[vv];
                // Loops of five or more get a new vertex at their centroid, with equal-share skin,
                // as the hub of the fan.
                int cIdx = V.Count; V.Add(c0 * (1.0 / loop.Count));
                if (SkJ != null) {
                    var vs = loop.ToArray(); var share = new double[vs.Length];
                    for (int k = 0; k < share.Length; k++) share[k] = 1.0 / share.Length;
                    SkinBlend(vs, share);
                }
                for (int k = 0; k < loop.Count; k++) {
                    // Example: a six-vertex loop adds six triangles (loop[k], loop[k+1], centre),
                    // so made grows by 6.
                    F.Add(new[] { loop[k], loop[(k + 1) % loop.Count], cIdx });
                    if (FUV != null) FUV.Add(new double[6]); made++;
                }
            }
        }
        // The return value counts faces added, not loops filled.
        return made;
    }

    // ---- dissolve edges: a manifold (2-face) edge's two faces are replaced by
    //  ONE merged face ----
    public int DissolveEdges(HashSet<long> edges) {
        // The edge-to-face map is built once and patched as faces merge, so later edges in the set
        // see merged faces under their surviving index.
        var ef = EdgeFaces();
        int removed = 0;
        foreach (var e in edges) {
            // Only edges shared by exactly two distinct faces can be dissolved.
            if (!ef.TryGetValue(e, out var fs) || fs.Count != 2 || fs[0] == fs[1]) continue;
            int f0 = fs[0], f1 = fs[1];
            var A = F[f0]; var B = F[f1];
            if (A == null || B == null) continue;
            int a = EA(e), b = EB(e);
            int ai = -1, bi = -1;
            // ai is the position in A of the corner that starts the shared edge, in either
            // direction.
            for (int i = 0; i < A.Length; i++) if ((A[i] == a && A[(i+1)%A.Length]==b) || (A[i] == b && A[(i+1)%A.Length]==a)) ai=i;
            for (int i = 0; i < B.Length; i++) if ((B[i] == a && B[(i+1)%B.Length]==b) || (B[i] == b && B[(i+1)%B.Length]==a)) bi=i;
            if (ai < 0 || bi < 0) continue;
            var uA = FUV != null ? FUV[f0] : null; var uB = FUV != null ? FUV[f1] : null;
            var newV = new List<int>(); var newU = new List<double>();
            int la = A.Length, lb = B.Length;
            for (int i = 0; i < la; i++) {
                // Walks all of A, starting just after ai, so the shared edge becomes the closing
                // pair of corners.
                int idx = (ai + 1 + i) % la;
                newV.Add(A[idx]);
                if (uA != null) { newU.Add(uA[idx*2]); newU.Add(uA[idx*2+1]); }
            }
            // Adds B's corners except the two on the shared edge. Example: A = [0,1,2,3] and B =
            // [1,0,4,5] sharing 0–1 give [1,2,3,0] from A and [4,5] from B, so the merged face is
            // [1,2,3,0,4,5].
            int fromB = (bi + 2) % lb, tailCount = lb - 2;
            for (int i = 0; i < tailCount; i++) {
                int idx = (fromB + i) % lb;
                newV.Add(B[idx]);
                if (uB != null) { newU.Add(uB[idx*2]); newU.Add(uB[idx*2+1]); }
            }
            // If the merged loop repeats a vertex, as when the two faces share more than one edge,
            // that edge is left alone.
            if (newV.Count < 3 || new HashSet<int>(newV).Count != newV.Count) continue;
            // The merged face takes f0's slot, and f1 is nulled. Face indices stay fixed until
            // DropNullFaces, so the map stays valid through the loop.
            F[f0] = newV.ToArray();
            if (FUV != null) FUV[f0] = newU.ToArray();
            F[f1] = null;
            if (FUV != null) FUV[f1] = null;
            // re-point every edge→face reference at the merged face in place
            foreach (var key in new List<long>(ef.Keys)) {
                var lst = ef[key];
                // Edges that f1 owned now point at f0, so a later edge between the merged face and
                // a third face is still found with two distinct faces.
                for (int i = 0; i < lst.Count; i++) if (lst[i] == f1) lst[i] = f0;
            }
            // The dissolved edge is no longer part of any face, so its key is removed.
            ef.Remove(e);
            removed++;
        }
        // DropNullFaces shifts the faces after each removed one, and Compact drops vertices no
        // face references.
        DropNullFaces(); Compact();
        return removed;
    }
    // Splice null faces out of BOTH arrays at once.
    void DropNullFaces() {
        // Null entries are removed from F and FUV at matching positions, so the surviving faces
        // keep their UVs.
        var nf = new List<int[]>(); var nu = FUV != null ? new List<double[]>() : null;
        for (int i = 0; i < F.Count; i++) if (F[i] != null) {
            nf.Add(F[i]); if (nu != null) nu.Add(FUV[i]);
        }
        F = nf; FUV = nu;
    }

    // ---- dissolve vertices: each dissolved vertex's fan is spliced into
    //  ONE n-gon face in place (first fan face reused, rest nulled out) ----
    public int DissolveVertices(HashSet<int> verts) {
        int removed = 0;
        foreach (int v in verts) {
            var around = new List<int>();
            // Collects every non-null face that uses v. Faces merged by an earlier vertex in the
            // set are already in place.
            for (int fi = 0; fi < F.Count; fi++) if (F[fi] != null && Array.IndexOf(F[fi], v) >= 0) around.Add(fi);
            if (around.Count == 0) continue;
            // With a single face, v is removed from it along with its UV pair, as long as the face
            // keeps at least three corners.
            if (around.Count == 1) { // boundary ring
                // Removing a corner from a triangle would leave only two corners, so triangles are
                // left as they are.
                var f = F[around[0]]; if (f.Length <= 3) continue;
                int i = Array.IndexOf(f, v);
                var nv = new List<int>(); var nu = new List<double>();
                double[] uu = FUV != null ? FUV[around[0]] : null;
                for (int k = 0; k < f.Length; k++) if (k != i) { nv.Add(f[k]);
                    if (uu != null) { nu.Add(uu[k*2]); nu.Add(uu[k*2+1]); } }
                F[around[0]] = nv.ToArray(); if (FUV != null) FUV[around[0]] = nu.ToArray();
                removed++;
                continue;
            }
            // closed fan: rotate each face to start after v, concatenate
            var loops = new List<List<int>>(); var lus = new List<List<double>>();
            foreach (int fi in around) {
                var f = F[fi]; var uu = FUV != null ? FUV[fi] : null;
                // Each face is rotated to start just after v, with v itself left out. Example: [a,
                // v, b, c] becomes [b, c, a].
                int i = Array.IndexOf(f, v);
                var nv = new List<int>(); var nu = new List<double>();
                for (int k = 1; k < f.Length; k++) { int idx = (i + k) % f.Length;
                    nv.Add(f[idx]); if (uu != null) { nu.Add(uu[idx*2]); nu.Add(uu[idx*2+1]); } }
                loops.Add(nv); lus.Add(nu);
            }
            var used = new bool[loops.Count];
            var newV = new List<int>(); var newU = new List<double>();
            // Loops are chained end to start. A loop whose first vertex equals the current end is
            // appended without that shared first vertex. Example: fan loops [a,b], [b,c], [c,a]
            // chain into [a,b,c,a].
            int cur = 0; used[0] = true; newV.AddRange(loops[0]); newU.AddRange(lus[0]);
            bool closed = false;
            for (int step = 0; step < loops.Count; step++) {
                int end = newV[newV.Count - 1];
                int nxt = -1; for (int j = 0; j < loops.Count; j++) if (!used[j] && loops[j][0] == end) { nxt = j; break; }
                if (nxt < 0) { closed = (newV[0] == end) || (loops.Count == 1); break; }
                used[nxt] = true;
                for (int k = 1; k < loops[nxt].Count; k++) { newV.Add(loops[nxt][k]); if (FUV != null) { newU.Add(lus[nxt][k*2]); newU.Add(lus[nxt][k*2+1]); } }
                cur = nxt;
            }
            // The vertex is dissolved only if every fan face joined the chain. Otherwise its faces
            // stay as they were.
            bool allUsed = true; foreach (bool u2 in used) if (!u2) allUsed = false;
            if (!allUsed) continue;
            // Drops the closing repeat, so [a,b,c,a] becomes [a,b,c].
            if (newV.Count > 1 && newV[newV.Count - 1] == newV[0]) {
                newV.RemoveAt(newV.Count - 1);
                if (FUV != null) { newU.RemoveAt(newU.Count - 1); newU.RemoveAt(newU.Count - 1); }
            }
            // The merge is refused if it leaves fewer than three corners or repeats any vertex.
            if (newV.Count < 3 || new HashSet<int>(newV).Count != newV.Count) continue;
            F[around[0]] = newV.ToArray();
            if (FUV != null) FUV[around[0]] = newU.ToArray();
            // All fan faces but the first are nulled and later removed by DropNullFaces, so the
            // merged face keeps the first face's slot.
            for (int k = 1; k < around.Count; k++) { F[around[k]] = null; if (FUV != null) FUV[around[k]] = null; }
            removed++;
        }
        DropNullFaces(); Compact();
        return removed;
    }

    // ---- edge loop: walk on through 4-valence vertices, taking the one edge
    //  that shares no face with the incoming edge ----
    public HashSet<long> EdgeLoop(long start) {
        var adj = EdgeFaces();
        var adjVerts = Neighbors();
        // The start edge is always in the result, even when no walk leaves it.
        var loopE = new HashSet<long> { start };
        // Pass 0 walks onward from EB's end and pass 1 from EA's end, so the loop grows both ways
        // from the start edge.
        for (int dir = 0; dir < 2; dir++) {
            int av = dir == 0 ? EA(start) : EB(start);
            int cur = dir == 0 ? EB(start) : EA(start);
            // The hop cap bounds a walk that never meets a stopping case.
            for (int hop = 0; hop < 200000; hop++) {
                // Any vertex without exactly four neighbours, such as a pole or a border corner,
                // ends the walk.
                if (adjVerts[cur].Count != 4) break;
                // Excludes the previous vertex and, for each face on the incoming edge, cur's two
                // neighbours within that face. On a quad grid this leaves only the vertex straight
                // ahead.
                var excluded = new HashSet<int> { av };
                if (adj.TryGetValue(EK(av, cur), out var faces))
                    foreach (int fi in faces) {
                        var ff = F[fi];
                        int ix = Array.IndexOf(ff, cur); if (ix < 0) continue;
                        excluded.Add(ff[(ix + 1) % ff.Length]);
                        excluded.Add(ff[(ix + ff.Length - 1) % ff.Length]);
                    }
                int nx = -1, cnt = 0;
                foreach (int x in adjVerts[cur]) if (!excluded.Contains(x)) { nx = x; cnt++; }
                // No candidate, or more than one, ends the walk.
                if (cnt != 1) break;
                long e = EK(cur, nx);
                // An edge already in the set means the loop has closed.
                if (!loopE.Add(e)) break;
                av = cur; cur = nx;
            }
        }
        return loopE;
    }

    /// <summary>
    /// Walks the same quad-to-opposite-edge ring as LoopCut but only returns the edges, leaving the
    /// mesh unchanged.
    /// </summary>
    public HashSet<long> EdgeRing(HashSet<long> start) {
        var map = EdgeFaces();
        var set = new HashSet<long>();
        var queue = new Queue<long>();
        foreach (long e in start) if (map.ContainsKey(e) && set.Add(e)) queue.Enqueue(e);
        while (queue.Count > 0) {
            long e = queue.Dequeue();
            foreach (int fi in map[e]) {
                var ff = F[fi]; if (ff.Length != 4) continue;
                for (int i = 0; i < 4; i++) if (EK(ff[i], ff[(i + 1) % 4]) == e) {
                    long opp = EK(ff[(i + 2) % 4], ff[(i + 3) % 4]);
                    if (set.Add(opp)) queue.Enqueue(opp);
                    break;
                }
            }
        }
        return set;
    }

    /// <summary>
    /// Breadth-first search over mesh edges. Returns the seeds plus every vertex connected to them.
    /// Seeds out of range are ignored, and an isolated in-range seed comes back alone.
    /// </summary>
    public HashSet<int> LinkedVerts(HashSet<int> seed) {
        var adj = Neighbors();
        var set = new HashSet<int>();
        var queue = new Queue<int>();
        foreach (int v in seed) if (v < adj.Length && set.Add(v)) queue.Enqueue(v);
        while (queue.Count > 0) {
            int v = queue.Dequeue();
            foreach (int nv in adj[v]) if (set.Add(nv)) queue.Enqueue(nv);
        }
        return set;
    }
    /// <summary>
    /// Each undirected edge appears once, however many faces share it.
    /// </summary>
    public HashSet<long> AllEdges() {
        var set = new HashSet<long>();
        foreach (var f in F)
            for (int i = 0; i < f.Length; i++) set.Add(EK(f[i], f[(i + 1) % f.Length]));
        return set;
    }

    // ---- mirror ----

    // Each vertex maps to the nearest vertex at its mirrored position across the
    // axis plane (tolerance scaled to the bounding box, -1 if none); vertices on
    // the plane map to themselves.
    public int[] MirrorMap(int axis) {
        int n = V.Count; int[] m = new int[n];
        // The bounding box sets the match tolerance, so the tolerance scales with the mesh's size.
        var mn = new V3(1e18, 1e18, 1e18); var mx = new V3(-1e18, -1e18, -1e18);
        foreach (V3 v in V) { mn = new V3(Math.Min(mn.X, v.X), Math.Min(mn.Y, v.Y), Math.Min(mn.Z, v.Z));
            mx = new V3(Math.Max(mx.X, v.X), Math.Max(mx.Y, v.Y), Math.Max(mx.Z, v.Z)); }
        // Example: a diagonal of 10 gives eps = 0.002. A tiny or empty mesh falls back to eps =
        // 1e-7.
        double diag = Math.Sqrt((mx - mn).Dot(mx - mn)); double eps = Math.Max(1e-7, diag * 2e-4);
        Func<V3,int,double> coord = (V3 p, int a) => a == 0 ? p.X : (a == 1 ? p.Y : p.Z);
        // Cells of 2·eps, searched in a 3×3×3 block, cover every vertex within the 2·eps match
        // radius.
        double cell = eps * 2;
        Func<double,long> gi = c => (long)Math.Floor(c / cell);
        Func<long,long,long,long> hk = (a,b,c) => a * 73856093L ^ b * 19349663L ^ c * 83492791L;
        var grid = new Dictionary<long, List<int>>();
        for (int i = 0; i < n; i++) {
            var p = V[i]; long key = hk(gi(p.X), gi(p.Y), gi(p.Z));
            if (!grid.TryGetValue(key, out var lst)) { lst = new List<int>(); grid[key] = lst; }
            lst.Add(i);
        }
        for (int i = 0; i < n; i++) {
            V3 p = V[i]; V3 mp;
            switch (axis) {
                // The mirror image negates the chosen axis. Any axis value other than 0 or 1 is
                // treated as Z.
                case 0: mp = new V3(-p.X, p.Y, p.Z); break;
                case 1: mp = new V3(p.X, -p.Y, p.Z); break;
                default: mp = new V3(p.X, p.Y, -p.Z); break;
            }
            // The starting best is (2·eps)², so only vertices within 2·eps of the mirrored point
            // count. The nearest one wins.
            m[i] = -1; double best = eps * eps * 4;
            // check 3×3×3 neighborhood
            long xc = gi(mp.X), yc = gi(mp.Y), zc = gi(mp.Z);
            for (long dx = -1; dx <= 1; dx++)
            for (long dy = -1; dy <= 1; dy++)
            for (long dz = -1; dz <= 1; dz++) {
                if (!grid.TryGetValue(hk(xc + dx, yc + dy, zc + dz), out var lst)) continue;
                // The comparison is strictly less than, so on equal distances the first candidate
                // found is kept.
                foreach (int j in lst) { double dd = (V[j] - mp).Dot(V[j] - mp); if (dd < best) { best = dd; m[i] = j; } }
            }
            // A vertex within eps of the mirror plane maps to itself, overriding whatever the
            // search found.
            if (Math.Abs(coord(p, axis)) < eps) m[i] = i;
        }
        return m;
    }

    // Inset the selected region: every vertex on the region's border gets an
    // inner copy moved along the averaged in-plane edge normals, and a quad
    // joins each border edge to its inner copy. The amount is divided by
    // max(0.25, dot(average, first normal)) to keep the width even at corners.
    public int Inset(HashSet<int> sel, double amount) {
        // ef is built before any vertex or face is added. Every edge of a selected face is looked
        // up in it.
        var ef = EdgeFaces();
        var kept = new List<int[]>();
        var keptSet = new HashSet<int>();
        foreach (int fi in sel) {
            var f = F[fi];
            for (int i = 0; i < f.Length; i++) {
                int a = f[i], b = f[(i + 1) % f.Length];
                var fs = ef[EK(a, b)];
                bool covered = false;
                // An edge is interior when its only other face is also selected. Those edges are
                // skipped, and open and region-border edges are kept.
                if (fs.Count == 2) { int other = fs[0] == fi ? fs[1] : fs[0]; if (sel.Contains(other)) covered = true; }
                if (covered) continue;
                // Each kept row is face index, corner index, edge start a and edge end b.
                kept.Add(new[] { fi, i, a, b });
                keptSet.Add(a); keptSet.Add(b);
            }
        }
        if (kept.Count == 0) return 0;
        // vn sums the inward directions meeting at a border vertex, and vnn keeps the first one
        // seen.
        var vn = new Dictionary<int, V3>();
        var vnn = new Dictionary<int, V3>();
        foreach (var s in kept) {
            var f = F[s[0]];
            var fn = Normal(f);
            var edgeDir = (V[s[3]] - V[s[2]]).Unit();
            // The face normal crossed with the edge direction points into the face for
            // counter-clockwise corners. Example: normal +Z and an edge along +X give +Y.
            V3 c = fn.Cross(edgeDir).Unit();
            foreach (int i in new[] { s[2], s[3] }) {
                vn[i] = vn.TryGetValue(i, out var t) ? t + c : c;
                if (!vnn.ContainsKey(i)) vnn[i] = c;
            }
        }
        var dup = new Dictionary<int, int>();
        foreach (int i in keptSet) {
            V3 avg = vn[i].Unit();
            // Example: at a square corner the directions (1,0,0) and (0,1,0) average to (0.707,
            // 0.707, 0), which dots to 0.707 with the first. The copy moves 1.414·amount
            // diagonally, staying amount from each edge. The 0.25 floor limits the move to
            // 4·amount.
            double relax = Math.Max(0.25, avg.Dot(vnn[i]));
            dup[i] = V.Count; V.Add(V[i] + avg * (amount / relax));
            SkinCopy(i);
        }
        var iNew = new List<int[]>(); var iUv = FUV != null ? new List<double[]>() : null;
        foreach (var s in kept) {
            var f = F[s[0]]; int k = s[1], a = s[2], b = s[3];
            // The quad joins the border edge a → b to its inner copies, winding the same way as
            // the face the edge came from.
            iNew.Add(new[] { a, b, dup[b], dup[a] });
            if (iUv != null) {
                var gu = FUV[s[0]]; int next = (k + 1) % f.Length;
                // The quad repeats the edge's two UVs at its inner side, so it has zero width in
                // UV space.
                iUv.Add(new[] { gu[k*2], gu[k*2+1], gu[next*2], gu[next*2+1], gu[next*2], gu[next*2+1], gu[k*2], gu[k*2+1] });
            }
        }
        foreach (int fi in sel) {
            var f = F[fi];
            // Only border vertices have copies. Vertices inside the region stay put, and selected
            // faces keep their indices.
            for (int i = 0; i < f.Length; i++) { int d; if (dup.TryGetValue(f[i], out d)) f[i] = d; }
        }
        F.AddRange(iNew); if (FUV != null) FUV.AddRange(iUv);
        // Returns the number of quads added, one per border edge.
        return iNew.Count;
    }

    // ---- bevel ----

    // The faces around a vertex, walked across shared edges (via each face's
    // previous corner) until the walk hits a border (open fan) or returns to the
    // start (closed fan).
    class Fan {
        /// <summary>
        /// Faces, Prev and Next line up by index: Prev[i] and Next[i] are v's neighbours within
        /// Faces[i]. The edge v–Prev[i] is the one shared with the next face of the walk.
        /// </summary>
        public List<int> Faces = new List<int>();
        public List<int> Prev = new List<int>();
        public List<int> Next = new List<int>();
        /// <summary>
        /// True only when the walk returned to its first face after visiting every face that
        /// contains v.
        /// </summary>
        public bool Closed;
    }

    /// <summary>
    /// Packs a face index in the high half and a vertex index in the low half, so each corner of
    /// each face gets a distinct key.
    /// </summary>
    static long FaceKey(int f, int v) { return ((long)f << 32) | (uint)v; }

    Fan FanAround(int v, Dictionary<long, List<int>> adj, List<int>[] facesOf) {
        var r = new Fan();
        // A vertex in fewer than two faces yields an empty fan with Closed left false.
        if (facesOf[v].Count < 2) return r;
        int f0 = facesOf[v][0];
        int cur = f0; var seen = new HashSet<int>();
        // The step cap bounds the walk if the adjacency never leads back or to a border.
        for (int step = 0; step < 1000; step++) {
            var f = F[cur];
            int i = Array.IndexOf(f, v);
            int nx = f[(i + 1) % f.Length], pv = f[(i + f.Length - 1) % f.Length];
            r.Faces.Add(cur); r.Next.Add(nx); r.Prev.Add(pv);
            seen.Add(cur);
            // The walk crosses only manifold edges. A border or an edge shared by three or more
            // faces ends the walk and leaves the fan open.
            if (!adj.TryGetValue(EK(v, pv), out var fs) || fs.Count != 2) return r;
            int other = fs[0] == cur ? fs[1] : fs[0];
            // Returning to the first face closes the fan. Closed is set only if every face using v
            // was visited, so a vertex joining two separate fans stays open.
            if (other == f0) { r.Closed = (r.Faces.Count == facesOf[v].Count); return r; }
            if (seen.Contains(other)) return r;
            cur = other;
        }
        return r;
    }

    // Bevel selected manifold edges. Each end vertex of a beveled edge is split
    // per sector of its fan, faces are re-pointed to the split vertices, a strip
    // face fills each edge, and vertices where three or more beveled edges meet
    // get a cap face.
    public int Bevel(HashSet<long> edges, double w, out int skipped) {
        var adj = EdgeFaces();
        var facesOf = new List<int>[V.Count];
        for (int i = 0; i < V.Count; i++) facesOf[i] = new List<int>();
        // facesOf lists, for each vertex, the faces that use it. It feeds FanAround.
        for (int fi = 0; fi < F.Count; fi++) foreach (int v in F[fi]) facesOf[v].Add(fi);
        var valid = new HashSet<long>();
        int cand = 0; foreach (long e in edges) {
            // cand counts every requested edge. Only manifold edges between two distinct faces are
            // accepted.
            if (adj.TryGetValue(e, out var fs) && fs.Count == 2 && fs[0] != fs[1]) valid.Add(e); cand++;
        }
        var fans = new Dictionary<int, Fan>();
        bool changed = true;
        // Dropping an edge changes the degree of its other end, which can make that vertex
        // unsupported in turn, so the check repeats until nothing changes.
        while (changed) {
            changed = false;
            var degree = new Dictionary<int, int>();
            foreach (long ed in valid) { int a = EA(ed), b = EB(ed); degree[a] = degree.TryGetValue(a, out int t) ? t+1 : 1; degree[b] = degree.TryGetValue(b, out int t2) ? t2+1 : 1; }
            foreach (var kv in degree) {
                int v = kv.Key; int d = kv.Value;
                Fan fan; if (!fans.TryGetValue(v, out fan)) { fan = FanAround(v, adj, facesOf); fans[v] = fan; }
                // A vertex is unsupported when its fan is open, or when it has a single beveled
                // edge and its fan has other than three faces.
                if (!fan.Closed || (d == 1 && fan.Faces.Count != 3)) {
                    // unsupported vertex: drop every valid edge touching it
                    foreach (long ed in new List<long>(valid))
                        if (EA(ed) == v || EB(ed) == v) { valid.Remove(ed); changed = true; }
                }
            }
        }
        // skipped is the number of requested edges that were not beveled, whether non-manifold or
        // dropped above.
        skipped = cand - valid.Count;
        if (valid.Count == 0) return 0;

        var createdBy = new Dictionary<long, int[]>();   // (face, vertex) -> replacement corners
        var sectorOf = new Dictionary<long, int>();      // (face, vertex) -> split vertex
        var caps = new List<int[]>();
        var done = new HashSet<int>();
        // Gives the split vertex assigned to a corner (face, vertex), or the vertex itself when
        // that corner was not split.
        Func<int, int, int> sector = (f, vv) => { int k; return sectorOf.TryGetValue(FaceKey(f, vv), out k) ? k : vv; };
        foreach (var sd in valid)
            foreach (int v in new[] { EA(sd), EB(sd) }) {
                // Each end vertex is processed once, however many beveled edges meet there.
                if (!done.Add(v)) continue;
                var fan = fans[v];
                int L = fan.Faces.Count;
                var isValid = new bool[L]; int cnt = 0;
                // isValid[i] marks whether the edge from v to Prev[i] is beveled. That edge is the
                // one between fan face i and the face after it.
                for (int i = 0; i < L; i++) { isValid[i] = valid.Contains(EK(v, fan.Prev[i])); if (isValid[i]) cnt++; }
                if (cnt >= 2) {
                    var starts = new List<int>();
                    for (int i = 0; i < L; i++) if (isValid[i]) starts.Add(i);
                    var sectorStarts = new List<int>();
                    for (int sect = 0; sect < cnt; sect++) {
                        int s0 = starts[sect], s1 = starts[(sect + 1) % cnt];
                        // A sector runs from the face after one beveled edge through the face
                        // before the next beveled edge.
                        int s0n = (s0 + 1) % L, s1p = s1;
                        V3 n0 = Normal(F[fan.Faces[s0n]]), n1 = Normal(F[fan.Faces[s1p]]);
                        // n0n and n1n lie in the sector's first and last faces, each perpendicular
                        // to the fan edge from v that borders that face.
                        V3 d0 = n0.Cross((V[fan.Next[s0n]] - V[v]).Unit()), n0n = d0.Unit();
                        V3 d1 = n1.Cross((V[v] - V[fan.Prev[s1p]]).Unit()), n1n = d1.Unit();
                        // relax is 1 plus the cosine between the two directions, floored at 0.2.
                        // Parallel directions give 2 and a move of w. Perpendicular ones give 1
                        // and a move of 1.414·w.
                        double relax = Math.Max(0.2, 1 + n0n.Dot(n1n));
                        var mov = (n0n + n1n) * (w / relax);
                        int bIdx = V.Count; V.Add(V[v] + mov);
                        SkinCopy(v);
                        sectorStarts.Add(bIdx);
                        int i2 = s0n;
                        // Every face in the sector gets the same new vertex for its corner at v.
                        for (int ctr = 0; ctr < L; ctr++) {
                            createdBy[FaceKey(fan.Faces[i2], v)] = new[] { bIdx };
                            sectorOf[FaceKey(fan.Faces[i2], v)] = bIdx;
                            if (i2 == s1p) break;
                            i2 = (i2 + 1) % L;
                        }
                    }
                    // Where three or more beveled edges meet, the sector vertices in fan order
                    // form the cap face.
                    if (cnt >= 3) caps.Add(sectorStarts.ToArray());
                } else {
                    // a single beveled edge at a three-face corner: two new vertices
                    int i;
                    // There is exactly one beveled edge here, and the fan has three faces, as the
                    // pruning loop required.
                    for (i = 0; i < L; i++) if (isValid[i]) break;
                    int j = (i + 1) % L, k = i, kp1 = (i + 2) % L;
                    int fK = fan.Faces[j], fKm1 = fan.Faces[k], fKp1 = fan.Faces[kp1];
                    int v1 = fan.Prev[i], v2 = fan.Prev[j], v3 = fan.Next[k];
                    V3 d1 = (V[v1] - V[v]).Unit(), d2 = (V[v2] - V[v]).Unit(), d3 = (V[v3] - V[v]).Unit();
                    double relax0 = 0.2;
                    // relax is the sine of the angle between d1 and d2, from the length of their
                    // cross product, floored at 0.2.
                    if ((d1.Cross(d2)).Dot(d1.Cross(d2)) > 0) relax0 = Math.Sqrt(d1.Cross(d2).Dot(d1.Cross(d2)));
                    double relax = Math.Max(relax0, 0.2);
                    double relax2 = 0.2;
                    { double c13 = d1.Cross(d3).Dot(d1.Cross(d3)); relax2 = Math.Max(relax2, Math.Sqrt(c13)); }
                    // b1 is capped at 90% of the edge v → v2, so the new vertex stays on that edge
                    // short of v2.
                    double b1 = Math.Min(w / relax, (V[v2] - V[v]).Dot(d2) * 0.9);
                    double b2 = Math.Min(w / relax2, (V[v3] - V[v]).Dot(d3) * 0.9);
                    // The two new vertices slide along the existing edges toward v2 and v3, and
                    // both copy v's skin.
                    int bIdx = V.Count; V.Add(V[v] + d2 * b1); SkinCopy(v);
                    int bIdx2 = V.Count; V.Add(V[v] + d3 * b2); SkinCopy(v);
                    createdBy[FaceKey(fK, v)] = new[]{bIdx};
                    createdBy[FaceKey(fKm1, v)] = new[]{bIdx2};
                    // The third face replaces its single corner at v with two corners, bIdx2 then
                    // bIdx.
                    createdBy[FaceKey(fKp1, v)] = new[] { bIdx2, bIdx };
                    sectorOf[FaceKey(fK, v)] = bIdx;
                    sectorOf[FaceKey(fKm1, v)] = bIdx2;
                }
            }
        // One strip face per beveled edge, between the split vertices of its two faces.
        var bNew = new List<int[]>();
        var bUv = FUV != null ? new List<double[]>() : null;
        foreach (var ed in valid) {
            int a = EA(ed), b = EB(ed);
            var fList = adj[ed];
            int f0 = -1, f1 = -1;
            int ba = -1, bb = -1;
            foreach (int fi in fList) {
                var ff = F[fi];
                for (int i = 0; i < ff.Length; i++) {
                    int x = ff[i], y = ff[(i + 1) % ff.Length];
                    // f0 ends as the last face listing the edge, and ba and bb are the edge's ends
                    // in that face's order.
                    if ((x == a && y == b) || (x == b && y == a)) { f0 = fi; ba = x; bb = y; }
                }
            }
            f1 = fList[0] == f0 ? fList[1] : fList[0];
            // The strip runs f0's split at ba, f1's split at ba, f1's split at bb, and f0's split
            // at bb.
            var pts = new[] { sector(f0, ba), sector(f1, ba), sector(f1, bb), sector(f0, bb) };
            // drop repeated neighbours, preserving winding
            var small = new List<int>();
            // Where a corner was not split, both faces give the same vertex. The repeat collapses
            // and the strip can shrink to a triangle.
            foreach (int p in pts) if (small.Count == 0 || small[small.Count - 1] != p) small.Add(p);
            if (small.Count > 1 && small[0] == small[small.Count - 1]) small.RemoveAt(small.Count - 1);
            if (small.Count >= 3 && new HashSet<int>(small).Count == small.Count) {
                bNew.Add(small.ToArray());
                // Strip faces get all-zero UVs.
                if (bUv != null) bUv.Add(new double[small.Count * 2]);
            }
        }
        // Rewrite every face corner that has a createdBy entry with its new vertices.
        for (int fi = 0; fi < F.Count; fi++) {
            var ff = F[fi];
            bool touchedAny = false;
            // Faces with no split corner are left as they are.
            foreach (int v in ff) if (createdBy.ContainsKey(FaceKey(fi, v))) { touchedAny = true; break; }
            if (!touchedAny) continue;
            var nv = new List<int>();
            var nu = FUV != null ? new List<double>() : null;
            double[] uu = FUV != null ? FUV[fi] : null;
            for (int i = 0; i < ff.Length; i++) {
                if (createdBy.TryGetValue(FaceKey(fi, ff[i]), out var reps)) {
                    // When one corner becomes two, both new corners take the original corner's UV.
                    foreach (int rr in reps) { nv.Add(rr); if (nu != null) { nu.Add(uu[i*2]); nu.Add(uu[i*2+1]); } }
                } else { nv.Add(ff[i]); if (nu != null) { nu.Add(uu[i*2]); nu.Add(uu[i*2+1]); } }
            }
            F[fi] = nv.ToArray();
            if (FUV != null) FUV[fi] = nu.ToArray();
        }
        // Strips and caps are added after the rewrite loop, so they are never rewritten
        // themselves.
        F.AddRange(bNew);
        if (FUV != null) FUV.AddRange(bUv);
        foreach (var cs in caps) {
            F.Add(cs);
            if (FUV != null) FUV.Add(new double[cs.Length * 2]);
        }
        // Compact removes original vertices that no face references after every corner at them was
        // replaced.
        Compact();
        // Returns the number of edges actually beveled.
        return valid.Count;
    }
    // ---- bridge edge loops: quad faces between two closed open-border loops
    //  of equal length, aligned by the smallest total squared distance ----
    public int Bridge(HashSet<int> verts, out string error) {
        error = null;
        var adj = EdgeFaces();
        // Builds the same border graph as Fill: edges with one face and both ends selected.
        var next = new Dictionary<int, List<int>>();
        foreach (var kv in adj) {
            if (kv.Value.Count != 1) continue;
            int a = EA(kv.Key), b = EB(kv.Key);
            if (!verts.Contains(a) || !verts.Contains(b)) continue;
            if (!next.TryGetValue(a, out var l1)) { l1 = new List<int>(); next[a] = l1; }
            if (!next.TryGetValue(b, out var l2)) { l2 = new List<int>(); next[b] = l2; }
            l1.Add(b); l2.Add(a);
        }
        var visited = new HashSet<int>();
        var loops = new List<List<int>>();
        foreach (int start in new List<int>(next.Keys)) {
            if (visited.Contains(start)) continue;
            var loop = new List<int>() { start }; int prev = -1, cur = start; bool ok = false;
            visited.Add(start);
            for (int step = 0; step < 100000; step++) {
                var nb = next[cur]; int nxv = -1;
                // Picks the next neighbour that is not the vertex just left.
                foreach (int x in nb) if (x != prev && (loop.Count < 2 || x != loop[loop.Count - 2] || nb.Count == 1)) { nxv = x; break; }
                if (nxv == -1) break;
                // Coming back to the start with at least three vertices closes the loop.
                if (nxv == start && loop.Count >= 3) { ok = true; break; }
                // Hitting any other visited vertex ends the walk without a loop.
                if (visited.Contains(nxv)) break;
                visited.Add(nxv); loop.Add(nxv);
                prev = cur; cur = nxv;
            }
            if (ok) loops.Add(loop);
        }
        // Exactly two closed loops are needed. Otherwise the error text reports how many were
        // found and no face is added.
        if (loops.Count != 2) { error = "Ponte: scegli i punti di due bordi chiusi (trovati " + loops.Count + ")."; return 0; }
        var A = loops[0]; var B = loops[1];
        int n = A.Count;
        if (B.Count != n) { error = "Ponte: i due bordi hanno un numero diverso di punti (" + n + " e " + B.Count + ")."; return 0; }
        // Returns true when the loop's first edge c0 → c1 runs the same way in its border face.
        Func<List<int>, bool> direct = c => {
            int va = c[0], vb = c[1];
            foreach (int fi in adj[EK(va, vb)]) { var ff = F[fi];
                for (int i = 0; i < ff.Length; i++) if (ff[i] == va && ff[(i + 1) % ff.Length] == vb) return true; }
            return false;
        };
        // A is turned to run along its border face and B to run against its own, so the two loops
        // end up walked in opposite senses.
        bool aDir = direct(A); if (!aDir) A.Reverse();
        bool bDir = direct(B); if (bDir) B.Reverse();
        // Best alignment by total squared distance over all rotations
        int bestShift = 0; double bestDist = double.MaxValue;
        // Tries all n rotations of B at n distance terms each, so the search costs n² distance
        // terms.
        for (int s = 0; s < n; s++) {
            double d = 0;
            for (int k = 0; k < n; k++) { var dd = V[A[k]] - V[B[(k + s) % n]]; d += dd.Dot(dd); }
            if (d < bestDist) { bestDist = d; bestShift = s; }
        }
        // The same search over the second loop reversed
        var Brev = new List<int>(B); Brev.Reverse();
        int bestShift2 = 0; double bestDist2 = double.MaxValue;
        for (int s = 0; s < n; s++) {
            double d = 0;
            for (int k = 0; k < n; k++) { var dd = V[A[k]] - V[Brev[(k + s) % n]]; d += dd.Dot(dd); }
            if (d < bestDist2) { bestDist2 = d; bestShift2 = s; }
        }
        // The reversed order is chosen only if its distance is under half the straight one, so
        // near-ties keep the straight order.
        bool use2 = bestDist2 < bestDist * 0.5;
        var useList = use2 ? Brev : B;
        int useShift = use2 ? bestShift2 : bestShift;
        // Quad between each consecutive pair
        for (int k = 0; k < n; k++) {
            int aA = A[k], aA1 = A[(k + 1) % n];
            int bB = useList[(k + useShift) % n], bB1 = useList[(k + 1 + useShift) % n];
            // The corner order differs between the two cases because the second loop runs the
            // other way in each.
            int[] sq = use2 ? new[] { aA, aA1, bB1, bB } : new[] { aA1, aA, bB, bB1 };
            F.Add(sq);
            // Bridge quads get all-zero UVs.
            if (FUV != null) FUV.Add(new double[8]);
        }
        // Returns the number of quads added, one per loop vertex.
        return n;
    }

    // ---- knife: cut along the zero set of a per-vertex signed value s ----
    // Edges whose ends have opposite signs get a vertex at the interpolated zero;
    // a face (within `only`, all if null) whose two cut points are not neighbours
    // is split in two there. Returns the number of faces split.
    public int Knife(double[] s, HashSet<int> only) {
        double eps = 1e-9;
        var cut = new Dictionary<long, int>();
        var cutT = new Dictionary<long, double>();
        // Only faces in scope are searched for cut edges. The rebuild below still inserts the cut
        // vertices into any face that uses a cut edge, so out-of-scope neighbours stay joined.
        for (int fi = 0; fi < F.Count; fi++) {
            if (only != null && !only.Contains(fi)) continue;
            var f = F[fi];
            for (int i = 0; i < f.Length; i++) {
                int a = f[i], b = f[(i + 1) % f.Length];
                long k = EK(a, b);
                // Each edge is cut at most once, whichever face reaches it first.
                if (cut.ContainsKey(k)) continue;
                // Both ends must lie beyond eps on strictly opposite sides. An end already on the
                // zero set is not cut again.
                if (s[a] * s[b] < -eps * eps && Math.Abs(s[a]) > eps && Math.Abs(s[b]) > eps) {
                    int lo = EA(k), hi = EB(k);
                    // t is measured from the lower-index end, so the point is the same whichever
                    // face finds the edge. Example: s[lo] = 2 and s[hi] = -1 give t = 2/3.
                    double t = s[lo] / (s[lo] - s[hi]);
                    int ni = V.Count; V.Add(V[lo] + (V[hi] - V[lo]) * t);
                    // The new vertex's skin blends the two ends with shares 1 - t and t.
                    SkinBlend(new[] { lo, hi }, new[] { 1 - t, t });
                    cut[k] = ni; cutT[k] = t;
                }
            }
        }
        if (cut.Count == 0) return 0;
        int split = 0;
        var nf = new List<int[]>(); var nuv = FUV != null ? new List<double[]>() : null;
        for (int fi = 0; fi < F.Count; fi++) {
            var f = F[fi]; var u = FUV != null ? FUV[fi] : null;
            var rv = new List<int>(); var ru = new List<double>();
            bool touched = false;
            for (int i = 0; i < f.Length; i++) {
                int a = f[i], b = f[(i + 1) % f.Length];
                rv.Add(a); if (u != null) { ru.Add(u[i * 2]); ru.Add(u[i * 2 + 1]); }
                long k = EK(a, b); int m;
                if (cut.TryGetValue(k, out m)) {
                    rv.Add(m); touched = true;
                    if (u != null) {
                        int nx = (i + 1) % f.Length;
                        // t is flipped when this face walks the edge from the higher index.
                        // Example: 2/3 becomes 1/3.
                        double t = a == EA(k) ? cutT[k] : 1 - cutT[k];
                        ru.Add(u[i * 2] + (u[nx * 2] - u[i * 2]) * t);
                        ru.Add(u[i * 2 + 1] + (u[nx * 2 + 1] - u[i * 2 + 1]) * t);
                    }
                }
            }
            bool inScope = only == null || only.Contains(fi);
            var on = new List<int>();   // corner positions lying on the cut
            if (inScope)
                for (int i = 0; i < rv.Count; i++) {
                    int x = rv[i];
                    // A corner counts as on the cut if it is a newly cut vertex, if |s| is below
                    // eps, or if its index lies past the end of s.
                    if (x >= s.Length || cut.ContainsValue(x) || Math.Abs(s[x]) < eps) on.Add(i);
                }
            // A split needs exactly two on-cut corners that are not neighbours in the rebuilt
            // loop, whether side by side or first and last.
            if (inScope && on.Count == 2 && Math.Abs(on[0] - on[1]) > 1 && (on[0] != 0 || on[1] != rv.Count - 1)) {
                int p0 = on[0], p1 = on[1];
                var av = new List<int>(); var au = new List<double>();
                var bv = new List<int>(); var bu = new List<double>();
                // The two halves share both cut corners. Example: [a, m1, b, c, m2, d] with cut
                // corners at 1 and 4 gives [m1, b, c, m2] and [m2, d, a, m1].
                for (int i = p0; i <= p1; i++) {
                    av.Add(rv[i]); if (u != null) { au.Add(ru[i * 2]); au.Add(ru[i * 2 + 1]); }
                }
                for (int i = p1; i <= p0 + rv.Count; i++) {
                    int j = i % rv.Count;
                    bv.Add(rv[j]); if (u != null) { bu.Add(ru[j * 2]); bu.Add(ru[j * 2 + 1]); }
                }
                // If either half has fewer than three corners, the face falls through and is kept
                // whole with its inserted corners.
                if (av.Count >= 3 && bv.Count >= 3) {
                    nf.Add(av.ToArray()); nf.Add(bv.ToArray());
                    if (nuv != null) { nuv.Add(au.ToArray()); nuv.Add(bu.ToArray()); }
                    split++;
                    continue;
                }
            }
            // Faces with no cut edge keep their original arrays and UVs.
            nf.Add(touched ? rv.ToArray() : f);
            if (nuv != null) nuv.Add(touched ? ru.ToArray() : u);
        }
        F = nf; FUV = nuv;
        // Returns the number of faces split, not the number of cut vertices added.
        return split;
    }

    // ---- one Catmull-Clark step into a new mesh: original vertices first, then
    //  one point per face, then one per edge; every face becomes one quad per
    //  corner. Border edges stay at their midpoint and border vertices follow
    //  the 1-6-1 border rule ----
    public EMesh CatmullClark() {
        var r = new EMesh();
        int nv = V.Count;
        var ef = EdgeFaces();
        // facePt holds each face's point index in the new mesh r.
        var facePt = new int[F.Count];
        var edgePt = new Dictionary<long, int>();
        var facesOf = new List<int>[nv];
        for (int i = 0; i < nv; i++) facesOf[i] = new List<int>();
        for (int fi = 0; fi < F.Count; fi++) foreach (int v in F[fi]) facesOf[v].Add(fi);
        // The face centroid is both the face point and part of the edge and vertex averages.
        var cen = new V3[F.Count];
        for (int fi = 0; fi < F.Count; fi++) {
            var c = new V3();
            foreach (int v in F[fi]) c += V[v];
            cen[fi] = c * (1.0 / F[fi].Length);
        }
        var epos = new Dictionary<long, V3>();
        foreach (var kv in ef) {
            var mid = (V[EA(kv.Key)] + V[EB(kv.Key)]) * 0.5;
            // An edge with exactly two faces averages its two ends with the two face centroids.
            // Any other edge uses its plain midpoint.
            epos[kv.Key] = kv.Value.Count == 2 ? (V[EA(kv.Key)] + V[EB(kv.Key)] + cen[kv.Value[0]] + cen[kv.Value[1]]) * 0.25 : mid;
        }
        var adj = Neighbors();
        var vpos = new V3[nv];
        for (int i = 0; i < nv; i++) {
            if (facesOf[i].Count == 0) { vpos[i] = V[i]; continue; }
            var border = new List<int>();
            // A border neighbour is one joined to vertex i by an edge with a single face.
            foreach (int j in adj[i]) if (ef[EK(i, j)].Count == 1) border.Add(j);
            if (border.Count >= 2) {
                // Applies (6·v + b0 + b1) / 8. Example: v at 0 with border neighbours at -1 and +1
                // stays at 0.
                vpos[i] = (V[i] * 6.0 + V[border[0]] + V[border[1]]) * 0.125;
            } else {
                int n = facesOf[i].Count;
                var fAvg = new V3();
                foreach (int fi in facesOf[i]) fAvg += cen[fi];
                fAvg *= 1.0 / n;
                var eAvg = new V3();
                foreach (int j in adj[i]) eAvg += (V[i] + V[j]) * 0.5;
                eAvg *= 1.0 / Math.Max(1, adj[i].Count);
                // Applies (F + 2R + (n - 3)·v) / n, with n taken as the number of faces at the
                // vertex. Example: n = 4 gives (F + 2R + v) / 4.
                vpos[i] = (fAvg + eAvg * 2.0 + V[i] * (n - 3)) * (1.0 / n);
            }
        }
        // Original vertices keep indices 0 to nv - 1 in the new mesh, so vertex indices from this
        // mesh still name the same corner vertices.
        for (int i = 0; i < nv; i++) r.V.Add(vpos[i]);
        if (SkJ != null) {
            r.SkJ = new List<int[]>(); r.SkW = new List<double[]>();
            // Original vertices keep their own skin rows unchanged.
            for (int i = 0; i < nv; i++) { r.SkJ.Add((int[])SkJ[i].Clone()); r.SkW.Add((double[])SkW[i].Clone()); }
        }
        for (int fi = 0; fi < F.Count; fi++) {
            facePt[fi] = r.V.Count; r.V.Add(cen[fi]);
            if (r.SkJ != null) {
                var share = new double[F[fi].Length];
                for (int k = 0; k < share.Length; k++) share[k] = 1.0 / share.Length;
                // The new mesh has no rows yet for these source vertices, so the blend reads them
                // from this mesh.
                r.SkinBlendFrom(this, F[fi], share);
            }
        }
        foreach (var kv in epos) {
            edgePt[kv.Key] = r.V.Count; r.V.Add(kv.Value);
            // Edge points take an even blend of the two ends, even though their position also uses
            // face centroids.
            if (r.SkJ != null) r.SkinBlendFrom(this, new[] { EA(kv.Key), EB(kv.Key) }, new[] { 0.5, 0.5 });
        }
        if (FUV != null) r.FUV = new List<double[]>();
        for (int fi = 0; fi < F.Count; fi++) {
            var f = F[fi]; int n = f.Length;
            var u = FUV != null ? FUV[fi] : null;
            double[] uc = null;
            if (u != null) {
                uc = new double[2];
                // The face's UV centre is the plain mean of its corner UVs.
                for (int k = 0; k < n; k++) { uc[0] += u[k * 2] / n; uc[1] += u[k * 2 + 1] / n; }
            }
            for (int k = 0; k < n; k++) {
                int a = f[k], nx = f[(k + 1) % n], pv = f[(k + n - 1) % n];
                // Each corner gives a quad: corner, edge point toward the next corner, face point,
                // and edge point from the previous corner.
                r.F.Add(new[] { a, edgePt[EK(a, nx)], facePt[fi], edgePt[EK(pv, a)] });
                if (u != null) {
                    int kn = (k + 1) % n, kp = (k + n - 1) % n;
                    // UVs are interpolated linearly (corner, edge midpoints, centre) and are not
                    // smoothed like the positions.
                    r.FUV.Add(new[] { u[k * 2], u[k * 2 + 1],
                        (u[k * 2] + u[kn * 2]) / 2, (u[k * 2 + 1] + u[kn * 2 + 1]) / 2,
                        uc[0], uc[1],
                        (u[k * 2] + u[kp * 2]) / 2, (u[k * 2 + 1] + u[kp * 2 + 1]) / 2 });
                }
            }
        }
        // This mesh is left unchanged. The subdivided result is a separate mesh.
        return r;
    }

    // SkinBlend reading the influences from another mesh's vertices.
    void SkinBlendFrom(EMesh src, int[] verts, double[] share) {
        // Works like SkinBlend but reads the influences from src and appends to this mesh. There
        // is no null check here, so the caller must ensure this mesh's skin lists exist.
        var acc = new Dictionary<int, double>();
        for (int i = 0; i < verts.Length; i++)
            for (int k = 0; k < 4; k++) {
                double w = src.SkW[verts[i]][k] * share[i];
                if (w <= 0) continue;
                int jo = src.SkJ[verts[i]][k];
                acc[jo] = acc.TryGetValue(jo, out var cur) ? cur + w : w;
            }
        var top = new List<KeyValuePair<int, double>>(acc);
        top.Sort((a, b) => b.Value.CompareTo(a.Value));
        int[] j = new int[4]; double[] w2 = new double[4]; double total = 0;
        for (int k = 0; k < 4 && k < top.Count; k++) { j[k] = top[k].Key; w2[k] = top[k].Value; total += w2[k]; }
        if (total > 0) for (int k = 0; k < 4; k++) w2[k] /= total;
        SkJ.Add(j); SkW.Add(w2);
    }

    // Copy the given faces (in index order) into a new mesh with its own
    // compact vertex list, UVs and skin.
    public EMesh ExtractFaces(HashSet<int> fs) {
        var m = new EMesh();
        var remap = new Dictionary<int, int>();
        if (FUV != null) m.FUV = new List<double[]>();
        if (SkJ != null) { m.SkJ = new List<int[]>(); m.SkW = new List<double[]>(); }
        // The sorted set makes the output faces follow ascending source index, whatever order the
        // selection was built in.
        foreach (int fi in new SortedSet<int>(fs)) {
            var f = F[fi]; var nf = new int[f.Length];
            for (int k = 0; k < f.Length; k++) {
                int ni;
                // Each source vertex is copied once, on first use. New indices follow first-use
                // order, and each copied vertex brings its skin row.
                if (!remap.TryGetValue(f[k], out ni)) {
                    ni = m.V.Count; remap[f[k]] = ni; m.V.Add(V[f[k]]);
                    if (SkJ != null) { m.SkJ.Add((int[])SkJ[f[k]].Clone()); m.SkW.Add((double[])SkW[f[k]].Clone()); }
                }
                nf[k] = ni;
            }
            m.F.Add(nf);
            // Seams are not carried into the extracted mesh.
            if (FUV != null) m.FUV.Add((double[])FUV[fi].Clone());
        }
        return m;
    }

    // Append another mesh moved by offset; returns the indices of the added faces.
    // Unskinned source vertices get full weight on joint 0.
    public HashSet<int> Append(EMesh o, V3 offset) {
        int baseV = V.Count;
        foreach (var v in o.V) V.Add(v + offset);
        // The skin lists grow only when this mesh is skinned. Otherwise any skin on o is ignored.
        if (SkJ != null)
            for (int i = 0; i < o.V.Count; i++) {
                // Source rows are cloned. An unskinned source vertex gets joint 0 at full weight.
                if (o.SkJ != null) { SkJ.Add((int[])o.SkJ[i].Clone()); SkW.Add((double[])o.SkW[i].Clone()); }
                else { SkJ.Add(new int[4]); SkW.Add(new double[] { 1, 0, 0, 0 }); }
            }
        var added = new HashSet<int>();
        for (int fi = 0; fi < o.F.Count; fi++) {
            var f = new int[o.F[fi].Length];
            // Each index is shifted by baseV, the vertex count before the append, so it points at
            // the copied vertices.
            for (int k = 0; k < f.Length; k++) f[k] = o.F[fi][k] + baseV;
            added.Add(F.Count); F.Add(f);
            // UVs are cloned from the source, or zero-filled when the source has none. A target
            // without UVs drops them.
            if (FUV != null) FUV.Add(o.FUV != null ? (double[])o.FUV[fi].Clone() : new double[f.Length * 2]);
        }
        // The returned indices are the appended faces' positions in F and can be used directly as
        // a face selection.
        return added;
    }
}
