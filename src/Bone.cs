using System;
using System.Collections.Generic;

// Scheletro (rig) per oggetto.
// Trasformazioni in riposo e trasformazioni di posa separate; punto di rotazione/scala: giunto
// (pivot del bone). Gerarchia ad albero; se Parent non è valido è una radice.
// La deformazione pelle (skinning lineare) è in Rig.
public class Bone {
    public string Name = "Osso";
    public int Parent = -1;                 // -1 = radice
    public double[] RestT = {0, 0, 0};      // giunto riposo (x,y,z)
    public double[] RestR = {0, 0, 0, 1};   // quaternione riposo [qx,qy,qz,qw]
    public double[] RestS = {1, 1, 1};
    public double[] PoseT = {0, 0, 0};       // trasformazione di posa (additiva/moltiplicativa)
    public double[] PoseR = {0, 0, 0, 1};
    public double PoseS = 1;

    public Bone Clone() {
        return new Bone { Name = Name, Parent = Parent,
            RestT = (double[])RestT.Clone(), RestR = (double[])RestR.Clone(), RestS = (double[])RestS.Clone(),
            PoseT = (double[])PoseT.Clone(), PoseR = (double[])PoseR.Clone(), PoseS = PoseS };
    }
    // Questo osso è diverso dalla posa di riposo?
    [System.Web.Script.Serialization.ScriptIgnore]
    public bool Posed {
        // A unit quaternion whose x, y and z are all zero is the identity (w = ±1), so w is not
        // tested. PoseT and PoseS are checked with the same 1e-12 tolerance.
        get { return Math.Abs(PoseT[0]) + Math.Abs(PoseT[1]) + Math.Abs(PoseT[2]) > 1e-12 ||
                     Math.Abs(PoseR[0]) + Math.Abs(PoseR[1]) + Math.Abs(PoseR[2]) > 1e-12 ||
                     Math.Abs(PoseS - 1) > 1e-12; }
    }
}

public static class Rig {
    public static readonly double[] QId = {0, 0, 0, 1};
    public static readonly double[] MId = {1,0,0,0, 0,1,0,0, 0,0,1,0, 0,0,0,1};

