using System;
using System.Collections.Generic;

// Strumenti di riggaggio per l'editor di armature:
//     estrusione a catena, eliminazione, specchio L/R, umanoide procedurale,
//     vertex groups (peso vertice→osso con assorbimento se si supera il cap),
//     attacco rigido di un oggetto a un osso, IK manuale (effettore a catena).
public static class RigTools {
    // --- gerarchia -----------------------------------------------------------
    private static bool IsAux(string n) {
        // Case-insensitive substring match, so "LowerTwist" and "share_a" both count.
        return n.IndexOf("Twist", StringComparison.OrdinalIgnoreCase) >= 0
            || n.IndexOf("Share", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    // testa (mondo) di un osso dal pose-world corrente
    private static V3 Head(double[] w) { return new V3(w[12], w[13], w[14]); }

    public static int AddBone(SceneData sc, int parent, string name, V3 worldHead) {
        V3 local = worldHead;
        if (parent >= 0) {
            var pw = Rig.Worlds(sc.Bones, false);
            // Only the position is stored, in the parent's space taken from Rig.Worlds(…, false).
            // Rotation and scale keep Bone's defaults.
            local = Rig.Apply(Rig.InvAffine(pw[parent]), worldHead);
        }
        sc.Bones.Add(new Bone { Name = name, Parent = parent, RestT = new[] { local.X, local.Y, local.Z } });
        return sc.Bones.Count - 1;
    }

    // punta "ideale" di un osso = testa del primo figlio reale, altrimenti proiezione
    public static V3 Tail(SceneData sc, double[][] rw, int b) {
        V3 head = Head(rw[b]);
        int child = -1;
        // Twist/Share children are skipped first so the tail follows the main chain. They are used
        // only when no other child exists.
        for (int i = 0; i < sc.Bones.Count; i++)
            if (sc.Bones[i].Parent == b && !IsAux(sc.Bones[i].Name)) { child = i; break; }
        if (child < 0)
            for (int i = 0; i < sc.Bones.Count; i++)
                if (sc.Bones[i].Parent == b) { child = i; break; }
        if (child >= 0) return Head(rw[child]);
        int p = sc.Bones[b].Parent;
        // A leaf extends its parent→head direction by 0.6 of that length. Coincident heads fall
        // through to a fixed 0.1 upward.
        if (p >= 0) { V3 d = head - Head(rw[p]); double l = Math.Sqrt(d.Dot(d)); if (l > 1e-9) return head + d * 0.6; }
        return head + new V3(0, 0.1, 0);
    }

    // estrude una catena: nuovo osso figlio di `b`, in coda all'osso attuale
    public static int Extrude(SceneData sc, int b) {
        var rw = Rig.Worlds(sc.Bones, false);
        V3 tail = Tail(sc, rw, b), head = Head(rw[b]);
        V3 dir = tail - head;
        if (dir.Dot(dir) < 1e-12) dir = new V3(0, 0.1, 0);
        // The new head lies 0.8 of the bone's length beyond its tail: head (0,0,0) and tail
        // (0,1,0) give (0,1.8,0).
        return AddBone(sc, b, sc.Bones[b].Name + " " + (sc.Bones.Count + 1), tail + dir * 0.8);
    }

    // elimina un osso: i figli sono rimappati al genitore (pose world preservate)
    // e gli indici in chiave/pose-snap/vertex-group vengono rimappati. false se non si può.
    public static bool DeleteBone(SceneData sc, int idx) {
        if (idx < 0 || idx >= sc.Bones.Count) return false;
        Bone removed = sc.Bones[idx];
        int par = removed.Parent;
        // World matrices are taken before any reparenting, so each child keeps its world transform
        // under the new parent.
        var world = Rig.Worlds(sc.Bones, false);
        for (int c = 0; c < sc.Bones.Count; c++) {
            if (sc.Bones[c].Parent != idx) continue;
            double[] lm = par >= 0 ? Rig.Mul(Rig.InvAffine(world[par]), world[c]) : world[c];
            double[] t, r, s;
            Rig.Decompose(lm, out t, out r, out s);
            sc.Bones[c].Parent = par;
            sc.Bones[c].RestT = t; sc.Bones[c].RestR = r; sc.Bones[c].RestS = s;
        }
        // riassegna i vertex group ai figli a monte del rimosso (collasso in radice se manca il genitore)
        int heir = par >= 0 ? par : (sc.Bones.Count > 1 ? (idx == 0 ? 1 : 0) : -1);
        foreach (var o in sc.Objects) {
            if (!Rig.IsRigged(o)) continue;
            int vc = o.MV.Length / 3;
            for (int v = 0; v < vc; v++) {
                var acc = new Dictionary<int, double>();
                for (int k = 0; k < 4; k++) {
                    double w = o.SkW[v * 4 + k];
                    if (w <= 0) continue;
                    int j = o.SkJ[v * 4 + k];
                    if (j == idx) j = heir;
                    if (j < 0) continue;                 // si collassa nella radice: equivalente a peso assente
                    // Compacts indices to match the RemoveAt below. This runs before removal, so
                    // heir is still an old index.
                    if (j > idx) j--;
                    double cur; acc[j] = acc.TryGetValue(j, out cur) ? cur + w : w;
                }
                StoreWeights(o, v, acc);
            }
        }
        // Shifts parent indices above idx. Children of idx already point at par, so nothing
        // references the removed slot.
        foreach (var b in sc.Bones) if (b.Parent > idx) b.Parent--;
        sc.Bones.RemoveAt(idx);
        foreach (var a in sc.Anims)
            foreach (var key in a.Keys) key.P = DropBone(key.P, idx, sc.Bones.Count + 1);
        foreach (var pos in sc.Poses) pos.P = DropBone(pos.P, idx, sc.Bones.Count + 1);
        return true;
    }
    private static double[] DropBone(double[] p, int idx, int oldCount) {
        if (p == null || p.Length != oldCount * AnimUtil.Stride) return p;
        var n = new double[p.Length - AnimUtil.Stride];
        int d = 0;
        for (int i = 0; i < oldCount; i++) {
            if (i == idx) continue;
            Array.Copy(p, i * AnimUtil.Stride, n, d, AnimUtil.Stride);
            d += AnimUtil.Stride;
        }
        return n;
    }

    // --- specchio L/R: coppie di stringhe (prefisso / suffisso) da scambiare ---
    public static string MirrorName(string n) {
        string[][] pairs = new[] { new[]{"L_","R_"}, new[]{"l_","r_"}, new[]{".L",".R"}, new[]{".l",".r"},
                                    new[]{"_L","_R"}, new[]{"_l","_r"}, new[]{"Left","Right"}, new[]{"left","right"} };
        foreach (var p in pairs) {
            // Pairs are tried in order, prefix before suffix, case-sensitive, and the first match
            // wins: "L_Hand" → "R_Hand", "Arm.l" → "Arm.r".
            if (n.StartsWith(p[0])) return p[1] + n.Substring(p[0].Length);
            if (n.StartsWith(p[1])) return p[0] + n.Substring(p[1].Length);
            if (n.EndsWith(p[0])) return n.Substring(0, n.Length - p[0].Length) + p[1];
            if (n.EndsWith(p[1])) return n.Substring(0, n.Length - p[1].Length) + p[0];
        }
        return null;
    }

    // specchia la sotto-catena a partire da `root` (ricorsivo sui figli): ogni osso
    // crea la copia specchiata (X negata) e si ricuce gerarchicamente. Ritorna il
    // numero di ossi aggiunti. Nome con altro lato se riconosciuto, altrimenti "… specchio".
    public static int MirrorChain(SceneData sc, int root) {
        if (root < 0 || root >= sc.Bones.Count) return 0;
        var ids = new List<int> { root };
        // Breadth-first: ids grows while it is iterated, so every parent precedes its children and
        // map[par] below is already filled.
        for (int i = 0; i < ids.Count; i++)
            for (int j = 0; j < sc.Bones.Count; j++) if (sc.Bones[j].Parent == ids[i]) ids.Add(j);
        // Computed once, before any bone is added. New bones are appended, so existing indices
        // into rw stay valid and the new bones never enter ids.
        var rw = Rig.Worlds(sc.Bones, false);
        var map = new Dictionary<int, int>();
        int added = 0;
        for (int order = 0; order < ids.Count; order++) {
            int b = ids[order];
            string nm = MirrorName(sc.Bones[b].Name) ?? sc.Bones[b].Name + " specchio";
            V3 h = Head(rw[b]);
            var head = new V3(-h.X, h.Y, h.Z);
            int par = sc.Bones[b].Parent, newPar;
            if (b == root) {
                string pm = par >= 0 ? MirrorName(sc.Bones[par].Name) : null;
                newPar = par;
                // The root's new parent is the bone whose name mirrors the old parent; otherwise
                // it keeps the same parent.
                if (pm != null) for (int s = 0; s < sc.Bones.Count; s++) if (sc.Bones[s].Name == pm) { newPar = s; break; }
            } else newPar = map[par];
            map[b] = AddBone(sc, newPar, nm, head);
            added++;
        }
        return added;
    }

    // umanoide minimale: catena assiale + braccia/gambe + 5 dita per lato.
    // Nomi: BoneRoot, Hip, Pelvis, Waist, Spine01/02, NeckTwist01/02, Head e per lato
    // {L/R}_{Clavicle,Upperarm,Forearm,Hand,Index/Mid/Ring/Pinky/Thumb1..3,Thigh,Calf,Foot,ToeBase}.
    public static int Humanoid(SceneData sc, V3 center, double baseY, double H) {
        var names = new Dictionary<string, int>();
        // Offsets are fractions of H, with y measured up from baseY. A parent must be added before
        // its children or the name lookup throws.
        Func<string, string, double, double, double, int> add = (name, parent, x, y, z) => {
            int pi = parent == null ? -1 : names[parent];
            int i = AddBone(sc, pi, name, new V3(center.X + x * H, baseY + y * H, center.Z + z * H));
            names[name] = i; return i;
        };
        add("BoneRoot", null, 0, 0, 0);
        add("Hip", "BoneRoot", 0, 0.53, 0);
        add("Pelvis", "Hip", 0, 0.53, 0);
        add("Waist", "Hip", 0, 0.575, 0);
        add("Spine01", "Waist", 0, 0.64, 0);
        add("Spine02", "Spine01", 0, 0.72, 0);
        add("NeckTwist01", "Spine02", 0, 0.815, 0);
        add("NeckTwist02", "NeckTwist01", 0, 0.845, 0);
        // With H = 1.8, the head sits 1.557 above baseY.
        add("Head", "NeckTwist02", 0, 0.865, 0);
        for (int side = 0; side < 2; side++) {
            string sn = side == 0 ? "L_" : "R_";
            double sx = side == 0 ? 1 : -1;
            add(sn + "Clavicle", "Spine02", sx * 0.02, 0.805, -0.005);
            add(sn + "Upperarm", sn + "Clavicle", sx * 0.115, 0.805, -0.005);
            add(sn + "Forearm", sn + "Upperarm", sx * 0.285, 0.805, -0.005);
            add(sn + "Hand", sn + "Forearm", sx * 0.435, 0.805, -0.005);
            double palm = 0.435;
            string[] fingers = { "Index", "Mid", "Ring", "Pinky" };
            double[] lat = { 0.020, 0.006, -0.008, -0.021 };
            double[][] seg = {
                new[]{0.043, 0.035, 0.020, 0.017},   // Index
                new[]{0.045, 0.040, 0.023, 0.018},   // Mid
                new[]{0.042, 0.037, 0.021, 0.017},   // Ring
                new[]{0.038, 0.030, 0.017, 0.014},   // Pinky
            };
            for (int fi = 0; fi < 4; fi++) {
                double fx = palm; string parent = sn + "Hand";
                for (int k = 1; k <= 3; k++) {
                    // Finger joints advance along X by the segment lengths: Index1 at 0.478,
                    // Index2 at 0.513, Index3 at 0.533 (×H), mirrored by sx.
                    fx += seg[fi][k - 1];
                    string nm = sn + fingers[fi] + k;
                    add(nm, parent, sx * fx, 0.805, -0.005 + lat[fi]);
                    parent = nm;
                }
            }
            double[] tf = { 0.012, 0.028, 0.040 }, tl = { 0.020, 0.036, 0.048 };
            string thumbParent = sn + "Hand";
            for (int k = 1; k <= 3; k++) {
                string nm = sn + "Thumb" + k;
                add(nm, thumbParent, sx * (palm + tf[k - 1]), 0.80, -0.005 + tl[k - 1]);
                thumbParent = nm;
            }
            add(sn + "Thigh", "Pelvis", sx * 0.055, 0.52, 0);
            add(sn + "Calf", sn + "Thigh", sx * 0.050, 0.285, 0.010);
            add(sn + "Foot", sn + "Calf", sx * 0.050, 0.045, -0.010);
            add(sn + "ToeBase", sn + "Foot", sx * 0.050, 0.020, 0.075);
        }
        // Returns the total bone count, including bones that existed before.
        return sc.Bones.Count;
    }

    // --- vertex groups -------------------------------------------------------
    // Imposta i pesi di un vertice con i 4 ossi più influenti dall'accumulatore
    // (assorbimento: oltre i 4 si sommano sui 4 mantenuti, ri-normalizzato).
    private static void StoreWeights(SceneObject o, int v, Dictionary<int, double> acc) {
        // Keeps the 4 largest influences and divides them by their own sum, so weights beyond the
        // fourth are dropped. {a:2, b:1, c:1} gives 0.5, 0.25, 0.25 and an empty fourth slot.
        var list = new List<KeyValuePair<int, double>>(acc);
        list.Sort((a, b) => b.Value.CompareTo(a.Value));
        double sum = 0;
        for (int k = 0; k < 4 && k < list.Count; k++) sum += list[k].Value;
        for (int k = 0; k < 4; k++) {
            if (k < list.Count && sum > 0) { o.SkJ[v * 4 + k] = list[k].Key; o.SkW[v * 4 + k] = list[k].Value / sum; }
            else { o.SkJ[v * 4 + k] = 0; o.SkW[v * 4 + k] = 0; }
        }
        // An empty or all-zero accumulator binds the vertex fully to bone 0.
        if (sum <= 0) { o.SkJ[v * 4] = 0; o.SkW[v * 4] = 1; }
    }
    private static Dictionary<int, double> Weights(SceneObject o, int v) {
        var d = new Dictionary<int, double>();
        for (int k = 0; k < 4; k++) { double w = o.SkW[v * 4 + k]; int j = o.SkJ[v * 4 + k];
            if (w > 0) { double c; d[j] = d.TryGetValue(j, out c) ? c + w : w; } }
        return d;
    }

    // peso corrente di `bone` sul vertice (somma degli influssi sul joint)
    public static double WeightOf(SceneObject o, int v, int bone) {
        double s = 0;
        for (int k = 0; k < 4; k++) if (o.SkJ[v * 4 + k] == bone) s += o.SkW[v * 4 + k];
        return s;
    }

    // aggiunge (delta>0) o toglie (delta<0) peso di un osso su un vertice: gli altri
    // influssi sono riscalati per restare a 1; oltre 4 ossi assorbe sui 4 mantenuti.
    // fallback: l'osso che eredita il peso quando svuoti l'osso corrente.
    public static void AddWeight(SceneObject o, int v, int bone, double delta, int fallback = -1) {
        var d = Weights(o, v);
        double cur; d.TryGetValue(bone, out cur);
        double nb = Math.Max(0, Math.Min(1, cur + delta));
        d.Remove(bone);
        double rem = 0; foreach (double w in d.Values) rem += w;
        // The other influences are rescaled to share 1 − nb. With A 0.5, B 0.3, C 0.2, adding 0.2
        // to A gives nb 0.7, B 0.18 and C 0.12.
        if (rem > 1e-9) { var keys = new List<int>(d.Keys); foreach (int j in keys) d[j] = d[j] * (1 - nb) / rem; }
        else if (nb < 0.999999999) {
            // gli altri ossi hanno peso ~0: rimetti il resto sull'osso di fallback (o sulla radice a 0)
            int fb = (fallback >= 0 && fallback != bone) ? fallback : (bone == 0 ? -1 : 0);
            // With no other weights, the remainder goes to the fallback, else to bone 0. When the
            // edited bone is 0 itself it is forced to 1, so the vertex keeps a full weight.
            if (fb < 0) nb = 1; else d[fb] = 1 - nb;
        }
        if (nb > 0) d[bone] = nb;
        StoreWeights(o, v, d);
    }

    // rinormalizza l'influsso (max 4) di ogni vertice
    public static void Normalize(SceneObject o) {
        int n = o.MV.Length / 3;
        for (int v = 0; v < n; v++) StoreWeights(o, v, Weights(o, v));
    }

    // smooth discreto laplaciano dei pesi: media (mix) fra il vertice e la media dei
    // vicini, iterato. `only`=null → tutti i vertici. Capato a 4 come sempre.
    // Utile per ammorbidire transizioni rigide e per estendere pesi su zone vicine.
    public static void SmoothWeights(SceneObject o, HashSet<int> only, int iterations, double mix) {
        var em = EMesh.From(o);
        var nb = em.Neighbors();
        int n = o.MV.Length / 3;
        // A neighbour table that does not match the vertex count leaves the weights untouched.
        if (nb.Length != n) return;
        for (int it = 0; it < iterations; it++) {
            // Fresh buffers each iteration mean every vertex reads only the previous iteration's
            // weights, so the result does not depend on vertex order.
            int[] nj = new int[n * 4]; double[] nw = new double[n * 4];
            for (int v = 0; v < n; v++) {
                // Vertices outside `only`, or without neighbours, are copied unchanged.
                if ((only != null && !only.Contains(v)) || nb[v].Count == 0) {
                    for (int k = 0; k < 4; k++) { nj[v*4+k] = o.SkJ[v*4+k]; nw[v*4+k] = o.SkW[v*4+k]; }
                    continue;
                }
                var acc = new Dictionary<int, double>();
                var own = Weights(o, v);
                foreach (var kv in own) acc[kv.Key] = kv.Value * (1 - mix);
                // With mix 0.5 and 4 neighbours, the vertex keeps half of its own weights and each
                // neighbour adds an eighth of theirs.
                double share = mix / nb[v].Count;
                foreach (int u in nb[v]) {
                    for (int k = 0; k < 4; k++) {
                        double w = o.SkW[u*4+k]; if (w <= 0) continue;
                        int j = o.SkJ[u*4+k]; double cur;
                        acc[j] = acc.TryGetValue(j, out cur) ? cur + w * share : w * share;
                    }
                }
                // ri-cap a 4
                var list = new List<KeyValuePair<int,double>>(acc);
                list.Sort((a, b) => b.Value.CompareTo(a.Value));
                double s = 0; for (int k = 0; k < 4 && k < list.Count; k++) s += list[k].Value;
                for (int k = 0; k < 4; k++) if (k < list.Count && s > 0) { nj[v*4+k] = list[k].Key; nw[v*4+k] = list[k].Value / s; }
            }
            Array.Copy(nj, o.SkJ, nj.Length); Array.Copy(nw, o.SkW, nw.Length);
        }
    }

    // distanza punto-segmento (per pesi automatici per segmento-osso)
    private static double SegDist(V3 p, V3 a, V3 b) {
        V3 ab = b - a; double l2 = ab.Dot(ab);
        // A zero-length segment measures the distance to its head.
        double t = l2 < 1e-14 ? 0 : (p - a).Dot(ab) / l2;
        t = Math.Max(0, Math.Min(1, t));
        V3 q = a + ab * t; V3 d = p - q; return Math.Sqrt(d.Dot(d));
    }

    // Calcola i vertex group per distanza dal segmento osso−punta: i vertici dell'oggetto
    // influenzano l'osso più vicino (parent se manca). Il mesh viene prima mondializzato
    // (ossa rigide, niente skin coesistente) così i pesi calcolati valgono anche dopo attach.
    public static int AutoWeights(SceneData sc, SceneObject o, int smoothIterations) {
        if (sc.Bones.Count == 0) return 0;
        if (!o.Custom) EMesh.From(o).To(o);
        int nv = o.MV.Length / 3;
        bool wasRigged = Rig.IsRigged(o);
        // posizioni in spazio oggetto SENZA pose: i pesi descrivono la mesh d'origine fuori posa
        var src = new double[o.MV.Length];
        // Rigged meshes use RestMV, so the weights describe the unposed mesh. Other meshes are
        // baked through their object transform.
        if (wasRigged) Array.Copy(o.RestMV, src, src.Length);
        else for (int v = 0; v < nv; v++) {
            var w = Meshes.Transform(new V3(o.MV[v * 3], o.MV[v * 3 + 1], o.MV[v * 3 + 2]), o);
            src[v * 3] = w.X; src[v * 3 + 1] = w.Y; src[v * 3 + 2] = w.Z;
        }
        // The transform is reset only after baking, so the baked coordinates are not transformed a
        // second time.
        if (!wasRigged) { o.X = o.Y = o.Z = o.RX = o.RY = o.RZ = 0; o.SX = o.SY = o.SZ = 1; }
        var world = Rig.Worlds(sc.Bones, false);
        int nb = sc.Bones.Count;
        var head = new V3[nb]; var tail = new V3[nb]; var usable = new bool[nb];
        for (int b = 0; b < nb; b++) { head[b] = Head(world[b]); tail[b] = Tail(sc, world, b);
            // Twist/Share bones and BoneRoot get no automatic weights, unless no other bones
            // exist.
            usable[b] = !IsAux(sc.Bones[b].Name) && sc.Bones[b].Name != "BoneRoot"; }
        int u = 0; foreach (var isU in usable) if (isU) u++;
        if (u == 0) for (int b = 0; b < nb; b++) usable[b] = true;
        o.SkJ = new int[nv * 4]; o.SkW = new double[nv * 4];
        var dist = new double[nb];
        for (int v = 0; v < nv; v++) {
            var p = new V3(src[v * 3], src[v * 3 + 1], src[v * 3 + 2]);
            double best = double.MaxValue;
            for (int b = 0; b < nb; b++) { if (!usable[b]) { dist[b] = double.MaxValue; continue; }
                dist[b] = SegDist(p, head[b], tail[b]); if (dist[b] < best) best = dist[b]; }
            var cand = new List<int>();
            // Candidates lie within 1.7× the nearest distance: a nearest of 0.1 admits bones up to
            // 0.17. At most the 4 closest are then kept.
            for (int b = 0; b < nb; b++) if (dist[b] <= best * 1.7 + 1e-6) cand.Add(b);
            int[] order = cand.ToArray(); Array.Sort(order, (x, y) => dist[x].CompareTo(dist[y]));
            if (cand.Count > 4) cand = new List<int>(order).GetRange(0, 4); else cand = new List<int>(order);
            var acc = new Dictionary<int, double>();
            // Inverse-cube falloff, with the 1e-4 keeping vertices that lie on a bone finite. At
            // distances 0.1 and 0.17, the nearer bone weighs about 4.9 times more.
            foreach (int b in cand) acc[b] = 1.0 / Math.Pow(dist[b] + 1e-4, 3);
            StoreWeights(o, v, acc);
        }
        o.MV = (double[])src.Clone();   // mesh mondializzato: il binding parte da qui
        o.RestMV = (double[])src.Clone();
        if (smoothIterations > 0) SmoothWeights(o, null, smoothIterations, 0.5);
        o.MorphNames = null; o.MorphData = null;   // binding invalidato
        return nv;
    }

    private static double[] BakeWorld(SceneObject o) {
        // Changes the object: an unrigged mesh loses its transform after baking.
        if (!o.Custom) EMesh.From(o).To(o);
        int nv = o.MV.Length / 3;
        var src = new double[o.MV.Length];
        if (Rig.IsRigged(o)) Array.Copy(o.RestMV, src, src.Length);
        else {
            for (int v = 0; v < nv; v++) {
                var w = Meshes.Transform(new V3(o.MV[v * 3], o.MV[v * 3 + 1], o.MV[v * 3 + 2]), o);
                src[v * 3] = w.X; src[v * 3 + 1] = w.Y; src[v * 3 + 2] = w.Z;
            }
            o.X = o.Y = o.Z = o.RX = o.RY = o.RZ = 0; o.SX = o.SY = o.SZ = 1;
        }
        return src;
    }

    // Trasferisce i pesi skin di un corpo skinnato a un oggetto (tipicamente un indumento)
    // per prossimità topologica: per ogni vertice del target prende il vertice più vicino
    // del corpo (griglia spaziale sul bind-pose del corpo) e ne copia J/W — così il target
    // segue qualunque posa del corpo. Il target viene mondializzato (resta fermo) e diventa
    // skinnato. Restituisce il numero di vertici mappati.
    public static int TransferWeights(SceneObject body, SceneObject cloth) {
        // Returns before the cloth is modified when the body has no skin.
        if (!Rig.IsRigged(body)) return 0;
        double[] src = BakeWorld(cloth);
        int nv = src.Length / 3;
        int nb = body.RestMV.Length / 3;
        double minX = 1e18, minY = 1e18, minZ = 1e18, maxX = -1e18, maxY = -1e18, maxZ = -1e18;
        for (int v = 0; v < nb; v++) {
            minX = Math.Min(minX, body.RestMV[v * 3]); maxX = Math.Max(maxX, body.RestMV[v * 3]);
            minY = Math.Min(minY, body.RestMV[v * 3 + 1]); maxY = Math.Max(maxY, body.RestMV[v * 3 + 1]);
            minZ = Math.Min(minZ, body.RestMV[v * 3 + 2]); maxZ = Math.Max(maxZ, body.RestMV[v * 3 + 2]);
        }
        double diag = Math.Sqrt((maxX - minX) * (maxX - minX) + (maxY - minY) * (maxY - minY) + (maxZ - minZ) * (maxZ - minZ));
        // One cell is 1/40 of the body's bounding diagonal, so a diagonal of 2.0 gives 0.05. The
        // 1e-6 floor keeps a single-point body from dividing by zero.
        double cell = Math.Max(1e-6, diag / 40.0);
        var grid = new Dictionary<long, List<int>>();
        Func<double, long> key = (x) => (long)Math.Floor(x / cell);
        // Cell coordinates are hashed with three large primes. Colliding cells share one list,
        // which only adds candidates, since real distances are compared below.
        Func<long, long, long, long> hk = (a, b, c) => (a * 73856093L) ^ (b * 19349663L) ^ (c * 83492791L);
        for (int v = 0; v < nb; v++) {
            long h = hk(key(body.RestMV[v * 3]), key(body.RestMV[v * 3 + 1]), key(body.RestMV[v * 3 + 2]));
            List<int> l; if (!grid.TryGetValue(h, out l)) { l = new List<int>(); grid[h] = l; } l.Add(v);
        }
        cloth.SkJ = new int[nv * 4]; cloth.SkW = new double[nv * 4];
        for (int v = 0; v < nv; v++) {
            double qx = src[v * 3], qy = src[v * 3 + 1], qz = src[v * 3 + 2];
            long hx = key(qx), hy = key(qy), hz = key(qz);
            int best = -1; double bdist = double.MaxValue;
            for (int ring = 0; ring <= 40; ring++) {
                for (long a = hx - ring; a <= hx + ring; a++)
                for (long b = hy - ring; b <= hy + ring; b++)
                for (long c = hz - ring; c <= hz + ring; c++) {
                    // Only the outer shell at Chebyshev distance `ring` is visited, because the
                    // inner shells were searched in earlier rings.
                    if (Math.Max(Math.Abs(a - hx), Math.Max(Math.Abs(b - hy), Math.Abs(c - hz))) != ring) continue;
                    List<int> l; if (!grid.TryGetValue(hk(a, b, c), out l)) continue;
                    foreach (int vv in l) {
                        double dx = body.RestMV[vv * 3] - qx, dy = body.RestMV[vv * 3 + 1] - qy, dz = body.RestMV[vv * 3 + 2] - qz;
                        double d = dx * dx + dy * dy + dz * dz;
                        if (d < bdist) { bdist = d; best = vv; }
                    }
                }
                // Stop once the nearest hit is within ring*cell. Any vertex in a shell not yet
                // visited lies at least that far away, so no closer one can remain. With cell
                // 0.05, a hit at 0.04 found in ring 1 ends the search.
                if (best >= 0 && Math.Sqrt(bdist) <= ring * cell) break;
            }
            // If nothing is found within 40 rings, the vertex copies body vertex 0.
            if (best < 0) best = 0;
            for (int k = 0; k < 4; k++) { cloth.SkJ[v * 4 + k] = body.SkJ[best * 4 + k]; cloth.SkW[v * 4 + k] = body.SkW[best * 4 + k]; }
        }
        cloth.MV = (double[])src.Clone(); cloth.RestMV = (double[])src.Clone();
        cloth.MorphNames = null; cloth.MorphData = null;
        return nv;
    }

    // --- attacco rigido & IK -------------------------------------------------
    public static int AttachRigid(SceneData sc, SceneObject o) {
        if (sc.Bones.Count == 0) return -1;
        var src = BakeWorld(o);
        int nv = src.Length / 3;
        var c = new V3();
        for (int v = 0; v < nv; v++) c += new V3(src[v * 3], src[v * 3 + 1], src[v * 3 + 2]);
        // Max(1, nv) keeps an empty mesh from dividing by zero.
        c = c * (1.0 / Math.Max(1, nv));
        var world = Rig.Worlds(sc.Bones, false);
        // If every bone is Twist/Share or BoneRoot, the object binds to bone 0.
        int best = 0; double bd = double.MaxValue;
        for (int b = 0; b < sc.Bones.Count; b++) {
            if (IsAux(sc.Bones[b].Name) || sc.Bones[b].Name == "BoneRoot") continue;
            double d = SegDist(c, Head(world[b]), Tail(sc, world, b));
            if (d < bd) { bd = d; best = b; }
        }
        o.SkJ = new int[nv * 4]; o.SkW = new double[nv * 4];
        // Every vertex gets one full influence on the chosen bone, so the object moves rigidly
        // with it.
        for (int v = 0; v < nv; v++) { o.SkJ[v * 4] = best; o.SkW[v * 4] = 1; }
        o.MV = (double[])src.Clone(); o.RestMV = (double[])src.Clone();
        o.MorphNames = null; o.MorphData = null;
        return best;
    }

    // IK iterativo FABRIK (passate avanti/indietro): porta `effector` su `target`
    // agendo sui PoseR dei `chainLen` ossi della catena padre. Iterazioni limitate,
    // poi converte le direzioni in rotazioni locali rispetto al rest.
    public static bool SolveIk(SceneData sc, int effector, int chainLen, V3 target) {
        var chain = new List<int>();
        // The chain starts at the effector's parent. The effector's head is the end joint, and the
        // effector itself is never rotated.
        int b = sc.Bones[effector].Parent;
        while (b >= 0 && chain.Count < chainLen) { chain.Add(b); b = sc.Bones[b].Parent; }
        if (chain.Count == 0) return false;
        chain.Reverse(); // ordine radice → estremità

        var rw = Rig.Worlds(sc.Bones, true);
        int n = chain.Count;
        // posizioni articolari: giunti = teste delle ossi della catena + posizione dell'estremità
        var pos = new V3[n + 1];
        for (int i = 0; i < n; i++) pos[i] = Head(rw[chain[i]]);
        pos[n] = Head(rw[effector]);
        var len = new double[n];
        for (int i = 0; i < n; i++) { V3 d = pos[i + 1] - pos[i]; len[i] = Math.Sqrt(d.Dot(d)); }
        V3 origin = pos[0];

        for (int iter = 0; iter < 40; iter++) {
            pos[n] = target;
            for (int i = n - 1; i >= 0; i--) {
                V3 d = pos[i] - pos[i + 1];
                double m = Math.Sqrt(d.Dot(d));
                // Backward pass: the tip is pinned to the target and each joint is pulled back to
                // its fixed length. Coincident joints get a +Y offset instead of a division by
                // zero.
                pos[i] = m < 1e-12 ? pos[i + 1] + new V3(0, len[i], 0) : pos[i + 1] + d * (len[i] / m);
            }
            // The forward pass re-anchors the root at its original head so the chain does not
            // drift.
            pos[0] = origin;
            for (int i = 0; i < n; i++) {
                V3 d = pos[i + 1] - pos[i];
                double m = Math.Sqrt(d.Dot(d));
                pos[i + 1] = m < 1e-12 ? pos[i] + new V3(0, len[i], 0) : pos[i] + d * (len[i] / m);
            }
            V3 err = pos[n] - target;
            // Stops when the tip is within 1e-5 of the target, otherwise after 40 passes. An
            // unreachable target leaves the chain stretched toward it and still returns true.
            if (err.Dot(err) < 1e-10) break;
        }

        // da posizioni a rotazioni locali rispetto al rest (preserva la dir dei figli)
        for (int i = 0; i < n; i++) {
            int bi = chain[i];
            // Worlds are recomputed for each bone because setting a parent's PoseR moves every
            // head below it. oldDir must come from the pose already updated.
            rw = Rig.Worlds(sc.Bones, true);
            V3 headW = Head(rw[bi]);
            V3 child = (i + 1 < n) ? Head(rw[chain[i + 1]]) : Head(rw[effector]);
            V3 oldDir = child - headW, newDir = pos[i + 1] - pos[i];
            if (oldDir.Dot(oldDir) < 1e-14 || newDir.Dot(newDir) < 1e-14) continue;
            var qd = Rig.QFromTo(oldDir.Unit(), newDir.Unit());
            double[] rwt, rwr, rws;
            Rig.Decompose(rw[bi], out rwt, out rwr, out rws);
            var qw = Rig.QNorm(Rig.QMul(qd, rwr));             // nuova rotazione mondo dell'osso
            var qpw = Rig.QId;
            int par = sc.Bones[bi].Parent;
            if (par >= 0) { double[] pt, pr, ps; Rig.Decompose(rw[par], out pt, out qpw, out ps); }
            var bone = sc.Bones[bi];
            // Solves qpw · RestR · PoseR = qw for PoseR, so the bone's world rotation becomes qw
            // under its current parent.
            bone.PoseR = Rig.QNorm(Rig.QMul(Rig.QInv(bone.RestR), Rig.QMul(Rig.QInv(qpw), qw)));
        }
        return true;
    }

}
