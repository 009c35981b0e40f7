/*
 * Performs boolean operations (union, subtraction, intersection) and plain joining on scene
 * objects by turning each one into world-space triangles, clipping them with BSP trees and
 * rebuilding a single mesh. Build gets an EMesh, transforms its vertices with Meshes.Transform,
 * makes all faces wind outward using edge adjacency and signed volume, then fan-triangulates them
 * with per-corner UVs. Boolean runs on its own thread with a large stack, sets the shared static
 * Eps from the active operand's size, and folds each other operand into the running polygon list
 * in turn. ToObject merges vertices on a quantized grid and copies color, and optionally texture,
 * from the active object.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Booleane tra forme (unisci, sottrai, intersezione). CSG basato su BSP,
/// adattato al modello mesh di Nice 3D Maker:
/// facce poligonali (triangoli/quad/n-gon), posizioni e UV per faccia.
///
/// Approccio: ogni forma viene convertita in "Poly" triangolari nello spazio
/// del mondo (con le trasformazioni applicate), con l'indice dell'operando
/// riportato in un tag per polygon; il risultato diventa un nuovo
/// oggetto (forma Cubo, colore del primo operando).
/// </summary>
public static class Csg
{
    /// <summary>
    /// Plane-side tolerance read by every Pl.Split; Boolean overwrites it on each call, so the
    /// value carries over to later operations.
    /// </summary>
    static double Eps = 1e-5;

    class Vx
    {
        public V3 P; public double U, V;
        public Vx(V3 p, double u, double v) { P = p; U = u; V = v; }
        /// <summary>
        /// Linear interpolation of position and UV together: t=0 gives this vertex, t=1 gives o,
        /// t=0.5 the midpoint.
        /// </summary>
        public Vx Lerp(Vx o, double t)
        {
            return new Vx(P + (o.P - P) * t, U + (o.U - U) * t, V + (o.V - V) * t);
        }
    }

    /// <summary>
    /// A point p lies on the plane when N·p equals W; points with N·p greater than W are in front.
    /// </summary>
    class Pl
    {
        public V3 N; public double W;
        public static Pl From(V3 a, V3 b, V3 c)
        {
            // Right-hand rule: for a,b,c counterclockwise as seen from the front, the normal
            // points toward the viewer.
            V3 n = (b - a).Cross(c - a).Unit();
            return new Pl { N = n, W = n.Dot(a) };
        }
        public Pl Clone() { return new Pl { N = N, W = W }; }
        public void Flip() { N = N * -1; W = -W; }

        /// <summary>
        /// Sends p whole to one of the four lists, or cuts it in two; coplanar polygons go to cf or
        /// cb depending on whether their own normal agrees with this plane.
        /// </summary>
        public void Split(Poly p, List<Poly> cf, List<Poly> cb, List<Poly> f, List<Poly> b)
        {
            const int COPLANAR = 0, FRONT = 1, BACK = 2, SPANNING = 3;
            int ptype = 0;
            var types = new int[p.V.Length];
            for (int i = 0; i < p.V.Length; i++)
            {
                // Signed distance of the vertex from the plane.
                double t = N.Dot(p.V[i].P) - W;
                int type = t < -Eps ? BACK : t > Eps ? FRONT : COPLANAR;
                // The type codes are bits, so OR-ing them yields 3 (SPANNING) as soon as one
                // vertex is in front and another behind; for plane z=0 and z values 1,1,-1 the
                // result is 1|1|2 = 3.
                ptype |= type; types[i] = type;
            }
            if (ptype == COPLANAR)
            {
                (N.Dot(p.Pl.N) > 0 ? cf : cb).Add(p);
            }
            else if (ptype == FRONT) f.Add(p);
            else if (ptype == BACK) b.Add(p);
            else
            {
                var vf = new List<Vx>(); var vb = new List<Vx>();
                int n = p.V.Length;
                for (int i = 0; i < n; i++)
                {
                    int j = (i + 1) % n;
                    int ti = types[i], tj = types[j];
                    Vx vi = p.V[i], vj = p.V[j];
                    // A coplanar vertex is neither FRONT nor BACK, so it goes into both pieces.
                    if (ti != BACK) vf.Add(vi);
                    if (ti != FRONT) vb.Add(vi);
                    if ((ti | tj) == SPANNING)
                    {
                        // Solves N·(vi + t(vj−vi)) = W; with plane z=0, vi at z=1 and vj at z=-1,
                        // t = (0−1)/(−2) = 0.5.
                        double t = (W - N.Dot(vi.P)) / N.Dot(vj.P - vi.P);
                        var v = vi.Lerp(vj, t);
                        vf.Add(v); vb.Add(v);
                    }
                }
                // Both pieces keep the parent's Tag, and the Poly constructor recomputes their
                // plane.
                if (vf.Count >= 3) f.Add(new Poly(vf, p.Tag));
                if (vb.Count >= 3) b.Add(new Poly(vb, p.Tag));
            }
        }
    }

    /// <summary>
    /// Polygon with vertices in winding order, its plane, and a tag that Build sets to the operand
    /// index.
    /// </summary>
    class Poly
    {
        public Vx[] V;
        public Pl Pl;
        public int Tag;
        public Poly(IList<Vx> v, int tag)
        {
            V = new Vx[v.Count]; v.CopyTo(V, 0);
            Pl = NewellPlane(V);
            Tag = tag;
        }
        /// <summary>
        /// Newell's method sums a contribution from every edge, so every vertex affects the normal,
        /// not only the first three.
        /// </summary>
        static Pl NewellPlane(Vx[] v)
        {
            // normale di Newell, robusta per poligoni quasi piani
            double nx = 0, ny = 0, nz = 0;
            int n = v.Length;
            for (int i = 0; i < n; i++)
            {
                V3 a = v[i].P, b = v[(i + 1) % n].P;
                nx += (a.Y - b.Y) * (a.Z + b.Z);
                ny += (a.Z - b.Z) * (a.X + b.X);
                nz += (a.X - b.X) * (a.Y + b.Y);
            }
            V3 normal = new V3(nx, ny, nz).Unit();
            // If normalizing did not give a near-unit vector, the plane comes from the first three
            // vertices instead.
            if (normal.Dot(normal) < 0.5)
                return Pl.From(v[0].P, v[1].P, v[2].P);
            // W is taken at the vertex centroid, so the plane passes through the mean of all
            // vertices.
            V3 c = default(V3);
            for (int i = 0; i < n; i++) c += v[i].P;
            c *= 1.0 / n;
            return new Pl { N = normal, W = normal.Dot(c) };
        }
        public void Flip()
        {
            // Reversing the vertex order together with the plane swaps front and back; UVs stay
            // with their vertices because each Vx carries its own.
            Array.Reverse(V);
            Pl.Flip();
        }
    }

    /// <summary>
    /// BSP node holding a splitting plane, the polygons lying in that plane and the front and back
    /// subtrees; a node built from null or an empty list has no plane.
    /// </summary>
    class Node
    {
        Pl plane;
        Node front, back;
        List<Poly> polys = new List<Poly>();

        public Node(List<Poly> list) { if (list != null && list.Count > 0) Build(list); }

        /// <summary>
        /// Turns the represented solid inside out: every polygon and plane is flipped and the two
        /// subtrees trade places.
        /// </summary>
        public void Invert()
        {
            foreach (var p in polys) p.Flip();
            if (plane != null) plane.Flip();
            if (front != null) front.Invert();
            if (back != null) back.Invert();
            var t = front; front = back; back = t;
        }

        /// <summary>
        /// Removes the parts of list that fall inside this tree's solid: pieces are split down the
        /// tree, pieces reaching a missing back child are dropped, and pieces reaching a missing
        /// front child are kept.
        /// </summary>
        public List<Poly> ClipPolygons(List<Poly> list)
        {
            // A node with no plane is empty, so nothing is clipped.
            if (plane == null) return new List<Poly>(list);
            var rf = new List<Poly>(); var rb = new List<Poly>();
            foreach (var p in list) plane.Split(p, rf, rb, rf, rb);
            if (front != null) rf = front.ClipPolygons(rf);
            if (back != null) rb = back.ClipPolygons(rb);
            else rb = new List<Poly>();
            rf.AddRange(rb);
            return rf;
        }

        /// <summary>
        /// Clips this tree's own polygons against bsp at every node.
        /// </summary>
        public void ClipTo(Node bsp)
        {
            polys = bsp.ClipPolygons(polys);
            if (front != null) front.ClipTo(bsp);
            if (back != null) back.ClipTo(bsp);
        }

        public List<Poly> All()
        {
            var r = new List<Poly>(polys);
            if (front != null) r.AddRange(front.All());
            if (back != null) r.AddRange(back.All());
            return r;
        }

        /// <summary>
        /// Can also be called on a tree that is already built, which is how the operations merge
        /// b's polygons into a; the first polygon's plane becomes the plane of a node that has
        /// none.
        /// </summary>
        public void Build(List<Poly> list)
        {
            if (list.Count == 0) return;
            if (plane == null) plane = list[0].Pl.Clone();
            var fr = new List<Poly>(); var bk = new List<Poly>();
            // Coplanar polygons go to polys in both directions, so they stay at this node.
            foreach (var p in list) plane.Split(p, polys, polys, fr, bk);
            if (fr.Count > 0)
            {
                if (front == null) front = new Node(null);
                front.Build(fr);
            }
            if (bk.Count > 0)
            {
                if (back == null) back = new Node(null);
                back.Build(bk);
            }
        }
    }

    /// <summary>
    /// One operand: its triangles plus the closed flag, UV flag, texture id and volume taken from
    /// the source mesh.
    /// </summary>
    class Operand
    {
        public List<Poly> Polys = new List<Poly>();
        public bool Closed;   // mesh chiusa
        public bool HasUv;
        public string TexId;
        public double Volume;
    }

    // ---- orientamento: tutte le facce rivolte verso l'esterno ----
    static void FlipFace(EMesh e, int i)
    {
        // Reverses the face's vertex indices and its UV pairs together, so each pair stays with
        // its vertex; with 4 pairs, 0 swaps with 3 and 1 with 2, and with an odd count the middle
        // pair stays put.
        Array.Reverse(e.F[i]);
        if (e.FUV != null)
        {
            var uv = e.FUV[i];
            int m = uv.Length / 2;
            for (int k = 0; k < m / 2; k++)
            {
                double tu = uv[k * 2], tv = uv[k * 2 + 1];
                uv[k * 2] = uv[(m - 1 - k) * 2]; uv[k * 2 + 1] = uv[(m - 1 - k) * 2 + 1];
                uv[(m - 1 - k) * 2] = tu; uv[(m - 1 - k) * 2 + 1] = tv;
            }
        }
    }

    // le facce vengono rese coerenti tra loro (lati adiacenti percorsi in
    // verso opposto), poi l'orientamento viene scelto col segno del volume
    // (teorema della divergenza). Se la mesh è chiusa il risultato è
    // esatto; se aperta riporta closed=false (il risultato potrebbe avere
    // facce rivolte male)
    static double OrientAndVolume(EMesh e, V3[] w, out bool closed)
    {
        // Undirected edge key mapped to every face that uses the edge; edges whose two ends are
        // the same vertex are skipped.
        var edges = new Dictionary<long, List<int>>(); // bordi non orientati -> facce
        for (int i = 0; i < e.F.Count; i++)
        {
            var f = e.F[i];
            for (int k = 0; k < f.Length; k++)
            {
                int a = f[k], b = f[(k + 1) % f.Length];
                if (a == b) continue;
                long key = EMesh.EK(a, b);
                List<int> lst; if (!edges.TryGetValue(key, out lst)) edges[key] = lst = new List<int>();
                lst.Add(i);
            }
        }
        // The mesh counts as closed only if every edge belongs to exactly two face entries.
        closed = true;
        foreach (var kv in edges) if (kv.Value.Count != 2) { closed = false; break; }
        // BFS: facce adiacenti che non percorrono il lato comune in verso
        // opposto vanno ribaltate
        var seen = new bool[e.F.Count];
        var q = new Queue<int>();
        // Breadth-first search per connected group of faces: the first face keeps its winding, and
        // each neighbour is compared against a face whose winding is already final, then flipped
        // if it does not run the shared edge as b→a.
        for (int i0 = 0; i0 < e.F.Count; i0++)
        {
            if (seen[i0]) continue;
            seen[i0] = true; q.Enqueue(i0);
            while (q.Count > 0)
            {
                int i = q.Dequeue();
                var f = e.F[i];
                for (int k = 0; k < f.Length; k++)
                {
                    int a = f[k], b = f[(k + 1) % f.Length];
                    if (a == b) continue;
                    List<int> lst;
                    if (!edges.TryGetValue(EMesh.EK(a, b), out lst)) continue;
                    foreach (int j in lst)
                    {
                        if (j == i || seen[j]) continue;
                        var fj = e.F[j];
                        bool opposite = false;
                        for (int t = 0; t < fj.Length; t++)
                            if (fj[t] == b && fj[(t + 1) % fj.Length] == a) { opposite = true; break; }
                        if (!opposite) FlipFace(e, j); // j non percorre b->a: ribalta j
                        seen[j] = true; q.Enqueue(j);
                    }
                }
            }
        }
        // segno del volume: fan triangolazione dal primo vertice di
        // ciascuna faccia
        double vol = 0;
        // Each fan triangle adds p0·(p1×p2)/6; for the tetrahedron (0,0,0),(1,0,0),(0,1,0),(0,0,1)
        // with outward faces the sum is 1/6.
        foreach (var f in e.F)
            for (int k = 1; k + 1 < f.Length; k++)
                vol += w[f[0]].Dot(w[f[k]].Cross(w[f[k + 1]])) / 6.0;
        // A negative total means the faces point inward, so all of them are flipped and the
        // magnitude is returned.
        if (vol < 0)
        {
            for (int i = 0; i < e.F.Count; i++) FlipFace(e, i);
            vol = -vol;
        }
        return vol;
    }

    static Operand Build(SceneObject o, int tag)
    {
        var e = EMesh.From(o);
        // UVs count only when the mesh has per-face UVs and the object has a texture.
        var r = new Operand { TexId = o.TexId, HasUv = e.FUV != null && o.TexId != null };
        var w = new V3[e.V.Count];
        for (int i = 0; i < w.Length; i++) w[i] = Meshes.Transform(e.V[i], o);
        bool closed;
        // Must run before triangulation: it flips e.F and e.FUV in place, so the triangles inherit
        // the outward winding.
        r.Volume = OrientAndVolume(e, w, out closed);
        r.Closed = closed;
        for (int i = 0; i < e.F.Count; i++)
        {
            var f = e.F[i];
            var uv = r.HasUv ? e.FUV[i] : null;
            for (int k = 1; k + 1 < f.Length; k++)
            {
                // Corner indices within the face, so position and UV are read from the same
                // corner.
                int[] tri = { 0, k, k + 1 };
                var p0 = w[f[0]]; var p1 = w[f[k]]; var p2 = w[f[k + 1]];
                V3 cr = (p1 - p0).Cross(p2 - p0);
                // Drops triangles whose squared cross product is below 1e-24, that is, area below
                // about 5e-13.
                if (cr.Dot(cr) < 1e-24) continue;
                var vs = new List<Vx>();
                foreach (int t in tri)
                    vs.Add(new Vx(w[f[t]], uv != null ? uv[t * 2] : 0, uv != null ? uv[t * 2 + 1] : 0));
                r.Polys.Add(new Poly(vs, tag));
            }
        }
        return r;
    }

    // volume di una forma, con le facce orientate verso l'esterno
    public static double Volume(SceneObject o)
    {
        // Builds the whole operand and keeps only its volume.
        return Build(o, 0).Volume;
    }

    // converte i poligoni risultato in un SceneObject: vertici deduplicati
    // per quantizzazione, colore/texture dall'operando primario,
    // forma Cubo
    static SceneObject ToObject(List<Poly> polys, SceneObject baseObj, bool keepUv, string name)
    {
        var e = new EMesh();
        var qmap = new Dictionary<string, int>();
        bool any = false;
        V3 mn = default(V3), mx = default(V3);
        foreach (var p in polys)
            foreach (var vv in p.V)
            {
                if (!any) { mn = mx = vv.P; any = true; }
                else { mn = new V3(Math.Min(mn.X, vv.P.X), Math.Min(mn.Y, vv.P.Y), Math.Min(mn.Z, vv.P.Z)); mx = new V3(Math.Max(mx.X, vv.P.X), Math.Max(mx.Y, vv.P.Y), Math.Max(mx.Z, vv.P.Z)); }
            }
        // The grid step is 1e-7 of the bounding-box diagonal, at least 1e-12; with a diagonal of
        // 10, q=1e-6, so x=4e-7 and x=1e-7 both round to cell 0 and share one vertex.
        double q = Math.Max(1e-12, Math.Sqrt((mx - mn).Dot(mx - mn)) * 1e-7);
        var uvs = keepUv ? new List<double[]>() : null;
        foreach (var p in polys)
        {
            var face = new List<int>();
            var fuv = new List<double>();
            foreach (var vv in p.V)
            {
                string key = Math.Round(vv.P.X / q) + "," + Math.Round(vv.P.Y / q) + "," + Math.Round(vv.P.Z / q);
                int id;
                if (!qmap.TryGetValue(key, out id))
                {
                    id = e.V.Count; e.V.Add(vv.P); qmap[key] = id;
                }
                // Consecutive corners that merged into the same vertex are stored once, with their
                // UV pair.
                if (face.Count == 0 || face[face.Count - 1] != id)
                { face.Add(id); fuv.Add(vv.U); fuv.Add(vv.V); }
            }
            // A face that closes back onto its first vertex loses the repeated last corner; faces
            // left with fewer than three corners are skipped.
            if (face.Count > 1 && face[0] == face[face.Count - 1])
            { face.RemoveAt(face.Count - 1); fuv.RemoveRange(fuv.Count - 2, 2); }
            if (face.Count < 3) continue;
            e.F.Add(face.ToArray());
            if (keepUv) uvs.Add(fuv.ToArray());
        }
        // Null when no face survives; callers turn this into a message.
        if (e.F.Count == 0) return null;
        e.FUV = keepUv ? uvs : null;
        var o = new SceneObject { Kind = PrimitiveKind.Cubo };
        e.To(o);
        o.Name = name;
        o.ColorArgb = baseObj.ColorArgb;
        if (keepUv && e.FUV != null)
            o.TexId = baseObj.TexId;
        return o;
    }

    // ---- operazioni pubbliche ----

    public static SceneObject Join(SceneObject active, List<SceneObject> all, out string note)
    {
        // Polygons are only concatenated, with no clipping, so overlapping parts stay in the
        // result.
        var pa = new List<Poly>();
        bool hasUv = true;
        string tex = active.TexId;
        foreach (var o in all)
        {
            var op = Build(o, 0);
            pa.AddRange(op.Polys);
            // UVs survive only if every object has them and uses the active object's texture,
            // which must be non-null.
            if (!op.HasUv || o.TexId != tex || tex == null) hasUv = false;
        }
        bool colorDiff = false;
        foreach (var o in all) if (o.ColorArgb != active.ColorArgb || o.TexId != active.TexId) colorDiff = true;
        var res = ToObject(pa, active, hasUv, active.Name + " (unione)");
        note = res == null ? "Nessuna faccia da unire" : all.Count + " oggetti uniti in uno" + (colorDiff ? "; colori e texture diversi: resta quello di " + active.Name : "");
        return res;
    }

    // esegue il lavoro su un thread dedicato con pila grande (ricorsione
    // sull'albero BSP)
    public static SceneObject Boolean(SceneObject active, List<SceneObject> others, int op, out string note)
    {
        SceneObject result = null;
        string err = null;
        string warn = "";
        // The 256 MB stack leaves room for the recursion in Node.Build and the clipping methods on
        // deep trees.
        var t = new System.Threading.Thread(() =>
        {
            try
            {
                var a = Build(active, 0);
                var ops = new List<Operand>();
                foreach (var o in others) ops.Add(Build(o, 1));
                int total = a.Polys.Count;
                foreach (var cc in ops) total += cc.Polys.Count;
                // Above 60000 triangles in total the operation stops before any tree is built.
                if (total > 60000) { err = "Troppe facce (" + total + "): le operazioni booleane funzionano fino a circa 60000 triangoli. Riduci i dettagli o usa forme più semplici."; return; }
                bool aClosed = a.Closed;
                foreach (var cc in ops) aClosed &= cc.Closed;
                if (!aClosed) warn = "Alcune forme non sono chiuse (hanno buchi): il risultato può essere imperfetto. ";
                bool empty = a.Polys.Count == 0;
                foreach (var cc in ops) if (cc.Polys.Count == 0) empty = true;
                if (empty) { err = "Una delle forme non ha facce."; return; }
                // tolleranza proporzionale alla scala: palle grandi,
                // mattoni piccoli...
                V3 mn = default(V3), mx = default(V3); bool any = false;
                foreach (var p in a.Polys) foreach (var vv in p.V)
                    {
                        if (!any) { mn = mx = vv.P; any = true; }
                        else { mn = new V3(Math.Min(mn.X, vv.P.X), Math.Min(mn.Y, vv.P.Y), Math.Min(mn.Z, vv.P.Z)); mx = new V3(Math.Max(mx.X, vv.P.X), Math.Max(mx.Y, vv.P.Y), Math.Max(mx.Z, vv.P.Z)); }
                    }
                // Example: with a diagonal of 100 for the active operand, Eps becomes 1e-4; the
                // minimum is 1e-9.
                Eps = Math.Max(1e-9, Math.Sqrt((mx - mn).Dot(mx - mn)) * 1e-6);
                var polys = a.Polys;
                bool hasUv = a.HasUv;
                foreach (var o in ops)
                {
                    if (!o.HasUv || o.TexId != a.TexId) hasUv = false;
                    // Operands are applied left to right to the running result: op 0 unites, op 1
                    // subtracts and any other value intersects, and an empty result ends the loop
                    // early.
                    polys = op == 0 ? Union(polys, o.Polys) : op == 1 ? Subtract(polys, o.Polys) : Intersect(polys, o.Polys);
                    if (polys.Count == 0) break;
                }
                string nm = active.Name + (op == 0 ? " (unione)" : op == 1 ? " (sottrazione)" : " (intersezione)");
                result = ToObject(polys, active, hasUv, nm);
                if (result == null) err = op == 2 ? "Le forme non si intersecano." : "Il risultato è vuoto.";
            }
            catch (Exception ex) { err = "Operazione non riuscita: " + ex.Message; }
        }, 256 * 1024 * 1024);
        t.Start();
        // After 90 seconds the worker is aborted and any exception from Abort is ignored; result,
        // err and warn are read only after Join has returned.
        if (!t.Join(90000))
        {
            try { t.Abort(); } catch { }
            note = "L'operazione è troppo pesante (oltre 90 secondi): usa forme più semplici.";
            return null;
        }
        if (err != null) { note = err; return null; }
        bool colorDiff = false;
        foreach (var o in others) if (o.ColorArgb != active.ColorArgb || o.TexId != active.TexId) colorDiff = true;
        // The face count comes from Meshes.For on the new object; the note about differing colors
        // is left out for subtraction.
        note = warn + (op == 0 ? "Unione" : op == 1 ? "Sottrazione" : "Intersezione") + " eseguita: " + Meshes.For(result).F.Length + " facce" + (colorDiff && op != 1 ? "; colori e texture diversi: resta quello di " + active.Name : "");
        return result;
    }

    static List<Poly> Union(List<Poly> pa, List<Poly> pb)
    {
        var a = new Node(pa); var b = new Node(pb);
        a.ClipTo(b);
        // Clipping b against a, then clipping its inverse once more, removes b's faces that lie on
        // a's surface facing the same way, so shared faces are kept once.
        b.ClipTo(a); b.Invert(); b.ClipTo(a); b.Invert();
        a.Build(b.All());
        return a.All();
    }
    static List<Poly> Subtract(List<Poly> pa, List<Poly> pb)
    {
        var a = new Node(pa); var b = new Node(pb);
        // Subtraction as the complement of (not A) united with B: a is inverted before clipping
        // and again at the end.
        a.Invert(); a.ClipTo(b);
        b.ClipTo(a); b.Invert(); b.ClipTo(a); b.Invert();
        a.Build(b.All());
        a.Invert();
        return a.All();
    }
    static List<Poly> Intersect(List<Poly> pa, List<Poly> pb)
    {
        var a = new Node(pa); var b = new Node(pb);
        // Intersection as the complement of (not A) united with (not B), built from the same
        // clipping steps with both trees inverted.
        a.Invert(); b.ClipTo(a); b.Invert(); a.ClipTo(b); b.ClipTo(a);
        a.Build(b.All());
        a.Invert();
        return a.All();
    }
}