    // ----- quaternioni (xyzw, convenzione v' = q v q⁻¹) -----
    public static double[] QMul(double[] a, double[] b) {
        // Hamilton product. With v' = q v q⁻¹, QMul(a, b) applies b first and then a.
        return new double[] {
            a[3]*b[0] + a[0]*b[3] + a[1]*b[2] - a[2]*b[1],
            a[3]*b[1] - a[0]*b[2] + a[1]*b[3] + a[2]*b[0],
            a[3]*b[2] + a[0]*b[1] - a[1]*b[0] + a[2]*b[3],
            a[3]*b[3] - a[0]*b[0] - a[1]*b[1] - a[2]*b[2] };
    }
    public static double[] QNorm(double[] q) {
        double l = Math.Sqrt(q[0]*q[0]+q[1]*q[1]+q[2]*q[2]+q[3]*q[3]);
        // A near-zero quaternion gives the identity instead of dividing by zero.
        if (l < 1e-12) return new double[]{0,0,0,1};
        return new double[] { q[0]/l, q[1]/l, q[2]/l, q[3]/l };
    }
    /// <summary>
    /// The conjugate equals the inverse only for unit quaternions. Normalize first with QNorm.
    /// </summary>
    public static double[] QInv(double[] q) { return new double[] { -q[0], -q[1], -q[2], q[3] }; }       // unit si
    public static double[] QAxis(V3 axis, double angle) {
        var a = axis.Unit(); double h = Math.Sin(angle/2);
        return new double[] { a.X*h, a.Y*h, a.Z*h, Math.Cos(angle/2) };
    }
    public static V3 QRot(double[] q, V3 v) {
        var u = new V3(q[0], q[1], q[2]); double s = q[3];
        // This expands q v q⁻¹ and assumes q is unit length. Otherwise the result is also scaled
        // by |q|².
        return v*(s*s - u.Dot(u)) + u*(2*u.Dot(v)) + u.Cross(v)*(2*s);
    }
    // Angoli d'Eulero GRADI, ordine Z(roll·Y(pitch)·X(yaw))  [q = Qz·Qy·Qx]
    public static double[] QEuler(double xd, double yd, double zd) {
        var qx = QAxis(new V3(1,0,0), xd*Math.PI/180);
        var qy = QAxis(new V3(0,1,0), yd*Math.PI/180);
        var qz = QAxis(new V3(0,0,1), zd*Math.PI/180);
        // X is applied first, then Y, then Z.
        return QNorm(QMul(qz, QMul(qy, qx)));
    }
    public static void ToEuler(double[] q, out double xd, out double yd, out double zd) {
        double x=q[0], y=q[1], z=q[2], w=q[3];
        double m20 = 2*(x*z - y*w);
        double r21 = 2*(y*z + x*w), r22 = 1-2*(x*x+y*y);
        double r10 = 2*(x*y + z*w), r00 = 1-2*(y*y+z*z);
        double r01 = 2*(x*y - z*w);
        // Rounding can push -m20 slightly past ±1. Clamping keeps Asin from returning NaN.
        double ys = Math.Asin(Math.Max(-1, Math.Min(1, -m20)));
        double xr, zr;
        // Near ±90° pitch, X and Z rotate about the same axis (gimbal lock). Roll is then set to 0
        // and the whole turn is put into X.
        if (Math.Abs(m20) < 0.99999) { xr = Math.Atan2(r21, r22); zr = Math.Atan2(r10, r00); }
        else                       { xr = Math.Atan2(-2*(y*z - x*w), 1-2*(x*x+z*z)); zr = 0; }
        xd = xr*180/Math.PI; yd = ys*180/Math.PI; zd = zr*180/Math.PI;
    }
    // rotazione minima che porta a→b
    public static double[] QFromTo(V3 a, V3 b) {
        a = a.Unit(); b = b.Unit(); double d = a.Dot(b);
        // Parallel vectors need no rotation.
        if (d > 0.999999) return new double[]{0,0,0,1};
        // For opposite vectors any perpendicular axis gives the 180° turn. The helper axis is X
        // unless a is almost along X, so the cross product never vanishes.
        if (d < -0.999999) {
            var or = Math.Abs(a.X) < 0.9 ? new V3(1,0,0).Cross(a) : new V3(0,1,0).Cross(a); or = or.Unit();
            return new double[]{ or.X, or.Y, or.Z, 0 };
        }
        // (a×b, 1+a·b), once normalized, is the half-angle quaternion. For example, a=(1,0,0) and
        // b=(0,1,0) give (0,0,1,1)/√2, which is 90° about Z.
        var c = a.Cross(b); return QNorm(new double[]{ c.X, c.Y, c.Z, 1 + d });
    }

