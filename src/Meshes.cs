/*
 * Supplies the polygon meshes drawn for scene objects and applies object transforms. Primitives
 * are generated from kind and clamped segment, ring and subdivision counts, then cached by a text
 * key. Custom meshes are decoded from flat vertex, face and UV arrays and cached against the
 * identity of the vertex array, so a new array means a new entry. For adds Catmull-Clark smoothing
 * on top of ForRaw, with its own caches per level. Transform and Xf apply scale, then rotation
 * about X, Y and Z in that order, then translation; InverseLinear undoes scale and rotation only.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

public static class Meshes {
    private static Dictionary<string, Mesh> cache = new Dictionary<string, Mesh>();
    /// <summary>
    /// Weak keys let an entry vanish once its vertex array is no longer referenced, so replaced
    /// arrays do not pile up.
    /// </summary>
    private static ConditionalWeakTable<double[], Mesh> custom = new ConditionalWeakTable<double[], Mesh>();
    // Livelli morbidi: chiave per multimesh → { livello → mesh suddivisa }
    private static ConditionalWeakTable<double[], Dictionary<int, Mesh>> smoothCustom =
        new ConditionalWeakTable<double[], Dictionary<int, Mesh>>();
    // Per le primitive: chiave sulle impostazioni.
    private static Dictionary<string, Mesh> smoothPrim = new Dictionary<string, Mesh>();
    private static int Clamp(int v, int a, int b) { return Math.Max(a, Math.Min(b, v)); }
    public static int DefaultRings(PrimitiveKind k) { return k == PrimitiveKind.Sfera ? 10 : 1; }

    public static Mesh For(SceneObject o) {
        // Gabbia di deformazione e oggetti rigati: nessuna superficie suddivisa.
        if (o.Smooth > 0 && !ReferenceEquals(o, Cage) && !Rig.IsRigged(o)) {
            // Level is clamped to 1–3, then lowered while face count times 4^level exceeds 600000,
            // since each pass splits a quad into four. Example: 10000 faces at level 3 give
            // 640000, so the level drops to 2 (160000).
            int lv = Math.Max(1, Math.Min(3, o.Smooth));
            Mesh raw0 = ForRaw(o);
            int f0 = raw0.F.Length;
            while (lv > 1 && f0 * Math.Pow(4, lv) > 600000) lv--;
            // Past 2000000 even at the lowered level (over 500000 base faces at level 1) the raw
            // mesh is returned unsmoothed.
            if (f0 * Math.Pow(4, lv) > 2000000) return raw0;       // troppi vertici: inutilizzabile
            if (o.Custom) {
                Dictionary<int, Mesh> levels;
                if (!smoothCustom.TryGetValue(o.MV, out levels)) { levels = new Dictionary<int, Mesh>(); smoothCustom.Add(o.MV, levels); }
                Mesh sm;
                if (!levels.TryGetValue(lv, out sm)) { sm = SmoothMesh(o, lv); levels[lv] = sm; }
                return sm;
            } else {
                // Uses the unclamped settings, so values that clamp to the same raw mesh can still
                // get separate smooth entries.
                string key = o.Kind + "|" + o.Seg + "|" + o.Rings + "|" + o.Sub + "|" + lv;
                Mesh sm;
                if (!smoothPrim.TryGetValue(key, out sm)) { sm = SmoothMesh(o, lv); smoothPrim[key] = sm; }
                return sm;
            }
        }
        return ForRaw(o);
    }

    /// <summary>
    /// Start holds each face's offset counted in corners; faces of 4, 4 and 3 corners give 0, 4 and
    /// 8.
    /// </summary>
    private static Mesh SmoothMesh(SceneObject o, int lv) {
        EMesh em = EMesh.From(o);
        for (int i = 0; i < lv; i++) em = em.CatmullClark();
        var faces = new Face[em.F.Count]; var st = new int[em.F.Count]; int acc = 0;
        for (int i = 0; i < faces.Length; i++) {
            faces[i] = new Face(em.F[i]); st[i] = acc; acc += em.F[i].Length;
        }
        double[] fuv = null;
        // UVs are kept only when every subdivided face has its own UV entry; otherwise the mesh
        // has none.
        if (em.FUV != null && em.FUV.Count == em.F.Count) {
            var lu = new List<double>();
            foreach (double[] u in em.FUV) lu.AddRange(u);
            fuv = lu.ToArray();
        }
        return new Mesh { V = em.V.ToArray(), F = faces, UV = fuv, Start = st };
    }

    /// <summary>
    /// Precomputed scale, sines, cosines and offset so many points can be transformed without
    /// repeating trigonometry; Apply matches Transform step for step.
    /// </summary>
    public struct Xf { public double SX, SY, SZ, CX, SNX, CY, SNY, CZ, SNZ, TX, TY, TZ;
        public V3 Apply(V3 p) {
            double x = p.X * SX, y = p.Y * SY, z = p.Z * SZ, t;
            t = y * CX - z * SNX; z = y * SNX + z * CX; y = t;
            t = x * CY + z * SNY; z = -x * SNY + z * CY; x = t;
            t = x * CZ - y * SNZ; y = x * SNZ + y * CZ; x = t;
            return new V3(x + TX, y + TY, z + TZ);
        }
    }
    public static Xf MakeXf(SceneObject o) {
        return new Xf { SX = o.SX, SY = o.SY, SZ = o.SZ,
            CX = Math.Cos(o.RX), SNX = Math.Sin(o.RX), CY = Math.Cos(o.RY), SNY = Math.Sin(o.RY),
            CZ = Math.Cos(o.RZ), SNZ = Math.Sin(o.RZ), TX = o.X, TY = o.Y, TZ = o.Z };
    }

    // Quando cambiano solo le posizioni dei vertici, riusa facce e UV della mesh già decodificata.
    public static void Reuse(double[] oldMV, double[] newMV) {
        Mesh m;
        // Does nothing unless the old array already has a decoded mesh; the new array then shares
        // its faces, UV and offsets, so it must keep the same vertex count and order.
        if (oldMV == null || !custom.TryGetValue(oldMV, out m)) return;
        var v3 = new V3[newMV.Length / 3];
        for (int i = 0; i < v3.Length; i++) v3[i] = new V3(newMV[i*3], newMV[i*3+1], newMV[i*3+2]);
        custom.Add(newMV, new Mesh { V = v3, F = m.F, UV = m.UV, Start = m.Start });
    }

    // Mesh di base, senza suddivisione.
    public static Mesh ForRaw(SceneObject o) {
        if (o.Custom) {
            Mesh m;
            // Decoded once per vertex array instance; an edit only shows once a new array is
            // supplied, either decoded afresh or registered through Reuse.
            if (!custom.TryGetValue(o.MV, out m)) { m = Decode(o.MV, o.MF, o.MUV); custom.Add(o.MV, m); }
            return m;
        }
        // Rings of 0 or less mean the kind's default: 10 for a sphere, 1 otherwise.
        int seg = Clamp(o.Seg, 3, 64), rings = Clamp(o.Rings > 0 ? o.Rings : DefaultRings(o.Kind), 1, 48), sub = Clamp(o.Sub, 1, 16);
        string key = o.Kind + "|" + seg + "|" + rings + "|" + sub;
        Mesh pm;
        if (!cache.TryGetValue(key, out pm)) { pm = Build(o.Kind, seg, rings, sub); cache[key] = pm; }
        return pm;
    }
    /// <summary>
    /// Builds a fresh mesh with 20 segments on each call, bypassing the cache.
    /// </summary>
    public static Mesh Get(PrimitiveKind k) { return Build(k, 20, DefaultRings(k), 1); }

    // Gabbia di deformazione: non viene mai suddivisa.
    public static SceneObject Cage;

    /// <summary>
    /// mf is a run of face records, each a corner count followed by that many vertex indices.
    /// Example: {3,0,1,2, 4,0,2,3,4} yields two faces starting at corners 0 and 3, seven corners in
    /// all, so UVs are kept only if muv has at least 14 values. A count below 3 or a record running
    /// past the end stops decoding, keeping the faces read so far.
    /// </summary>
    private static Mesh Decode(double[] mv, int[] mf, double[] muv) {
        var v = new V3[mv.Length / 3];
        for (int i = 0; i < v.Length; i++) v[i] = new V3(mv[i*3], mv[i*3+1], mv[i*3+2]);
        var fl = new List<Face>(); var sl = new List<int>();
        int p = 0; int st = 0;
        while (p < mf.Length) {
            int n = mf[p++];
            if (n < 3 || p + n > mf.Length) break;
            var idx = new int[n]; for (int k = 0; k < n; k++) idx[k] = mf[p++];
            fl.Add(new Face(idx)); sl.Add(st); st += n;
        }
        return new Mesh { V = v, F = fl.ToArray(), UV = (muv != null && muv.Length >= st * 2) ? muv : null, Start = sl.ToArray() };
    }

    /// <summary>
    /// Adds an (n+1) by (n+1) lattice of vertices from corner o along u and w, and n² quads whose
    /// corners are a, the next vertex in the row, and the two above them in the next row, a+n+2 and
    /// a+n+1.
    /// </summary>
    private static void Grid(List<V3> v, List<Face> f, V3 o, V3 u, V3 w, int n) {
        int basei = v.Count;
        for (int j = 0; j <= n; j++) for (int i = 0; i <= n; i++) v.Add(o + u * ((double)i / n) + w * ((double)j / n));
        for (int j = 0; j < n; j++) for (int i = 0; i < n; i++) {
            int a = basei + j * (n + 1) + i;
            f.Add(new Face(new int[] { a, a + 1, a + (n + 1) + 1, a + (n + 1) }));
        }
    }

    private static Mesh Build(PrimitiveKind k, int seg, int rings, int sub) {
        var v = new List<V3>(); var f = new List<Face>();
        // The plane spans -1 to 1 in X and Z at Y = 0.
        if (k == PrimitiveKind.Piano) { Grid(v, f, new V3(-1,0,-1), new V3(0,0,2), new V3(2,0,0), sub); }
        else if (k == PrimitiveKind.Cubo) {
            // Each of the six sides gets its own grid, so edge and corner vertices are duplicated
            // rather than shared; the order of the two axes per side sets its winding.
            Grid(v, f, new V3(-1,-1,-1), new V3(0,2,0), new V3(2,0,0), sub);
            Grid(v, f, new V3(-1,-1,1), new V3(2,0,0), new V3(0,2,0), sub);
            Grid(v, f, new V3(-1,-1,-1), new V3(0,0,2), new V3(0,2,0), sub);
            Grid(v, f, new V3(1,-1,-1), new V3(0,2,0), new V3(0,0,2), sub);
            Grid(v, f, new V3(-1,-1,-1), new V3(2,0,0), new V3(0,0,2), sub);
            Grid(v, f, new V3(-1,1,-1), new V3(0,0,2), new V3(2,0,0), sub);
        } else if (k == PrimitiveKind.Cilindro) {
            // Builds rings+1 circles of seg vertices from y = -1 to 1; there are no centre
            // vertices, as each cap is a single n-gon.
            for (int j = 0; j <= rings; j++) {
                double y = -1 + 2.0 * j / rings;
                for (int i = 0; i < seg; i++) {
                    double a = i * Math.PI * 2 / seg;
                    v.Add(new V3(Math.Cos(a), y, Math.Sin(a)));
                }
            }
            for (int j = 0; j < rings; j++) for (int i = 0; i < seg; i++) {
                int ni = (i + 1) % seg;
                f.Add(new Face(new int[] { j * seg + i, (j + 1) * seg + i, (j + 1) * seg + ni, j * seg + ni }));
            }
            int[] bot = new int[seg], top = new int[seg];
            // The top cap lists its ring in reverse so it winds opposite to the bottom one.
            for (int i = 0; i < seg; i++) { bot[i] = i; top[i] = rings * seg + (seg - 1 - i); }
            f.Add(new Face(bot)); f.Add(new Face(top));
        } else {
            // Any other kind becomes a UV sphere; the rows at latitude ±π/2 are seg coincident
            // pole vertices, so the quads touching them collapse to triangles in space.
            for (int j = 0; j <= rings; j++) {
                double lat = -Math.PI / 2 + j * Math.PI / rings;
                for (int i = 0; i < seg; i++) {
                    double lon = i * Math.PI * 2 / seg;
                    v.Add(new V3(Math.Cos(lat) * Math.Cos(lon), Math.Sin(lat), Math.Cos(lat) * Math.Sin(lon)));
                }
            }
            for (int j = 0; j < rings; j++) for (int i = 0; i < seg; i++) {
                int ni = (i + 1) % seg;
                int a = j * seg + i, b = j * seg + ni, c = (j + 1) * seg + ni, d = (j + 1) * seg + i;
                f.Add(new Face(new int[] { a, d, c, b }));
            }
        }
        // Primitive meshes carry no UV or Start offsets.
        return new Mesh { V = v.ToArray(), F = f.ToArray() };
    }

    /// <summary>
    /// Scale first, then rotate about X, Y and Z, then translate.
    /// </summary>
    public static V3 Transform(V3 p, SceneObject o) {
        p = new V3(p.X * o.SX, p.Y * o.SY, p.Z * o.SZ);
        double t;
        double cx = Math.Cos(o.RX), sx = Math.Sin(o.RX);
        t = p.Y * cx - p.Z * sx; p.Z = p.Y * sx + p.Z * cx; p.Y = t;
        double cy = Math.Cos(o.RY), sy = Math.Sin(o.RY);
        t = p.X * cy + p.Z * sy; p.Z = -p.X * sy + p.Z * cy; p.X = t;
        double cz = Math.Cos(o.RZ), sz = Math.Sin(o.RZ);
        t = p.X * cz - p.Y * sz; p.Y = p.X * sz + p.Y * cz; p.X = t;
        return p + new V3(o.X, o.Y, o.Z);
    }

    /// <summary>
    /// Reverses Transform's rotations in the opposite order, then divides out scale; translation is
    /// not removed. A scale whose magnitude is below 1e-6 is treated as 1 so nothing is divided by
    /// zero.
    /// </summary>
    public static V3 InverseLinear(V3 p, SceneObject o) {
        double t;
        double cz = Math.Cos(-o.RZ), sz = Math.Sin(-o.RZ);
        t = p.X * cz - p.Y * sz; p.Y = p.X * sz + p.Y * cz; p.X = t;
        double cy = Math.Cos(-o.RY), sy = Math.Sin(-o.RY);
        t = p.X * cy + p.Z * sy; p.Z = -p.X * sy + p.Z * cy; p.X = t;
        double cx = Math.Cos(-o.RX), sx = Math.Sin(-o.RX);
        t = p.Y * cx - p.Z * sx; p.Z = p.Y * sx + p.Z * cx; p.Y = t;
        return new V3(p.X / (Math.Abs(o.SX) < 1e-6 ? 1 : o.SX), p.Y / (Math.Abs(o.SY) < 1e-6 ? 1 : o.SY),
                      p.Z / (Math.Abs(o.SZ) < 1e-6 ? 1 : o.SZ));
    }
}
