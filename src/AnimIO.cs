/*
 * Converts skeleton animations between formats and the scene's model. It reads BVH files, writes
 * BVH files, and mirrors animations left to right. Source joint names are matched to model bones
 * by exact name, by a normalized name, or through a table of known naming schemes. RetargetDelta
 * rebuilds each frame by carrying every matched bone's world rotation change from its rest pose
 * over onto the model's rest pose. Root travel is scaled by skeleton height. Every pose key packs
 * eight doubles per bone: offset XYZ in slots 0–2, a quaternion in slots 3–6 and slot 7.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

/// <summary>Import/export di animazioni di scheletro: import BVH con ridirezione sul modello, export BVH e specchiatura sinistra/destra.</summary>
public static class AnimIO {
    // ---------- alias di nomi (prefissi e lateralit\u00E0 soltanto) ----------
    static Dictionary<string, string> alias;
    /// <summary>
    /// Returns the model-side name that the alias table gives for the normalized form of src, or
    /// null when the table has no entry.
    /// </summary>
    public static string CanonicalName(string src) { string r; return Alias().TryGetValue(Clean(src), out r) ? r : null; }
    /// <summary>
    /// Normalizes a bone name for matching. It keeps only the text after the last '|', strips known
    /// rig prefixes, removes spaces, underscores, dots and hyphens, and lowercases the result, so
    /// "mixamorig:Left_Up-Leg" becomes "leftupleg". Null gives "".
    /// </summary>
    static string Clean(string n) {
        if (n == null) return "";
        int c = n.LastIndexOf('|');
        if (c >= 0) n = n.Substring(c + 1);
        // Prefixes are tested in array order against the already shortened name, so more than one
        // can be stripped in a single call.
        foreach (string pre in new string[] {"mixamorig:", "mixamorig_", "mixamorig", "Bip01 ", "Bip001 "})
            if (n.StartsWith(pre, StringComparison.OrdinalIgnoreCase)) n = n.Substring(pre.Length);
        // Because separators and case are discarded, "Left Arm", "left_arm" and "LeftArm" all give
        // the same key.
        return n.Replace(" ", "").Replace("_", "").Replace(".", "").Replace("-", "").ToLowerInvariant();
    }
    /// <summary>
    /// Builds the alias table on first use and caches it in the static field. Every key passes
    /// through Clean, and a later add for the same cleaned key overwrites an earlier one.
    /// </summary>
    static Dictionary<string, string> Alias() {
        if (alias != null) return alias;
        alias = new Dictionary<string, string>();
        // Keys are cleaned here so that FindBone, which looks up Clean(srcName), hits them
        // regardless of the case or separators of the source name.
        Action<string, string> add = delegate(string src, string dst) { alias[Clean(src)] = dst; };
        // neutro -> neutro
        add("Hips", "Hip"); add("Pelvis", "Hip"); add("Spine", "Waist"); add("Spine1", "Spine01"); add("Spine2", "Spine02");
        add("Chest", "Spine01"); add("UpperChest", "Spine02");
        add("Neck", "NeckTwist01"); add("Neck1", "NeckTwist02"); add("Head", "Head");
        add("hip", "Hip"); add("abdomenLower", "Waist"); add("abdomenUpper", "Spine01"); add("chestLower", "Spine02");
        add("neckLower", "NeckTwist01"); add("neckUpper", "NeckTwist02"); add("LeftEye", "L_Eye"); add("RightEye", "R_Eye"); add("Jaw", "JawRoot");
        // For each side, both the one-letter and the full spelling are registered: "L" and "Left"
        // with the "L_" target prefix, "R" and "Right" with "R_".
        foreach (string[] sd in new string[][] { new string[] {"Left", "L_"}, new string[] {"Right", "R_"} }) {
            string s = sd[0], p = sd[1];
            foreach (string v in new string[] { s[0] + "", s }) {
                add(v + "ShldrBend", p + "Upperarm"); add(v + "ForearmBend", p + "Forearm"); add(v + "ThighBend", p + "Thigh");
                add(v + "Shin", p + "Calf"); add(v + "Toe", p + "ToeBase");
                for (int i = 1; i <= 3; i++) { add(v + "Mid" + i, p + "Mid" + i); add(v + "Carpal1", p + "Hand"); }
                add(v + "Shoulder", p + "Clavicle"); add(v + "Collar", p + "Clavicle"); add(v + "Clavicle", p + "Clavicle");
                add(v + "Arm", p + "Upperarm"); add(v + "UpperArm", p + "Upperarm"); add(v + "ForeArm", p + "Forearm"); add(v + "LowerArm", p + "Forearm"); add(v + "Hand", p + "Hand");
                add(v + "UpLeg", p + "Thigh"); add(v + "UpperLeg", p + "Thigh"); add(v + "Thigh", p + "Thigh"); add(v + "Leg", p + "Calf"); add(v + "LowerLeg", p + "Calf"); add(v + "Calf", p + "Calf");
                add(v + "Foot", p + "Foot"); add(v + "ToeBase", p + "ToeBase"); add(v + "Toes", p + "ToeBase");
                foreach (string[] fd in new string[][] { new string[] {"Thumb", "Thumb"}, new string[] {"Index", "Index"}, new string[] {"Middle", "Mid"}, new string[] {"Ring", "Ring"}, new string[] {"Pinky", "Pinky"} }) {
                    for (int i = 1; i <= 3; i++) { add(v + "Hand" + fd[0] + i, p + fd[1] + i); add(v + fd[0] + i, p + fd[1] + i); }
                }
            }
        }
        // The "J_Bip_C_" centre bones and the side-specific "J_Bip_L_"/"J_Bip_R_" bones below form
        // a further naming scheme that maps onto the same targets.
        foreach (string[] bone in new string[][] { new string[] {"Hips", "Hip"}, new string[] {"Spine", "Waist"}, new string[] {"Chest", "Spine01"}, new string[] {"UpperChest", "Spine02"},
                new string[] {"Neck", "NeckTwist01"}, new string[] {"Head", "Head"} })
            add("J_Bip_C_" + bone[0], bone[1]);
        add("J_Adj_L_FaceEye", "L_Eye"); add("J_Adj_R_FaceEye", "R_Eye");
        foreach (string[] sd in new string[][] { new string[] {"L", "L_"}, new string[] {"R", "R_"} }) {
            string s = sd[0], p = sd[1];
            string pre = "J_Bip_" + s + "_";
            add(pre + "Shoulder", p + "Clavicle"); add(pre + "UpperArm", p + "Upperarm"); add(pre + "LowerArm", p + "Forearm"); add(pre + "Hand", p + "Hand");
            add(pre + "UpperLeg", p + "Thigh"); add(pre + "LowerLeg", p + "Calf"); add(pre + "Foot", p + "Foot"); add(pre + "ToeBase", p + "ToeBase");
            foreach (string[] fd in new string[][] { new string[] {"Thumb", "Thumb"}, new string[] {"Index", "Index"}, new string[] {"Middle", "Mid"}, new string[] {"Ring", "Ring"}, new string[] {"Little", "Pinky"} })
                for (int i = 1; i <= 3; i++) add(pre + fd[0] + i, p + fd[1] + i);
        }
        return alias;
    }
    /// <summary>
    /// Resolves a source joint name to a model bone index in three tiers: exact name, then cleaned
    /// name, then alias target looked up by exact model name. It returns -1 when all three fail.
    /// </summary>
    public static int FindBone(SceneData sc, string srcName, Dictionary<string, int> byExact, Dictionary<string, int> byClean) {
        int b;
        if (srcName != null && byExact.TryGetValue(srcName, out b)) return b;
        string c = Clean(srcName);
        if (byClean.TryGetValue(c, out b)) return b;
        string a2;
        // The alias step only succeeds when the model actually has a bone whose exact name equals
        // the canonical target.
        if (Alias().TryGetValue(c, out a2) && byExact.TryGetValue(a2, out b)) return b;   // il canonico dell'animazione identifica l'osso di QUESTO modello
        return -1;
    }
    /// <summary>
    /// Builds the two lookup tables that FindBone uses. When several bones share a name or a
    /// cleaned name, the lowest index is kept.
    /// </summary>
    public static void NameMaps(SceneData sc, out Dictionary<string, int> byExact, out Dictionary<string, int> byClean) {
        byExact = new Dictionary<string, int>(); byClean = new Dictionary<string, int>();
        for (int i = 0; i < sc.Bones.Count; i++) {
            if (!byExact.ContainsKey(sc.Bones[i].Name)) byExact[sc.Bones[i].Name] = i;
            string c = Clean(sc.Bones[i].Name);
            if (!byClean.ContainsKey(c)) byClean[c] = i;
        }
    }

    // ---------- scheletro sorgente + ridirezione "delta" (animazioni referenziali: BVH) ----------
    public class SrcSkel { public string[] Name; public int[] Parent; public double[][] RestQ; public V3[] RestPos; }
    /// <summary>
    /// Callback that fills, for one frame, the world rotation quaternion and the world position of
    /// every source joint, indexed like SrcSkel.Name.
    /// </summary>
    public delegate void SrcPoseAt(int frame, double[][] worldQ, V3[] worldPos);

    /// <summary>Ridirezione per differenza: ogni osso mappato riceve la rotazione della sorgente rispetto al suo riposo; lo spostamento della radice viene scalato sull'altezza del modello.</summary>
    public static Anim RetargetDelta(SceneData sc, SrcSkel src, SrcPoseAt poseAt, int frames, int fps, string name, out int mapped) {
        Dictionary<string, int> byExact, byClean;
        NameMaps(sc, out byExact, out byClean);
        // Each source joint maps to at most one model bone, and each model bone takes at most one
        // source. When a later source joint resolves to a bone already taken, its map entry is set
        // to -1, and mapped counts only the accepted pairs.
        int sn = src.Name.Length;
        int[] map = new int[sn];
        mapped = 0;
        Dictionary<int, int> used = new Dictionary<int, int>();   // destinazione -> sorgente
        for (int s = 0; s < sn; s++) {
            map[s] = FindBone(sc, src.Name[s], byExact, byClean);
            if (map[s] >= 0 && !used.ContainsKey(map[s])) { used[map[s]] = s; mapped++; } else map[s] = -1;
        }
        Anim an = new Anim { Name = name, Fps = fps, Length = frames, Loop = true };
        // With nothing matched, the animation is returned with its header set but no keys.
        if (mapped == 0) return an;
        double[][] rworld = Rig.Worlds(sc.Bones, false);
        int n = sc.Bones.Count;
        double[][] rrq = new double[n][]; double[] rsc = new double[n];
        // Model rest world rotations and the first scale component are taken from the rest world
        // matrices, whose translation sits in elements 12–14.
        for (int i = 0; i < n; i++) { double[] tt, rrr, ss; Rig.Decompose(rworld[i], out tt, out rrr, out ss); rrq[i] = rrr; rsc[i] = ss[0]; }
        double minY = 1e18, maxY = -1e18, minYd = 1e18, maxYd = -1e18;
        for (int s = 0; s < sn; s++) if (map[s] >= 0) {
            minY = Math.Min(minY, src.RestPos[s].Y); maxY = Math.Max(maxY, src.RestPos[s].Y);
            minYd = Math.Min(minYd, rworld[map[s]][13]); maxYd = Math.Max(maxYd, rworld[map[s]][13]);
        }
        // Scale for root travel: the vertical spread of the mapped model bones' rest world Y over
        // the spread of the matching source rest Y. A source spanning 0..170 mapped onto a model
        // spanning 0..1.7 gives travelScale = 0.01. A flat source (spread at most 1e-9) keeps 1.0.
        double travelScale = (maxY - minY) > 1e-9 ? (maxYd - minYd) / (maxY - minY) : 1.0;
        // ordine dall'alto
        List<int> order = new List<int>(); bool[] done = new bool[n];
        // Produces a parents-before-children order by repeated passes. Each pass adds every bone
        // whose parent is already placed, so each frame can read the parent's freshly computed
        // world rotation from wr.
        for (int it = 0; it < n + 1 && order.Count < n; it++)
            for (int i = 0; i < n; i++) {
                if (done[i]) continue;
                int p = sc.Bones[i].Parent;
                if (p < 0 || done[p]) { done[i] = true; order.Add(i); }
            }
        // radice: l'osso mappato meno profondo
        int root = -1, rootDepth = int.MaxValue;
        // The root that receives translation is the mapped bone with the smallest depth. A tie
        // keeps the bone met first, because the comparison is strict.
        foreach (int osDest in used.Keys) { int depth = Rig.Depth(sc.Bones, osDest); if (depth < rootDepth) { rootDepth = depth; root = osDest; } }
        int[] chainChild = new int[n];    // per ogni osso mappato, il figlio della catena di stessa sorgente
        // A chain child is a mapped model child whose source joint is a direct child of this
        // bone's source joint and whose name does not contain "Twist". The first such child found
        // is used.
        for (int i = 0; i < n; i++) {
            chainChild[i] = -1;
            if (!used.ContainsKey(i)) continue;
            int s = used[i];
            for (int c = 0; c < n; c++) if (sc.Bones[c].Parent == i && used.ContainsKey(c) && src.Parent[used[c]] == s && !sc.Bones[c].Name.Contains("Twist")) { chainChild[i] = c; break; }
        }
        double[][] ssw = new double[sn][]; V3[] sspos = new V3[sn];
        double[][] wr = new double[n][];
        for (int fr = 0; fr < frames; fr++) {
            // ssw and sspos are reused across frames. poseAt overwrites them for the current
            // frame.
            poseAt(fr, ssw, sspos);
            double[] pk = new double[n * 8];
            foreach (int i in order) {
                int p = sc.Bones[i].Parent;
                double[] prq = p >= 0 ? wr[p] : Rig.QId;
                Bone b = sc.Bones[i];
                double[] wq;
                // For a mapped bone, delta is the source world rotation relative to its rest
                // rotation. Applying delta to the model's rest world rotation copies the motion
                // while keeping the model's own rest orientation.
                if (used.ContainsKey(i)) {
                    int s = used[i];
                    double[] delta = Rig.QMul(ssw[s], Rig.QInv(src.RestQ[s]));
                    wq = Rig.QNorm(Rig.QMul(delta, rrq[i]));
                    int c = chainChild[i];
                    if (c >= 0) {
                        int cs = used[c];
                        // se la direzione di riposo della sorgente si discosta da quella del modello oltre 8 gradi, l'osso punta direttamente sulla direzione misurata
                        V3 srcRestDir = src.RestPos[cs] - src.RestPos[s];
                        V3 modelRestDir = new V3(rworld[c][12], rworld[c][13], rworld[c][14]) - new V3(rworld[i][12], rworld[i][13], rworld[i][14]);
                        V3 srcDir = sspos[cs] - sspos[s];
                        // When all three vectors are non-degenerate and the rest directions are
                        // more than 8 degrees apart, the bone is instead aimed from its model rest
                        // direction to the current source direction. In that branch the twist
                        // carried by delta is not used.
                        if (srcRestDir.Dot(srcRestDir) > 1e-12 && modelRestDir.Dot(modelRestDir) > 1e-12 && srcDir.Dot(srcDir) > 1e-12 &&
                            srcRestDir.Unit().Dot(modelRestDir.Unit()) < Math.Cos(8.0 * Math.PI / 180.0))
                            wq = Rig.QNorm(Rig.QMul(Rig.QFromTo(modelRestDir.Unit(), srcDir.Unit()), rrq[i]));
                    }
                } else wq = Rig.QNorm(Rig.QMul(prq, b.RestR));
                // The world rotation is brought back to local space through the parent's world
                // rotation. It is then taken relative to the bone's rest local rotation, so an
                // unmapped bone, whose world rotation was parent times RestR, ends up with the
                // identity.
                double[] lr = Rig.QMul(Rig.QInv(prq), wq);
                double[] lrot = Rig.QNorm(Rig.QMul(Rig.QInv(b.RestR), lr));
                wr[i] = wq;
                int id = i * 8;
                // Slot 7 is set to 1.0 for every bone. Offsets stay zero except on the root.
                pk[id + 3] = lrot[0]; pk[id + 4] = lrot[1]; pk[id + 5] = lrot[2]; pk[id + 6] = lrot[3]; pk[id + 7] = 1.0;
                // Root travel is the source displacement from rest scaled by travelScale, rotated
                // into the parent's frame and divided by the parent's rest scale. For example,
                // with travelScale 0.01, a source move of (0, 10, 0) and no parent, the offset
                // becomes (0, 0.1, 0).
                if (i == root) {
                    int s = used[i];
                    V3 d = (sspos[s] - src.RestPos[s]) * travelScale;
                    V3 lo = Rig.QRot(Rig.QInv(prq), d) * (1.0 / Math.Max(1e-9, p >= 0 ? rsc[p] : 1.0));
                    pk[id] = lo.X; pk[id + 1] = lo.Y; pk[id + 2] = lo.Z;
                }
            }
            // Values are rounded to five decimals in place before the key is stored.
            an.Keys.Add(new AnimKey { Frame = fr, P = Round(pk) });
        }
        return an;
    }

    // ---------- specchiatura sinistra/destra ----------
    static double[] Round(double[] p) { for (int k = 0; k < p.Length; k++) p[k] = Math.Round(p[k], 5); return p; }
    // rotazione riflessa rispetto al piano YZ
    static double[] ReflectQ(double[] q) { return new double[] { q[0], -q[1], -q[2], q[3] }; }
    /// <summary>
    /// Mirrors an animation across the YZ plane. Each bone takes the motion of its name-mirrored
    /// partner, and bones without a partner mirror themselves. Scene bones are not modified,
    /// because posing happens on clones.
    /// </summary>
    public static Anim Mirror(SceneData sc, Anim an) {
        int n = sc.Bones.Count;
        // mappa osso -> osso "speculare" (per nome; se non c'\u00E8 resta lo stesso osso)
        int[] oppo = new int[n];
        Dictionary<string, int> exact = new Dictionary<string, int>();
        for (int i = 0; i < n; i++) exact[sc.Bones[i].Name] = i;
        // Here a duplicate bone name resolves to the highest index, since exact is filled by plain
        // assignment.
        for (int i = 0; i < n; i++) {
            string m = RigTools.MirrorName(sc.Bones[i].Name);
            int j;
            oppo[i] = m != null && exact.TryGetValue(m, out j) ? j : i;
        }
        double[][] restW = Rig.Worlds(sc.Bones, false);
        double[][] resrq = new double[n][];
        for (int i = 0; i < n; i++) { double[] t, rv, sv; Rig.Decompose(restW[i], out t, out rv, out sv); resrq[i] = rv; }
        List<int> order = new List<int>(); bool[] done = new bool[n];
        for (int it = 0; it < n + 1 && order.Count < n; it++)
            for (int i = 0; i < n; i++) {
                if (done[i]) continue;
                int p = sc.Bones[i].Parent;
                if (p < 0 || done[p]) { done[i] = true; order.Add(i); }
            }
        var an2 = new Anim { Name = an.Name + " (specchiata)", Fps = an.Fps, Length = an.Length, Loop = an.Loop };
        // Keys whose pose array does not fit the skeleton are skipped. The others are applied to
        // the cloned bones so their posed world matrices can be read.
        var clone = new List<Bone>(); foreach (var b in sc.Bones) clone.Add(b.Clone()); var tmp = new SceneData { Bones = clone };
        foreach (var k in an.Keys) {
            if (!AnimUtil.Fits(sc, k.P)) continue;
            AnimUtil.Apply(tmp, k.P);
            double[][] pw = Rig.Worlds(clone, true);
            double[][] dw = new double[n][];
            // dw holds each bone's world rotation change from its rest world rotation for this
            // key.
            for (int i = 0; i < n; i++) { double[] t, rv, sv; Rig.Decompose(pw[i], out t, out rv, out sv); dw[i] = Rig.QMul(rv, Rig.QInv(resrq[i])); }
            double[] pk = new double[k.P.Length];
            double[][] wr = new double[n][];
            foreach (int i in order) {
                int p = sc.Bones[i].Parent;
                double[] prq = p >= 0 ? wr[p] : Rig.QId;
                // The partner's world change is reflected and applied to this bone's rest world
                // rotation. It is then converted to a rest-relative local rotation, in the same
                // way as in RetargetDelta.
                double[] wworld = Rig.QNorm(Rig.QMul(ReflectQ(dw[oppo[i]]), resrq[i]));
                double[] nn = Rig.QMul(Rig.QInv(prq), wworld);
                double[] nr = Rig.QNorm(Rig.QMul(Rig.QInv(sc.Bones[i].RestR), nn));
                wr[i] = wworld;
                int id = i * 8, io = oppo[i] * 8;
                // The partner's offset is copied with X negated. Slot 7 is copied unchanged from
                // the partner.
                pk[id] = -k.P[io]; pk[id + 1] = k.P[io + 1]; pk[id + 2] = k.P[io + 2];     // offset: x riflessa
                pk[id + 3] = nr[0]; pk[id + 4] = nr[1]; pk[id + 5] = nr[2]; pk[id + 6] = nr[3]; pk[id + 7] = k.P[io + 7];
            }
            var key = new AnimKey { Frame = k.Frame, Interp = k.Interp, P = Round(pk) };
            // Morph weights keep their values. The name is mirrored when RigTools.MirrorName
            // returns one, and otherwise kept.
            foreach (var mw in k.Morphs) { string sm = RigTools.MirrorName(mw.Name); key.Morphs.Add(new MorphW { Name = sm ?? mw.Name, W = mw.W }); }
            an2.Keys.Add(key);
        }
        return an2;
    }

    // ---------- import BVH ----------
    class BvhJoint { public string Name; public int Parent; public V3 Off; public string[] Ch = new string[0]; }
    /// <summary>
    /// Reads a BVH file and returns a list holding the retargeted animation, or an empty list when
    /// no joint matched. note reports how many source joints matched.
    /// </summary>
    public static List<Anim> ImportBvh(string path, SceneData sc, out string note) {
        // The whole file is split on whitespace. nx hands out tokens one at a time and throws
        // InvalidDataException when the file ends too early.
        string[] tok = File.ReadAllText(path).Split(new char[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        int p = 0; Func<string> nx = delegate { if (p >= tok.Length) throw new InvalidDataException("File BVH incompleto."); return tok[p++]; };
        if (nx().ToUpperInvariant() != "HIERARCHY") throw new InvalidDataException("Non e' un file BVH.");
        var js = new List<BvhJoint>(); var stack = new Stack<int>(); int cur = -1;
        bool motion = false;
        while (!motion && p < tok.Length) {
            string t = nx();
            switch (t.ToUpperInvariant()) {
                // A new joint's parent is the joint on top of the brace stack. cur points at the
                // joint that later OFFSET and CHANNELS lines describe.
                case "ROOT": case "JOINT": js.Add(new BvhJoint { Name = nx(), Parent = stack.Count > 0 ? stack.Peek() : -1 }); cur = js.Count - 1; break;
                // For "End Site", nx is called twice to consume "Site" and the opening brace, then
                // tokens are skipped until the matching closing brace, so end sites add no joint.
                case "END": nx(); nx();
                    int dq = 1; while (dq > 0) { string u = nx(); if (u == "{") dq++; else if (u == "}") dq--; }
                    break;
                // Opening a block pushes the current joint. Closing one pops it and makes the
                // enclosing joint current again.
                case "{": stack.Push(cur); break;
                case "}": stack.Pop(); if (stack.Count > 0) cur = stack.Peek(); break;
                case "OFFSET": {
                    double ox = D(nx()), oy = D(nx()), oz = D(nx());
                    js[cur].Off = new V3(ox, oy, oz); break;
                }
                case "CHANNELS": { int c = int.Parse(nx(), Inv); js[cur].Ch = new string[c]; for (int k = 0; k < c; k++) js[cur].Ch[k] = nx(); break; }
                case "MOTION": motion = true; break;
                default: break;
            }
        }
        // After MOTION the parser expects "Frames:" and its count, then skips the two words "Frame
        // Time:" and reads the time per frame.
        if (nx().ToUpperInvariant() != "FRAMES:") throw new InvalidDataException("File BVH: mancano i fotogrammi.");
        int frames = int.Parse(nx(), Inv); nx(); nx();
        double dt = D(nx());
        // A zero or negative frame time falls back to 30 frames per second.
        if (dt <= 0) dt = 1.0 / 30.0;
        int ch = 0; foreach (var j in js) ch += j.Ch.Length;
        double[][] data = new double[frames][];
        // Channel values are read frame by frame. Within a frame, the joints appear in declaration
        // order, each contributing its own channels.
        for (int f = 0; f < frames; f++) { data[f] = new double[ch]; for (int i = 0; i < ch; i++) data[f][i] = D(nx()); }
        // mondo di riposo del BVH
        int n = js.Count; var src = new SrcSkel { Name = js.Select(j => j.Name).ToArray(), Parent = js.Select(j => j.Parent).ToArray(), RestQ = new double[n][], RestPos = new V3[n] };
        // Source rest rotations are all identity, and rest positions are summed offsets. Parents
        // are declared before children, so their positions are already set.
        for (int i = 0; i < n; i++) { src.RestQ[i] = Rig.QId; var base0 = js[i].Parent < 0 ? new V3() : src.RestPos[js[i].Parent]; src.RestPos[i] = base0 + js[i].Off; }
        // Channels are consumed in the same joint and channel order as the file. A position
        // channel replaces the matching component of the joint offset rather than adding to it,
        // because the expression on the X line multiplies its extra term by zero.
        SrcPoseAt at = delegate(int f, double[][] wq, V3[] wp) {
            int q = 0;
            for (int i = 0; i < n; i++) {
                var j = js[i];
                V3 r = j.Off; double[] lq = Rig.QId;
                foreach (string c in j.Ch) {
                    double v = data[f][q++];
                    switch (c.ToLowerInvariant()) {
                        case "xposition": r.X = v + (j.Parent < 0 ? j.Off.X : 0) * 0; break;    // traslazioni del root calcolate a parte (al netto dell'offset di riposo)
                        case "yposition": r.Y = v; break;
                        case "zposition": r.Z = v; break;
                        // Rotations are composed in the order the channels are listed, and angles
                        // in degrees are converted to radians.
                        case "xrotation": lq = Rig.QMul(lq, Rig.QAxis(new V3(1, 0, 0), v * Math.PI / 180)); break;
                        case "yrotation": lq = Rig.QMul(lq, Rig.QAxis(new V3(0, 1, 0), v * Math.PI / 180)); break;
                        case "zrotation": lq = Rig.QMul(lq, Rig.QAxis(new V3(0, 0, 1), v * Math.PI / 180)); break;
                        default: break;
                    }
                }
                // The root's world pose is its local pose. Children compose with the parent's
                // world rotation and position, which are already filled because parents precede
                // children.
                if (j.Parent < 0) { wq[i] = Rig.QNorm(lq); wp[i] = r; }
                else { wq[i] = Rig.QNorm(Rig.QMul(wq[j.Parent], lq)); wp[i] = wp[j.Parent] + Rig.QRot(wq[j.Parent], r); }
            }
        };
        // The frame rate is rounded and clamped to 1–60. For example, a frame time of 0.0333 gives
        // 30, and 0.00833 gives 120, which is clamped to 60.
        int fps = Math.Max(1, Math.Min(60, (int)Math.Round(1.0 / dt)));
        var basename = Path.GetFileNameWithoutExtension(path);
        int mapped;
        Anim an = RetargetDelta(sc, src, at, frames, fps, basename, out mapped);
        // The hint is appended when fewer than half the source joints matched, using integer
        // division. With 25 joints it appears when mapped is 11 or fewer.
        note = mapped + " ossa su " + n + " riconosciute" + (mapped < n / 2 ? " (pochi nomi corrispondono: controlla di avere un modello con lo stesso tipo di scheletro)" : "");
        var list = new List<Anim>();
        if (mapped > 0) list.Add(an);
        return list;
    }
    /// <summary>
    /// Parses with the invariant culture, so a decimal point is always '.'.
    /// </summary>
    static double D(string s) { return double.Parse(s, Inv); }

    // ---------- export BVH ----------
    public static void ExportBvh(string path, SceneData sc, Anim an) {
        // Writes the model skeleton and an animation as BVH. Offsets come from rest world
        // positions, and each frame stores root world position plus ZXY Euler angles for every
        // bone.
        int n = sc.Bones.Count;
        double[][] restW = Rig.Worlds(sc.Bones, false);
        double[][] restRq = new double[n][]; var restPos = new V3[n];
        for (int i = 0; i < n; i++) { double[] t, rr, ss; Rig.Decompose(restW[i], out t, out rr, out ss); restRq[i] = rr; restPos[i] = new V3(restW[i][12], restW[i][13], restW[i][14]); }
        var kids = new List<int>[n]; for (int i = 0; i < n; i++) kids[i] = new List<int>();
        var roots = new List<int>();
        for (int i = 0; i < n; i++) { int p = sc.Bones[i].Parent; if (p >= 0) kids[p].Add(i); else roots.Add(i); }
        // BVH has a single ROOT, so a skeleton with zero roots or several roots is rejected.
        if (roots.Count != 1) throw new InvalidOperationException("Per il BVH serve uno scheletro con una sola radice (questo ne ha " + roots.Count + ").");
        var sb = new StringBuilder();
        sb.Append("HIERARCHY\n");
        Action<int, int> write = null;
        var order = new List<int>();
        // Writes the hierarchy depth first and records the visit order in order. The MOTION rows
        // must list channels in that same order.
        write = delegate(int b, int depth) {
            string ind = new string(' ', depth * 2);
            // The root offset is its rest world position. Every other offset is the world-space
            // difference from its parent's rest position.
            V3 off = b == roots[0] ? restPos[b] : restPos[b] - restPos[sc.Bones[b].Parent];
            string nm = sc.Bones[b].Name.Replace(' ', '_');
            order.Add(b);
            sb.Append(ind + (depth == 0 ? "ROOT " : "JOINT ") + nm + "\n" + ind + "{\n");
            sb.Append(ind + "  OFFSET " + F(off.X) + " " + F(off.Y) + " " + F(off.Z) + "\n");
            sb.Append(ind + "  CHANNELS " + (depth == 0 ? "6 Xposition Yposition Zposition Zrotation Xrotation Yrotation" : "3 Zrotation Xrotation Yrotation") + "\n");
            // Leaf bones get an End Site with a fixed offset of 0.02 on Y.
            if (kids[b].Count == 0) { sb.Append(ind + "  End Site\n" + ind + "  {\n" + ind + "    OFFSET 0 0.02 0\n" + ind + "  }\n"); }
            foreach (int c in kids[b]) write(c, depth + 1);
            sb.Append(ind + "}\n");
        };
        write(roots[0], 0);
        // At least one frame is written. The frame time is 1/fps, with fps treated as at least 1.
        int frames = Math.Max(1, an.Length);
        sb.Append("MOTION\nFrames: " + frames + "\nFrame Time: " + F(1.0 / Math.Max(1, an.Fps)) + "\n");
        var clone = new List<Bone>(); foreach (var b in sc.Bones) clone.Add(b.Clone()); var tmp = new SceneData { Bones = clone };
        for (int f = 0; f < frames; f++) {
            double[] pk; List<MorphW> mw;
            // When the animation cannot be evaluated at this frame, the current scene pose is
            // captured instead.
            if (!AnimUtil.Evaluate(an, f, an.Loop, out pk, out mw)) pk = AnimUtil.Capture(sc);
            // A pose that does not fit leaves the clones as they were, so the previous frame's
            // pose is written again.
            if (AnimUtil.Fits(sc, pk)) AnimUtil.Apply(tmp, pk);
            double[][] pw = Rig.Worlds(clone, true);
            double[][] rq = new double[n][];
            // rq is each bone's world rotation change from its rest world rotation.
            for (int i = 0; i < n; i++) { double[] t, rr, ss; Rig.Decompose(pw[i], out t, out rr, out ss); rq[i] = Rig.QNorm(Rig.QMul(rr, Rig.QInv(restRq[i]))); }
            var fields = new List<string>();
            foreach (int b in order) {
                // Only the root writes position channels, and they hold its posed world
                // translation.
                if (b == roots[0]) { fields.Add(F(pw[b][12])); fields.Add(F(pw[b][13])); fields.Add(F(pw[b][14])); }
                // A child's rotation is its world change relative to its parent's world change,
                // which is the local rotation a BVH reader with identity rest rotations expects.
                double[] lr = b == roots[0] ? rq[b] : Rig.QNorm(Rig.QMul(Rig.QInv(rq[sc.Bones[b].Parent]), rq[b]));
                double zz, xx, yy; EulerZXY(lr, out zz, out xx, out yy);
                fields.Add(F(zz)); fields.Add(F(xx)); fields.Add(F(yy));
            }
            sb.Append(string.Join(" ", fields.ToArray()) + "\n");
        }
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
    }
    /// <summary>
    /// Formats with up to five decimals in the invariant culture, so 0.5 gives "0.5", 1.0 gives "1"
    /// and 0.000001 gives "0".
    /// </summary>
    static string F(double v) { return v.ToString("0.#####", Inv); }
    // estrae rotazioni ZXY (gradi) da un quaternione  z=atan2(-m10,m11)  x=asin(m12)  y=atan2(-m20,m22)
    static void EulerZXY(double[] q, out double z, out double x, out double y) {
        // Builds only the rotation matrix entries that the ZXY extraction needs. The identity
        // quaternion (0, 0, 0, 1) gives m11 = m22 = 1 and the rest 0, so all three angles are 0.
        double xx = q[0], yy = q[1], zz = q[2], ww = q[3];
        double m10 = 2*(xx*yy - zz*ww), m11 = 1-2*(xx*xx+zz*zz), m12 = 2*(yy*zz + xx*ww);
        double m20 = 2*(xx*zz - yy*ww), m22 = 1-2*(xx*xx+yy*yy);
        double a = Math.Max(-1.0, Math.Min(1.0, m12));
        x = Math.Asin(a);
        // m12 is clamped before asin. When its magnitude reaches 0.99999, Z and Y cannot be
        // separated, so Y is set to 0 and Z absorbs the remaining rotation.
        if (Math.Abs(a) < 0.99999) { z = Math.Atan2(-m10, m11); y = Math.Atan2(-m20, m22); }
        else { z = Math.Atan2(2*(xx*yy+zz*ww), 1-2*(yy*yy+zz*zz)); y = 0; }
        z = z * 180.0 / Math.PI; x = x * 180.0 / Math.PI; y = y * 180.0 / Math.PI;
    }
    /// <summary>
    /// Invariant culture shared by every number parsed and written, keeping BVH text independent of
    /// the machine's locale.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
}