    // ----- matrici 4x4 column-major, affini (ultima colonna = traslazione) -----
    public static double[] Mul(double[] a, double[] b) {
        var r = new double[16];
        for (int c = 0; c < 4; c++) for (int i = 0; i < 4; i++) {
            // Element (row i, column c) is stored at c*4+i. The result is a·b, so b applies to a
            // point first.
            double s = 0; for (int k = 0; k < 4; k++) s += a[k*4+i]*b[c*4+k];
            r[c*4+i] = s;
        }
        return r;
    }
    public static V3 Apply(double[] m, V3 p) { // punto (w=1)
        return new V3(m[0]*p.X + m[4]*p.Y + m[8]*p.Z  + m[12], m[1]*p.X + m[5]*p.Y + m[9]*p.Z  + m[13], m[2]*p.X + m[6]*p.Y + m[10]*p.Z  + m[14]);
    }
    public static V3 ApplyDir(double[] m, V3 p) { // direzione (w=0): solo rotazione/scala
        return new V3(m[0]*p.X + m[4]*p.Y + m[8]*p.Z, m[1]*p.X + m[5]*p.Y + m[9]*p.Z, m[2]*p.X + m[6]*p.Y + m[10]*p.Z);
    }
    // T·R·S
    public static double[] Compose(double[] t, double[] q, double[] s) {
        q = QNorm(q);
        double x=q[0], y=q[1], z=q[2], w=q[3];
        var m = new double[16];
        // Each rotation column is multiplied by its axis scale, giving R·S. Translation then goes
        // in m[12..14].
        m[0] = (1-2*(y*y+z*z))*s[0]; m[1] = (2*(x*y+z*w))*s[0]; m[2] = (2*(x*z-y*w))*s[0];
        m[4] = (2*(x*y-z*w))*s[1]; m[5] = (1-2*(x*x+z*z))*s[1]; m[6] = (2*(y*z+x*w))*s[1];
        m[8] = (2*(x*z+y*w))*s[2]; m[9] = (2*(y*z-x*w))*s[2]; m[10]= (1-2*(x*x+y*y))*s[2];
        m[12]=t[0]; m[13]=t[1]; m[14]=t[2]; m[15]=1;
        return m;
    }
    // Scompone un affine in T, quaternione (di rotazione pura), S.
    // Un determinante negativo viene attribuito alla scala X.
    public static void Decompose(double[] m, out double[] t, out double[] q, out double[] s) {
        t = new double[]{ m[12], m[13], m[14] };
        double sx = Math.Sqrt(m[0]*m[0]+m[1]*m[1]+m[2]*m[2]);
        double sy = Math.Sqrt(m[4]*m[4]+m[5]*m[5]+m[6]*m[6]);
        double sz = Math.Sqrt(m[8]*m[8]+m[9]*m[9]+m[10]*m[10]);
        double det = m[0]*(m[5]*m[10]-m[6]*m[9]) - m[4]*(m[1]*m[10]-m[2]*m[9]) + m[8]*(m[1]*m[6]-m[2]*m[5]);
        // A negative determinant means a mirror. Negating sx keeps the remaining 3x3 a proper
        // rotation.
        if (det < 0) sx = -sx;
        s = new double[]{sx, sy, sz};
        double r0=m[0]/sx, r1=m[1]/sx, r2=m[2]/sx;
        double r4=m[4]/sy, r5=m[5]/sy, r6=m[6]/sy;
        double r8=m[8]/sz, r9=m[9]/sz, r10=m[10]/sz;
        double tr = r0+r5+r10, qx,qy,qz,qw;
        // The branch is chosen by the largest diagonal term, which keeps s2 well away from zero.
        if (tr > 0) { double s2=Math.Sqrt(tr+1)*2; qw=0.25*s2; qx=(r6-r9)/s2; qy=(r8-r2)/s2; qz=(r1-r4)/s2; }
        else if (r0>r5 && r0>r10) { double s2=Math.Sqrt(1+r0-r5-r10)*2; qw=(r6-r9)/s2; qx=0.25*s2; qy=(r4+r1)/s2; qz=(r8+r2)/s2; }
        else if (r5>r10) { double s2=Math.Sqrt(1+r5-r0-r10)*2; qw=(r8-r2)/s2; qx=(r4+r1)/s2; qy=0.25*s2; qz=(r9+r6)/s2; }
        else { double s2=Math.Sqrt(1+r10-r0-r5)*2; qw=(r1-r4)/s2; qx=(r8+r2)/s2; qy=(r9+r6)/s2; qz=0.25*s2; }
        q = QNorm(new double[]{qx,qy,qz,qw});
    }
    public static double[] InvAffine(double[] m) {
        // inversa della 3x3, poi traslazione
        double a=m[0],b=m[4],c=m[8], d=m[1],e=m[5],f=m[9], g=m[2],h=m[6],i=m[10];
        double det = a*(e*i - f*h) - b*(d*i - f*g) + c*(d*h - e*g);
        // A singular matrix returns the identity instead of infinities. It is cloned so callers
        // can never alter MId.
        if (Math.Abs(det) < 1e-30) return (double[])MId.Clone();
        double id = 1/det;
        double i00=(e*i - f*h)*id, i10=(c*h - b*i)*id, i20=(b*f - c*e)*id;
        double i01=(f*g - d*i)*id, i11=(a*i - c*g)*id, i21=(c*d - a*f)*id;
        double i02=(d*h - e*g)*id, i12=(b*g - a*h)*id, i22=(a*e - b*d)*id;
        double tx=m[12], ty=m[13], tz=m[14];
        var r = new double[16];
        r[0]=i00; r[1]=i01; r[2]=i02;  r[4]=i10; r[5]=i11; r[6]=i12;  r[8]=i20; r[9]=i21; r[10]=i22;
        // The inverse translation is -(R⁻¹·t).
        r[12]= -(i00*tx + i10*ty + i20*tz);
        r[13]= -(i01*tx + i11*ty + i21*tz);
        r[14]= -(i02*tx + i12*ty + i22*tz);
        r[15]=1;
        return r;
    }

    // ----- osso -----
    public static double[] Local(Bone b, bool pose) {
        // The pose adds to the rest translation. The rotation is RestR·PoseR, so the pose rotates
        // within the rest frame. The uniform PoseS multiplies every RestS axis.
        double[] t = pose ? new double[]{ b.RestT[0]+b.PoseT[0], b.RestT[1]+b.PoseT[1], b.RestT[2]+b.PoseT[2] } : b.RestT;
        double[] q = pose ? QMul(b.RestR, b.PoseR) : b.RestR;
        double sc = pose ? b.PoseS : 1;
        return Compose(t, q, new double[]{ b.RestS[0]*sc, b.RestS[1]*sc, b.RestS[2]*sc });
    }
    // Mondo per ogni osso (T·L anche sui mondi: i giunti/figli ruotano con il padre)
    public static double[][] Worlds(List<Bone> bones, bool pose) {
        int n = bones.Count;
        var w = new double[n][];
        // A bone reached again while its state is still 1 is part of a parent cycle.
        var state = new int[n];                  // 0 da calcolare, 1 in corso, 2 fatto (anti-ciclo)
        for (int i = 0; i < n; i++) World(bones, i, pose, w, state, 0);
        return w;
    }
    static double[] World(List<Bone> bones, int i, bool pose, double[][] w, int[] state, int depth) {
        // World matrices are memoized, so each bone is computed once even when reached through
        // several children.
        if (w[i] != null) return w[i];
        var l = Local(bones[i], pose);
        int p = bones[i].Parent;
        // An invalid parent, a self-parent, a cycle or a depth over 400 makes the bone a root. Its
        // world is its local matrix.
        if (p < 0 || p >= bones.Count || p == i || depth > 400 || state[i] == 1) { w[i] = l; return l; }   // radice/ciclo (difensivo)
        state[i] = 1;
        // Parent world times local, so children follow the parent's rotation and scale around its
        // joint.
        w[i] = Mul(World(bones, p, pose, w, state, depth + 1), l); return w[i];
    }

    public static bool HasPose(SceneData sc) {
        foreach (var b in sc.Bones) if (b.Posed) return true;
        return false;
    }
    public static bool IsRigged(SceneObject o) {
        // There are four joint slots per vertex. For example, 100 vertices give MV length 300 and
        // SkJ length 400.
        return o.SkJ != null && o.SkW != null && o.RestMV != null && o.MV != null
            && o.SkJ.Length == (o.MV.Length/3)*4 && o.RestMV.Length == o.MV.Length;
    }

    // ---- morf "combinati" espressione×visema (es. sorriso che apre la bocca) ----
    // Somma le delta dei morf di base sorgenti (con i loro pesi) in UN nuovo morf per ogni
    // espressione che abbia effettivamente la componente visema. NON ricostruisce i morf di
    // base (sono già nel formato compresso originale): solo unione + scala + re-encode nello
    // stesso formato (uint32 indici + float32 delta, Deflate, Base64). Restituisce quanti
    // morf-combo aggiunge (gli array MorphNames/MorphData di «o» sono aggiornati in posto).
    public static string EncodeMorph(int[] idx, float[] d) {
        // Stream layout: int32 count k, then k int32 indices, then the floats of d as given. The
        // Deflate stream leaves ms open and must be disposed before ToArray, or its last block is
        // never written.
        using (var ms = new System.IO.MemoryStream()) {
            using (var ds = new System.IO.Compression.DeflateStream(ms, System.IO.Compression.CompressionMode.Compress, true))
            using (var bw = new System.IO.BinaryWriter(ds)) {
                bw.Write(idx.Length);
                foreach (var i in idx) bw.Write(i);
                foreach (var v in d) bw.Write(v);
            }
            return Convert.ToBase64String(ms.ToArray());
        }
    }
    public static int AddCombinedMorphs(SceneObject o, Dictionary<string, List<KeyValuePair<string, double>>> expr) {
        if (o.MorphNames == null || o.MorphData == null || expr == null) return 0;
        // decodifica dei morf sorgenti richiesti
        var names = new List<string>(o.MorphNames); var datas = new List<string>(o.MorphData);
        int added = 0;
        foreach (var kv in expr) {
            var acc = new Dictionary<int, float[]>();              // indice sistema → delta cumulate (3)
            foreach (var wt in kv.Value) {
                // With duplicate names, the first match is used.
                int p = Array.IndexOf(o.MorphNames, wt.Key);
                if (p < 0 || p >= o.MorphData.Length) continue;
                var ds = new System.IO.Compression.DeflateStream(
                    new System.IO.MemoryStream(Convert.FromBase64String(o.MorphData[p])), System.IO.Compression.CompressionMode.Decompress);
                using (ds) using (var br = new System.IO.BinaryReader(ds)) {
                    int k = br.ReadInt32(); var idx = new int[k];
                    for (int i = 0; i < k; i++) idx[i] = br.ReadInt32();
                    for (int i = 0; i < k; i++) {
                        float[] d;
                        if (!acc.TryGetValue(idx[i], out d)) { d = new float[3]; acc[idx[i]] = d; }
                        // Deltas are weighted and summed per vertex. For example, x deltas 2
                        // (weight 0.5) and 1 (weight 1.0) on the same vertex give 2.
                        for (int c = 0; c < 3; c++) d[c] += (float)(br.ReadSingle() * wt.Value);
                    }
                }
            }
            // Expressions whose sources are all missing or empty add nothing.
            if (acc.Count == 0) continue;
            string nm = "vrm_" + kv.Key;
            // An existing "vrm_" name is kept unchanged, so running this again adds no duplicates.
            if (names.Contains(nm)) continue;                       // già presente (riletturra)
            // Indices are written in ascending order. Each index's three deltas follow in the same
            // order.
            var idxList = new List<int>(acc.Keys); idxList.Sort();
            var dList = new List<float>();
            foreach (int i in idxList) dList.AddRange(acc[i]);
            names.Add(nm); datas.Add(EncodeMorph(idxList.ToArray(), dList.ToArray())); added++;
        }
        if (added > 0) { o.MorphNames = names.ToArray(); o.MorphData = datas.ToArray(); }
        return added;
    }

    // ---- morf di superficie: decodifica e fusione con i pesi ----
    class MorphSet {
        public Dictionary<string, int> Index = new Dictionary<string, int>();
        public int[][] Idx; public float[][] D;
    }
    /// <summary>
    /// The key is the array reference, not its contents. Any change to morph data must assign a new
    /// MorphData array rather than write into the existing one.
    /// </summary>
    static System.Runtime.CompilerServices.ConditionalWeakTable<string[], MorphSet> morphCache =
        new System.Runtime.CompilerServices.ConditionalWeakTable<string[], MorphSet>();
    static MorphSet GetMorphSet(SceneObject o) {
        MorphSet set;
        if (morphCache.TryGetValue(o.MorphData, out set)) return set;
        set = new MorphSet();
        // Only as many morphs as the shorter of the two arrays are read.
        int n = Math.Min(o.MorphNames.Length, o.MorphData.Length);
        set.Idx = new int[n][]; set.D = new float[n][];
        for (int i = 0; i < n; i++) {
            // With duplicate names, the later entry wins in Index.
            set.Index[o.MorphNames[i]] = i;
            var ds = new System.IO.Compression.DeflateStream(
                new System.IO.MemoryStream(Convert.FromBase64String(o.MorphData[i])), System.IO.Compression.CompressionMode.Decompress);
            using (ds)
            using (var br = new System.IO.BinaryReader(ds)) {
                int k = br.ReadInt32();
                // D holds three floats (x, y, z) per index.
                set.Idx[i] = new int[k]; set.D[i] = new float[k * 3];
                for (int a = 0; a < k; a++) set.Idx[i][a] = br.ReadInt32();
                for (int a = 0; a < k * 3; a++) set.D[i][a] = br.ReadSingle();
            }
        }
        morphCache.Add(o.MorphData, set);
        return set;
    }

    // Aggiunge (o sostituisce) un morf di superficie dall'array «base» coordinate base e
    // «edited» pari: zero spostamenti vengono scartati (file più leggero). Restituisce true se creato.
    public static bool AddMorph(SceneObject o, string name, double[] basePos, double[] editedPos) {
        if (basePos == null || editedPos == null || basePos.Length != editedPos.Length) return false;
        var idx = new List<int>(); var d = new List<float>();
        int nv = basePos.Length / 3;
        for (int v = 0; v < nv; v++) {
            double dx = editedPos[v*3] - basePos[v*3], dy = editedPos[v*3+1] - basePos[v*3+1], dz = editedPos[v*3+2] - basePos[v*3+2];
            // Displacements shorter than 1e-7 (squared length below 1e-14) are dropped.
            if (dx*dx + dy*dy + dz*dz < 1e-14) continue;            // trascurabile
            idx.Add(v); d.Add((float)dx); d.Add((float)dy); d.Add((float)dz);
        }
        if (idx.Count == 0) return false;
        var names = new List<string>(o.MorphNames ?? new string[0]);
        var datas = new List<string>(o.MorphData  ?? new string[0]);
        while (datas.Count < names.Count) datas.Add("");
        var enc = EncodeMorph(idx.ToArray(), d.ToArray());
        int k = names.IndexOf(name);
        // An existing name keeps its position and only its data changes.
        if (k >= 0) datas[k] = enc; else { names.Add(name); datas.Add(enc); }
        o.MorphNames = names.ToArray(); o.MorphData = datas.ToArray();
        return true;
    }
    public static bool RemoveMorph(SceneObject o, string name) {
        if (!HasMorphs(o)) return false;
        var names = new List<string>(o.MorphNames); var datas = new List<string>(o.MorphData);
        int k = names.IndexOf(name); if (k < 0) return false;
        names.RemoveAt(k); datas.RemoveAt(k);
        // When the last morph is removed, both arrays become null and HasMorphs becomes false.
        o.MorphNames = names.Count > 0 ? names.ToArray() : null;
        o.MorphData  = names.Count > 0 ? datas.ToArray() : null;
        return true;
    }
    public static bool RenameMorph(SceneObject o, string name, string nn) {
        if (!HasMorphs(o)) return false;
        int k = Array.IndexOf(o.MorphNames, name); if (k < 0) return false;
        // A new array is assigned instead of writing into the shared one. MorphData gets a new
        // array too, so the shape cache keyed by it is rebuilt under the new name.
        var names = (string[])o.MorphNames.Clone(); names[k] = nn; o.MorphNames = names; o.MorphData = (string[])o.MorphData.Clone();
        return true;
    }
    public static bool MorphDeltas(SceneObject o, string name, out int[] idx, out float[] d) {
        idx = null; d = null;
        if (!HasMorphs(o)) return false;
        var set = GetMorphSet(o);
        int k;
        if (!set.Index.TryGetValue(name, out k)) return false;
        // These are the cached arrays. Callers must not modify them.
        idx = set.Idx[k]; d = set.D[k];
        return true;
    }
    public static bool HasMorphs(SceneObject o) {
        return o.MorphNames != null && o.MorphData != null && o.MorphNames.Length > 0 && o.MorphData.Length > 0;
    }
    static double[] MorphedRest(SceneData sc, SceneObject o) {
        // When nothing applies, RestMV itself is returned, not a copy. Callers clone it before
        // storing.
        if (!HasMorphs(o) || sc.MorphWeights.Count == 0) return o.RestMV;
        var set = GetMorphSet(o);
        double[] m = null;
        foreach (var w in sc.MorphWeights) {
            // Weights below 1e-4 in magnitude are skipped. RestMV is copied lazily, only once a
            // morph actually applies.
            if (Math.Abs(w.W) < 1e-4) continue;
            int k;
            if (!set.Index.TryGetValue(w.Name, out k)) continue;
            if (m == null) m = (double[])o.RestMV.Clone();
            var idx = set.Idx[k]; var d = set.D[k];
            for (int i = 0; i < idx.Length; i++) {
                int v = idx[i] * 3;
                // Indices beyond the mesh are ignored.
                if (v + 2 >= m.Length) continue;
                m[v]   += w.W * d[i*3];
                m[v+1] += w.W * d[i*3+1];
                m[v+2] += w.W * d[i*3+2];
            }
        }
        return m ?? o.RestMV;
    }
    public static List<string> MorphNamesOf(SceneData sc) {     // nomi unici (ordine di prima apparizione)
        var r = new List<string>(); var seen = new HashSet<string>();
        foreach (var o in sc.Objects) if (HasMorphs(o))
            foreach (var nm in o.MorphNames) if (seen.Add(nm)) r.Add(nm);
        return r;
    }

    // Skinning + animazione morf di superficie.
    // Base della deformazione = rest-space model vertex + delta dei morf coi pesi correnti
    // (gli oggetti senza scheletro ottengono la base in MV, così tutta l'app mostra i morf).
    public static void Skin(SceneData sc) {
        foreach (var o in sc.Objects) {
            // Unrigged objects with morphs get MV set to the morphed rest shape. Rigged objects
            // are handled in the skinning loop below.
            if (IsRigged(o) || !HasMorphs(o) || o.RestMV == null || o.MV == null
                || o.RestMV.Length != o.MV.Length) continue;
            o.MV = (double[])MorphedRest(sc, o).Clone();
        }
        if (sc.Bones.Count == 0) return;
        var wp = Worlds(sc.Bones, true); var wr = Worlds(sc.Bones, false);
        var M = new double[wp.Length][];
        // Posed world times inverse rest world moves a rest-space vertex into the bone frame and
        // then out to the posed pose. An unposed bone gives the identity.
        for (int i = 0; i < M.Length; i++) M[i] = Mul(wp[i], InvAffine(wr[i]));
        foreach (var o in sc.Objects) {
            if (!IsRigged(o)) continue;
            int nv = o.MV.Length/3;
            var mv = new double[o.MV.Length];
            var B = MorphedRest(sc, o);
            for (int i = 0; i < nv; i++) {
                double x = B[i*3], y = B[i*3+1], z = B[i*3+2];
                double ox = 0, oy = 0, oz = 0, wsum = 0;
                for (int k = 0; k < 4; k++) {
                    // Non-positive weights and joint indices outside the bone list are ignored.
                    double w = o.SkW[i*4+k]; if (w <= 0) continue;
                    int j = o.SkJ[i*4+k];
                    if (j < 0 || j >= M.Length) continue;
                    var m = M[j];
                    ox += w*(m[0]*x + m[4]*y + m[8]*z  + m[12]);
                    oy += w*(m[1]*x + m[5]*y + m[9]*z  + m[13]);
                    oz += w*(m[2]*x + m[6]*y + m[10]*z + m[14]);
                    wsum += w;
                }
                // Dividing by the weight sum means weights need not add up to 1. For example, two
                // weights of 0.3 each contribute half. A vertex with no valid weight keeps its
                // morphed rest position.
                if (wsum > 1e-9) { mv[i*3]=ox/wsum; mv[i*3+1]=oy/wsum; mv[i*3+2]=oz/wsum; }
                else { mv[i*3]=x; mv[i*3+1]=y; mv[i*3+2]=z; }
            }
            o.MV = mv;
        }
    }
    // Torna alla posa di riposo
    public static void ResetPose(SceneData sc) {
        foreach (var b in sc.Bones) { b.PoseT = new double[3]; b.PoseR = new double[]{0,0,0,1}; b.PoseS = 1; }
        Skin(sc);
    }
    public static void ResetBone(SceneData sc, int i) {
        if (i < 0 || i >= sc.Bones.Count) return;
        var b = sc.Bones[i]; b.PoseT = new double[3]; b.PoseR = new double[]{0,0,0,1}; b.PoseS = 1;
        Skin(sc);
    }
    // Promuove la posa attuale a nuova posa di riposo (le deformazioni diventano «permanenti»
    // per l'app: si svolgono rispetto alla nuova posa base).
    public static void BakePose(SceneData sc) {
        // The current MV becomes the new rest shape. Skin must already reflect the current pose.
        // The weighted morph deltas are taken back out of it, so the next skin adds them once.
        foreach (var o in sc.Objects) if (IsRigged(o)) {
            double[] m = MorphedRest(sc, o), r = (double[])o.MV.Clone();
            if (m != o.RestMV) for (int i = 0; i < r.Length; i++) r[i] -= m[i] - o.RestMV[i];
            o.RestMV = r;
        }
        foreach (var b in sc.Bones) {
            b.RestT = new double[]{ b.RestT[0]+b.PoseT[0], b.RestT[1]+b.PoseT[1], b.RestT[2]+b.PoseT[2] };
            // Renormalized to stop drift accumulating over repeated bakes.
            b.RestR = QNorm(QMul(b.RestR, b.PoseR));
            b.RestS = new double[]{ b.RestS[0]*b.PoseS, b.RestS[1]*b.PoseS, b.RestS[2]*b.PoseS };
            b.PoseT = new double[3]; b.PoseR = new double[]{0,0,0,1}; b.PoseS = 1;
        }
    }

    public static int Depth(List<Bone> bones, int i) {
        // profondità nella gerarchia, con tetto anti-ciclo
        int d = 0;
        // Counts parent hops, capped at 200 in case of a parent cycle.
        while (i >= 0 && i < bones.Count && bones[i].Parent >= 0 && d < 200) { i = bones[i].Parent; d++; }
        return d;
    }
}
