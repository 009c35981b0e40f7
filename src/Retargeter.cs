using System;
using System.Collections.Generic;

/// <summary>
/// Applica il [Pose] della cattura sullo scheletro della scena (pose-delta: posa = base * delta),
/// risolvendo per segmenti capsula [MOCAP EMPIRICO + IK ANALITICO]: ogni osso punta verso il proprio
/// PROSSIMO osso con lo stesso vettore del riposo. Le braccia vengono prima risolte con IK analitico
/// (lunghezze reali) e solo dopo tutti i segmenti vanno in ordine gerarchico (dal padre).
/// </summary>
public class Retargeter {
    SceneData scene;
    List<int> order = new List<int>();                    // ossa in ordine gerarchico (padre prima)
    Dictionary<string, int> byName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    List<Seg> segs = new List<Seg>();
    double[][] restW;                   // world del riposo
    double[][] restRot;                 // rotazione world del riposo per osso
    V3[] restPos;                       // posizione world del riposo per osso
    int iRoot = -1; double restFootMin; double groundOff = 0;
    public bool GroundFeet = true;      // a terra sempre
    int[] footBones = new int[0];
    public string Info = "";

    // Visibilita minima per accettare un END-POINT del segmento; sotto soglia l'osso resta al riposo
    // (MediaPipe tiene il last-known con visibilita bassa: usarlo sposterebbe l'osso a caso).
    public double BodyVisibleMin = 0.45;

    class Seg {
        public string Bone, Child; public int A, B, B2 = -1;
        public int BoneIndex = -1, ChildIndex = -1;             // indici gia calcolati in Bind (niente lookup da stringhe nel loop caldo)
        public V3 RestDir; public bool Seen;
    }

    // OSSA DELLE DITA: ossa vere dello scheletro (Mixamo/CC), NON morph-target. La mano e un corpo rigido,
    // la posa si calcola nella base POLSO, e ogni falange punta verso la propria successiva;
    // l'ultima falange prende la direzione dal proprio padre.
    int iPelvis = -1, iWaist = -1, iSpine1 = -1, iSpine2 = -1, iHead = -1;   // ossa del torso
    int iThighL = -1, iThighR = -1, iUpL = -1, iUpR = -1;
    // MANI: base canonica del riposo per lato (polso->medio, indice->mignolo)
    // piu le ossa delle dita ordinate per (dito,falange) per l'applicazione.
    int[] iHandB = { -1, -1 }; V3[] restHandF = new V3[2]; V3[] restHandS = new V3[2]; bool[] handOk = new bool[2];
    OneEuro[] handFilter = new OneEuro[2 * 21 * 3];  // una istanza per coordinata dei 21 landmark di ciascuna mano
    class FSeg { public int BoneIndex, Hand, A, B; public V3 RestDir; }
    List<FSeg> fsegs = new List<FSeg>();
    HashSet<int> fingerBones = new HashSet<int>();
    int iHip = -1, iNeck1 = -1, iNeck2 = -1, iClavL = -1, iClavR = -1;
    double[] shBase = new double[4]; bool shInit = false;
    double[] restChestQ, restPelvisQ;                 // base torso del riposo: chest = spalle-bacino, pelvis = anche
    double[][] smooth;                               // ultime rotazioni world smussate per osso
    // FILTRO 1-EURO per landmark (solo nel retarget): lega l'esitazione alla velocita,
    // lento al fermo (niente tremolio) e reattivo sul movimento (niente effetto "sott'acqua").
    OneEuro[] bodyFilter = new OneEuro[33 * 3];      // una istanza per coordinata di ciascuno dei 33 landmark (indice = landmark*3+c)
    double[] lastWorld = new double[33 * 3];
    Dictionary<string, double> morphSmooth = new Dictionary<string, double>();
    float[] neutralBlend;                            // neutro auto-calibrabile per blendshape (null = non calibrato)
    static readonly string[][] Map = {              // per ogni blendshape universale la lista dei morph equivalenti
        new[]{"browDownLeft","Brow_Drop_L","Fcl_BRW_Angry"},  new[]{"browDownRight","Brow_Drop_R"},
        new[]{"browInnerUp","Brow_Raise_Inner_L","Brow_Raise_Inner_R","Fcl_BRW_Surprised"},  new[]{"browOuterUpLeft","Brow_Raise_Outer_L"},  new[]{"browOuterUpRight","Brow_Raise_Outer_R"},
        new[]{"cheekPuff","Cheek_Puff_L","Cheek_Puff_R"},
        new[]{"cheekSquintLeft","Cheek_Raise_L"},  new[]{"cheekSquintRight","Cheek_Raise_R"},
        new[]{"eyeBlinkLeft","Eye_Blink_L","Fcl_EYE_Close_L"},  new[]{"eyeBlinkRight","Eye_Blink_R","Fcl_EYE_Close_R"},
        new[]{"eyeLookDownLeft","Eye_L_Look_Down"},  new[]{"eyeLookDownRight","Eye_R_Look_Down"},  new[]{"eyeLookInLeft","Eye_L_Look_R"},  new[]{"eyeLookInRight","Eye_R_Look_L"},
        new[]{"eyeLookOutLeft","Eye_L_Look_L"},  new[]{"eyeLookOutRight","Eye_R_Look_R"},  new[]{"eyeLookUpLeft","Eye_L_Look_Up"},  new[]{"eyeLookUpRight","Eye_R_Look_Up"},
        new[]{"eyeSquintLeft","Eye_Squint_L"},  new[]{"eyeSquintRight","Eye_Squint_R"},  new[]{"eyeWideLeft","Eye_Wide_L","Fcl_EYE_Surprised"},  new[]{"eyeWideRight","Eye_Wide_R"},
        new[]{"jawForward","Jaw_Forward"},  new[]{"jawLeft","Jaw_L"},  new[]{"jawRight","Jaw_R"},  new[]{"jawOpen","Jaw_Open","Fcl_MTH_A"},
        new[]{"mouthClose","Mouth_Close"},  new[]{"mouthDimpleLeft","Mouth_Dimple_L"},  new[]{"mouthDimpleRight","Mouth_Dimple_R"},
        new[]{"mouthFrownLeft","Mouth_Frown_L","Fcl_MTH_Sorrow"},  new[]{"mouthFrownRight","Mouth_Frown_R"},  new[]{"mouthFunnel","Mouth_Funnel","Fcl_MTH_O"},
        new[]{"mouthLeft","Mouth_L"},  new[]{"mouthRight","Mouth_R"},  new[]{"mouthLowerDownLeft","Mouth_Down_Lower_L"},  new[]{"mouthLowerDownRight","Mouth_Down_Lower_R"},
        new[]{"mouthPressLeft","Mouth_Press_L"},  new[]{"mouthPressRight","Mouth_Press_R"},  new[]{"mouthPucker","Mouth_Pucker","Fcl_MTH_U"},
        new[]{"mouthRollLower","Mouth_Roll_In_Lower"},  new[]{"mouthRollUpper","Mouth_Roll_In_Upper"},  new[]{"mouthShrugLower","Mouth_Shrug_Lower"},  new[]{"mouthShrugUpper","Mouth_Shrug_Upper"},
        new[]{"mouthSmileLeft","Mouth_Smile_L","Fcl_MTH_Joy"},  new[]{"mouthSmileRight","Mouth_Smile_R"},  new[]{"mouthStretchLeft","Mouth_Stretch_L"},
        new[]{"mouthStretchRight","Mouth_Stretch_R"},  new[]{"mouthUpperUpLeft","Mouth_Up_Upper_L"},  new[]{"mouthUpperUpRight","Mouth_Up_Upper_R"},
        new[]{"noseSneerLeft","Nose_Sneer_L"},  new[]{"noseSneerRight","Nose_Sneer_R"}
    };
    public bool Bound { get; private set; }

    public bool Bind(SceneData sc, SceneObject sel) {
        scene = sc; Bound = false; order.Clear(); byName.Clear(); segs.Clear();
        var bones = sc.Bones;
        if (bones.Count == 0) { Info = "La scena non ha uno scheletro."; return false; }
        int rootAnchor = 0;
        if (sel != null && Rig.IsRigged(sel)) { int skr = sel.SkJ[0]; if (skr >= 0 && skr < bones.Count) rootAnchor = skr; }
        // The 500-step cap stops a parent cycle from hanging the walk to the top ancestor.
        int iTop = rootAnchor, hops = 0; while (bones[iTop].Parent >= 0 && hops++ < 500) iTop = bones[iTop].Parent;
        var compSet = new List<int>();
        // compSet holds only bones sharing that top ancestor, so other skeletons in the scene are
        // ignored.
        for (int i = 0; i < bones.Count; i++) { int k = i, h = 0; while (bones[k].Parent >= 0 && h++ < 500) k = bones[k].Parent; if (k == iTop) compSet.Add(i); }
        var visited = new HashSet<int>(); var q = new Queue<int>(); q.Enqueue(iTop);
        var kids = new Dictionary<int, List<int>>();
        foreach (var i in compSet) { int p = bones[i].Parent; if (p < 0) continue; List<int> kc; if (!kids.TryGetValue(p, out kc)) { kc = new List<int>(); kids[p] = kc; } kc.Add(i); }
        while (q.Count > 0) {
            // Breadth-first from the root gives the parent-before-child order that Pose relies on;
            // visited drops repeats.
            int i = q.Dequeue(); if (!visited.Add(i)) continue; order.Add(i);
            List<int> kc; if (kids.TryGetValue(i, out kc)) foreach (var c in kc) q.Enqueue(c);
        }
        foreach (var i in compSet) byName[bones[i].Name] = i;
        // Canonical aliases are added only if not already taken, so real bone names win.
        foreach (var i in compSet) { var cn = AnimIO.CanonicalName(bones[i].Name); if (cn != null && !byName.ContainsKey(cn)) byName[cn] = i; }
        if (!byName.ContainsKey("Pelvis") && byName.ContainsKey("Hip")) byName["Pelvis"] = byName["Hip"];
        restW = Rig.Worlds(bones, false);
        restRot = new double[bones.Count][];
        restPos = new V3[bones.Count];
        for (int i = 0; i < bones.Count; i++) { double[] t, r, s; Rig.Decompose(restW[i], out t, out r, out s); restRot[i] = r; restPos[i] = new V3(restW[i][12], restW[i][13], restW[i][14]); }
        smooth = new double[bones.Count][];
        iRoot = iTop; groundOff = 0;
        Func<string, int> find = n => { int v2; return byName.TryGetValue(n, out v2) ? v2 : -1; };
        iPelvis = find("Pelvis"); iWaist = find("Waist"); iSpine1 = find("Spine01"); iSpine2 = find("Spine02"); iHead = find("Head");
        iThighL = find("L_Thigh"); iThighR = find("R_Thigh"); iUpL = find("L_Upperarm"); iUpR = find("R_Upperarm"); iHip = find("Hip");
        iClavL = find("L_Clavicle"); iClavR = find("R_Clavicle");
        shInit = false;
        // Only these bones are required; Waist, spines, neck and clavicles are optional and
        // checked for >= 0 where used.
        if (iHead < 0 || iUpL < 0 || iUpR < 0 || iThighL < 0 || iThighR < 0 || iPelvis < 0) { Info = "Questo scheletro non ha le ossa attese (testa, braccia, cosce, bacino): la cattura funziona con rig tipo Character Creator / Mixamo."; return false; }
        foreach (var sd in new[] { "L_", "R_" }) {
            bool L = sd == "L_";
            AddSeg(sd + "Upperarm", sd + "Forearm", L ? 11 : 12, L ? 13 : 14);
            AddSeg(sd + "Forearm", sd + "Hand", L ? 13 : 14, L ? 15 : 16);
            AddSeg(sd + "Hand", sd + "Mid1", L ? 15 : 16, L ? 19 : 20, L ? 17 : 18);
            AddSeg(sd + "Thigh", sd + "Calf", L ? 23 : 24, L ? 25 : 26);
            AddSeg(sd + "Calf", sd + "Foot", L ? 25 : 26, L ? 27 : 28);
            AddSeg(sd + "Foot", sd + "ToeBase", L ? 27 : 28, L ? 31 : 32);
        }
        fsegs.Clear(); fingerBones.Clear();
        foreach (var sd in new[] { "L_", "R_" }) {
            int hand = sd == "L_" ? 0 : 1; string pfx = sd;
            iHandB[hand] = -1;
            int hi; if (!byName.TryGetValue(pfx + "Hand", out hi)) continue;
            iHandB[hand] = hi;
            int mid1, idx1, pin1, mm;
            if (byName.TryGetValue(pfx + "Mid1", out mid1) && byName.TryGetValue(pfx + "Index1", out idx1) && byName.TryGetValue(pfx + "Pinky1", out pin1)) {
                restHandF[hand] = restPos[mid1] - restPos[hi];
                restHandS[hand] = restPos[idx1] - restPos[pin1];
            } else { iHandB[hand] = -1; }
            string[] fingers = { "Thumb", "Index", "Mid", "Ring", "Pinky" };
            int[] BASE = { 1, 5, 9, 13, 17 };
            for (int fgr = 0; fgr < 5; fgr++) {
                for (int j = 1; j <= 3; j++) {
                    int ji; if (!byName.TryGetValue(pfx + fingers[fgr] + j, out ji)) continue;
                    // The last phalanx, or one without a next bone, takes its direction from its
                    // parent.
                    V3 rd; if (j < 3 && byName.TryGetValue(pfx + fingers[fgr] + (j + 1), out mm)) rd = restPos[mm] - restPos[ji];
                    else { int p = scene.Bones[ji].Parent; if (p < 0) continue; rd = restPos[ji] - restPos[p]; }
                    if (rd.Dot(rd) < 1e-14) continue;
                    // Landmarks follow BASE plus the phalanx: Index2 (BASE 5, j 2) aims from 6 to
                    // 7.
                    fsegs.Add(new FSeg{ BoneIndex = ji, Hand = hand, A = BASE[fgr] + j - 1, B = BASE[fgr] + j, RestDir = rd.Unit() });
                    fingerBones.Add(ji);
                }
            }
        }
        for (int i = 0; i < handFilter.Length; i++) handFilter[i] = new OneEuro(1.5, 0.10);
        iNeck1 = find("NeckTwist01"); iNeck2 = find("NeckTwist02");
        // base torso del riposo: X = da spalla (o anca) dx a sx, su = dal bacino al centro delle spalle
        V3 restMid = Norm(Mid(restPos[iUpL], restPos[iUpR]) - restPos[iPelvis]);
        restChestQ = FrameQ(Norm(restPos[iUpL] - restPos[iUpR]), restMid);
        restPelvisQ = FrameQ(Norm(restPos[iThighL] - restPos[iThighR]), restMid);
        var fl = new List<int>(); foreach (var n in new[] { "L_Foot", "R_Foot", "L_ToeBase", "R_ToeBase" }) { int fi; if (byName.TryGetValue(n, out fi)) fl.Add(fi); }
        footBones = fl.ToArray();
        // The lowest rest foot height is the floor reference that Ground compares against.
        restFootMin = double.MaxValue; foreach (var f in footBones) restFootMin = Math.Min(restFootMin, restW[f][13]);
        if (footBones.Length == 0) restFootMin = 0;
        for (int i = 0; i < bodyFilter.Length; i++) bodyFilter[i] = new OneEuro(1.2, 0.08);
        Bound = true; Info = "Scheletro collegato (" + compSet.Count + " ossa).";
        return true;
    }
    void AddSeg(string bone, string child, int a, int b, int b2 = -1) {
        int bi, ci; if (!byName.TryGetValue(bone, out bi) || !byName.TryGetValue(child, out ci)) return;
        V3 d = restPos[ci] - restPos[bi]; if (d.Dot(d) < 1e-14) return;
        segs.Add(new Seg{ Bone = bone, Child = child, BoneIndex = bi, ChildIndex = ci, A = a, B = b, B2 = b2, RestDir = d.Unit() });
    }

    static V3 Mid(V3 a, V3 b) { return (a + b) * 0.5; }
    static V3 Norm(V3 v) { return v.Unit(); }
    /// <summary>Rotazione del frame con X verso 'x' (reso ortogonale a 'up'), Y lungo 'up' e Z = X x Y.</summary>
    static double[] FrameQ(V3 x, V3 up) {
        // up is taken as already unit length; only x is orthogonalized.
        V3 X = (x - up * x.Dot(up)).Unit(), Y = up, Z = X.Cross(Y).Unit();
        double[] m = { X.X,X.Y,X.Z,0, Y.X,Y.Y,Y.Z,0, Z.X,Z.Y,Z.Z,0, 0,0,0,1 };
        double[] t, q, s; Rig.Decompose(m, out t, out q, out s); return q;
    }
    /// <summary>
    /// Landmark Y and Z are negated into the scene frame here; anything written back into a
    /// landmark array must undo this flip.
    /// </summary>
    static V3 W(double[] w, int i) { return new V3(w[i * 3], -w[i * 3 + 1], -w[i * 3 + 2]); }
    public void ApplyBody(PoseResult pr, double dt) { ApplyBody(pr, null, dt); }
private static V3 WH(double[] w, int i) { return new V3(w[i * 3], -w[i * 3 + 1], -w[i * 3 + 2]); }
static double[] TriadQ(V3 f, V3 s) {
    if (f.Dot(f) < 1e-14) return null;
    V3 X = f.Unit(), z = X.Cross(s); if (z.Dot(z) < 1e-14) return null;
    V3 Z = z.Unit(), Y = Z.Cross(X);
    double[] m = { X.X, X.Y, X.Z, 0, Y.X, Y.Y, Y.Z, 0, Z.X, Z.Y, Z.Z, 0, 0, 0, 0, 1 };
    double[] t2, r, k2; Rig.Decompose(m, out t2, out r, out k2); return r;
}
    /// <summary>Pose-delta del corpo (torso, spalle, braccia, gambe, mani opzionali) + appoggio a terra.</summary>
    public void ApplyBody(PoseResult pr, HandResult[] hands, double dt) {
        if (!Bound || pr == null || !pr.Ok) return;
        var bones = scene.Bones;
        // SMOOTHING 1-EURO per landmark PRIMA di torso/IK: il parser NON smussa. Visibilita NON toccata dal filtro:
        // sono le soglie (BodyVisibleMin) a decidere quali ossa guidare.
        var sm = new double[33 * 3];
        for (int i = 0; i < 33 * 3; i++) sm[i] = bodyFilter[i].Filter(pr.World[i], dt);
        var pd = new double[bones.Count][];                                 // rotazione desiderata per osso (null = non guidato)
        // TORSO (Pelvis/Waist/Spine01/Spine02): funziona se le spalle sono VISIBILI, anche senza
        // bacino visibile — se l'anca non si vede il bacino resta al riposo.
        bool shoOk = pr.Vis[11] > BodyVisibleMin && pr.Vis[12] > BodyVisibleMin;
        // hipOk implies shoOk and uses a fixed 0.5 threshold.
        bool hipOk = shoOk && pr.Vis[23] > 0.5 && pr.Vis[24] > 0.5;
        bool chestOk = shoOk;
        V3 up = new V3(0, 1, 0);
        // The pelvis defaults to identity, so with hips unseen it is still driven but held at its
        // rest world rotation; chestQ stays null unless the shoulders are seen, and shrug depends
        // on that.
        double[] pelvisQ = Rig.QId, chestQ = null;
        if (shoOk) {
            V3 hipC = Mid(W(sm, 23), W(sm, 24)), shC = Mid(W(sm, 11), W(sm, 12));
            V3 right = Norm(W(sm, 11) - W(sm, 12));                         // destra (R - L) del soggetto nel frame della scena
            V3 torsoRaw = shC - hipC;
            V3 torso = torsoRaw - right * torsoRaw.Dot(right);            // asse del busto ortogonale a right
            // Straightening only runs when the torso axis is within 60 degrees of vertical (dot
            // with up above 0.5), so lying or bent-over poses keep their raw tilt.
            if (hipOk && torso.Dot(torso) > 1e-6 && torso.Unit().Dot(up) > 0.5) { // busto quasi verticale: raddrizza tutti i landmark attorno al bacino
                V3 f0 = torso.Unit(), u0 = new V3(0, 1, 0);
                // The target is world up with its shoulder-line component removed, so the
                // correction pivots about the shoulder line and leaves that line's direction
                // unchanged.
                var dq = Rig.QFromTo(f0, (u0 - right * u0.Dot(right)).Unit());
                // Points go back into sm with Y and Z negated again, because W flips them on every
                // read; skipping the negation would mirror the straightened pose on the next
                // lookup.
                for (int i = 0; i < 33; i++) { V3 v = hipC + Rig.QRot(dq, W(sm, i) - hipC); sm[i * 3] = v.X; sm[i * 3 + 1] = -v.Y; sm[i * 3 + 2] = -v.Z; }
            }
            V3 ax = new V3(0, 1, 0); double[] qc = FrameQ(Norm(W(sm, 11) - W(sm, 12)), ax);   // CHEST: asse delle spalle
            // Delta equals current frame times inverse rest frame, so a subject standing like the
            // rest pose yields identity and bones keep restRot.
            chestQ = Rig.QNorm(Rig.QMul(qc, Rig.QInv(restChestQ)));
            if (hipOk) { var qp = FrameQ(Norm(W(sm, 23) - W(sm, 24)), ax); pelvisQ = Rig.QNorm(Rig.QMul(qp, Rig.QInv(restPelvisQ))); }
            // catena torso: Pelvis->Waist->Spine01->Spine02 distribuisce la rotazione su 4 vertebre
            pd[iPelvis] = Rig.QMul(pelvisQ, restRot[iPelvis]);
            // Twist spreads evenly along the spine: with the pelvis at rest and the chest turned
            // 30 degrees, Waist gets 10, Spine01 20 and Spine02 the full 30.
            if (iWaist >= 0) pd[iWaist] = Rig.QMul(Slerp(pelvisQ, chestQ, 1.0 / 3), restRot[iWaist]);
            if (iSpine1 >= 0) pd[iSpine1] = Rig.QMul(Slerp(pelvisQ, chestQ, 2.0 / 3), restRot[iSpine1]);
            if (iSpine2 >= 0) pd[iSpine2] = Rig.QMul(chestQ, restRot[iSpine2]);
        }
        // SPALLE: ogni clavicola segue lo spostamento della propria spalla (su/avanti) rispetto a una baseline
        // che la insegue lentamente, nel frame del chest.
        bool shCanShrug = chestOk && (iClavL >= 0 || iClavR >= 0);
        if (shCanShrug) {
            V3 hipC = Mid(W(sm, 23), W(sm, 24)); V3 shL = W(sm, 11), shR = W(sm, 12);
            // Frame di riferimento: ax = su (verticale), bf = destra orizzontale delle spalle, bx = bf x ax.
            V3 ax = new V3(0, 1, 0), rt = Norm(shL - shR);
            V3 bf = Norm(rt - ax * rt.Dot(ax)); V3 bx = bf.Cross(ax).Unit();
            double baseWd = 0.05;
            // halfW is floored at 0.05 so lim is never zero when the shoulders overlap in the
            // capture.
            double halfW = Math.Max(baseWd, (shL - shR).Dot(bf) * 0.5);
            // Posizione di ciascuna spalla rispetto al bacino (su, avanti); la baseline la segue con costante di 4 s.
            var segP = new double[] { ((shL - hipC).Dot(ax)), ((shL - hipC).Dot(bx)), ((shR - hipC).Dot(ax)), ((shR - hipC).Dot(bx)) };
            // The first frame seeds the baseline, so offsets start at zero; ResetAll clears shInit
            // to reseed.
            if (!shInit) { for (int k = 0; k < 4; k++) shBase[k] = segP[k]; shInit = true; }
            else { double a = 1.0 - Math.Exp(-dt / 4.0); for (int k = 0; k < 4; k++) shBase[k] += (segP[k] - shBase[k]) * a; }
            for (int side = 0; side < 2; side++) {
                int cb = side == 0 ? iClavL : iClavR;
                if (cb < 0) continue;
                int ub = side == 0 ? iUpL : iUpR;
                double uz = segP[side * 2] - shBase[side * 2], uy = segP[side * 2 + 1] - shBase[side * 2 + 1];   // offset dalla baseline
                V3 restD = restPos[ub] - restPos[cb]; if (restD.Dot(restD) < 1e-14) continue; restD = restD.Unit();
                double[] srcWq = Rig.QMul(chestQ, restRot[cb]); V3 srcDir = Rig.QRot(chestQ, restD);
                // Target = direzione di riposo (ruotata col chest) spostata dall'offset, limitato a ±0.9 della leva.
                double lim = 0.75 * halfW;
                // The offset is amplified by 1.4 and clamped to 0.9 of the lever. With halfW 0.2,
                // lim is 0.15 and the clamp is 0.135, so an up offset of 0.05 becomes 0.07.
                double sx = Math.Max(-0.9 * lim, Math.Min(0.9 * lim, uz * 1.4)), sy = Math.Max(-0.9 * lim, Math.Min(0.9 * lim, uy * 1.4));
                V3 tgt = srcDir * lim + ax * sx + bx * sy;
                // The correction is applied over the chest-rotated rest, so a zero offset leaves
                // the clavicle simply following the chest.
                pd[cb] = Rig.QMul(Rig.QFromTo(srcDir, tgt.Unit()), srcWq);
            }
        }
        var claimed = new HashSet<int>();
        if (shoOk) {
            // BRACCIA con gomito NON visibile (spalla e polso visibili): IK analitico a due ossa con le lunghezze del riposo
            for (int side = 0; side < 2; side++) {
                string sd = side == 0 ? "L_" : "R_";
                int si = 11 + side, ei = 13 + side, wi = 15 + side;   // spalla / gomito / polso
                int iUpA = side == 0 ? iUpL : iUpR;
                int iFore, iHand;
                if (!byName.TryGetValue(sd + "Forearm", out iFore) || !byName.TryGetValue(sd + "Hand", out iHand)) continue;
                bool shoVis = pr.Vis[si] > BodyVisibleMin;
                bool wristVis = pr.Vis[wi] > BodyVisibleMin;
                bool elbowVis = pr.Vis[ei] > BodyVisibleMin;
                // IK runs only when the elbow is NOT visible; with a visible elbow the arm falls
                // through to the per-segment loop below.
                if (!shoVis || !wristVis || elbowVis) continue;
                double len = Math.Sqrt((restPos[iFore] - restPos[iUpA]).Dot(restPos[iFore] - restPos[iUpA]));
                double fl = Math.Sqrt((restPos[iHand] - restPos[iFore]).Dot(restPos[iHand] - restPos[iFore]));
                double bw = Math.Max(0.05, Math.Sqrt((W(sm, 11) - W(sm, 12)).Dot(W(sm, 11) - W(sm, 12))));
                double bwrest = Math.Sqrt((restPos[iUpL] - restPos[iUpR]).Dot(restPos[iUpL] - restPos[iUpR]));
                // Captured shoulder-to-wrist distance is rescaled by rest shoulder width over
                // captured width to match the rig's units; the 0.05 floor avoids dividing by a
                // collapsed width.
                V3 s = (W(sm, wi) - W(sm, si)) * (bwrest / bw);
                double ss = Math.Sqrt(s.Dot(s));
                if (ss < 1e-6 || len < 1e-6 || fl < 1e-6) continue;
                // Reach is capped at 98.5% of the full arm so the triangle never flattens and hs
                // stays above zero.
                ss = Math.Min(ss, (len + fl) * 0.985);
                s = s.Unit() * ss;
                double sgn = side == 0 ? 1 : -1;
                // The pole hint points mostly down and is mirrored per side by sgn. It is made
                // orthogonal to s, falling back to +Z when parallel.
                V3 pole = new V3(sgn * 0.45, -1, 0.15); pole = pole - s.Unit() * pole.Dot(s.Unit()); if (pole.Dot(pole) < 1e-9) pole = new V3(0, 0, 1); pole = pole.Unit();
                // Law of cosines: cs is the elbow's projection along s, hs its offset toward the
                // pole. Example len 0.3, fl 0.25, ss 0.4 gives cs about 0.234 and hs about 0.187.
                double cs = (len * len - fl * fl + ss * ss) / (2 * ss), hs = Math.Sqrt(Math.Max(0, len * len - cs * cs));
                var upperDir = (s.Unit() * cs + pole * hs).Unit(); var foreDir = (s - (s.Unit() * cs + pole * hs)).Unit();
                var uR = (restPos[iFore] - restPos[iUpA]).Unit(); var vR = (restPos[iHand] - restPos[iFore]).Unit();
                pd[iUpA] = Rig.QMul(Rig.QFromTo(uR, upperDir), restRot[iUpA]); pd[iFore] = Rig.QMul(Rig.QFromTo(vR, foreDir), restRot[iFore]);
                // Claimed bones are skipped by the segment loop, so the IK result is not
                // overwritten.
                claimed.Add(iUpA); claimed.Add(iFore);
            }
        }
        // MANI: base canonica per lato = (wrist->middle_mcp, index_mcp->pinky_mcp) confrontata con quella del riposo.
        var handSeen = new bool[2]; var handLm = new double[2][];
        for (int side = 0; side < 2; side++) {
            var hw = hands == null || hands.Length <= side ? null : hands[side];
            if (hw == null || !hw.Ok || iHandB[side] < 0) { handOk[side] = false; continue; }
            // Each hand owns 63 filters (21 landmarks by 3) starting at side*63.
            var flm = new double[63]; for (int i = 0; i < 63; i++) flm[i] = handFilter[side * 63 + i].Filter(hw.World[i], dt);
            handLm[side] = flm; handSeen[side] = true;
            double[] sq = TriadQ(WH(flm, 9) - WH(flm, 0), WH(flm, 5) - WH(flm, 17));
            double[] rq = TriadQ(restHandF[side], restHandS[side]);
            // If either triad is degenerate the hand bone stays unclaimed and may still be aimed
            // by the Hand segment from body landmarks.
            if (sq != null && rq != null) { pd[iHandB[side]] = Rig.QMul(Rig.QMul(sq, Rig.QInv(rq)), restRot[iHandB[side]]); claimed.Add(iHandB[side]); }
        }
        // DITA: ogni falange punta verso la successiva; senza mano tracciata torna piano al riposo.
        foreach (var kf in fsegs) {
            if (handSeen[kf.Hand]) {
                V3 dv = WH(handLm[kf.Hand], kf.B) - WH(handLm[kf.Hand], kf.A);
                if (dv.Dot(dv) > 1e-10) { pd[kf.BoneIndex] = Rig.QMul(Rig.QFromTo(kf.RestDir, dv.Unit()), restRot[kf.BoneIndex]); continue; }
            }
            // An untracked finger eases its local pose back to rest with a 0.5 s time constant and
            // leaves pd null, so Pose keeps its PoseR. Clearing smooth stops a stale value being
            // blended in when tracking returns.
            bones[kf.BoneIndex].PoseR = Slerp(bones[kf.BoneIndex].PoseR, Rig.QId, 1.0 - Math.Exp(-dt / 0.5));
            smooth[kf.BoneIndex] = null;
        }
        foreach (var seg in segs) {
            if (claimed.Contains(seg.BoneIndex)) continue;         // gia guidato da IK braccio o mano
            bool s1 = pr.Vis[seg.A] > BodyVisibleMin, s2 = pr.Vis[seg.B] > BodyVisibleMin, s3 = false;
            if (seg.B2 >= 0) s3 = pr.Vis[seg.B2] > BodyVisibleMin;
            if (!s1 || !s2 || (seg.B2 >= 0 && !s3)) continue;   // visibilita minima: niente last-known sotto soglia
            // Segments with B2 aim at the midpoint of B and B2.
            V3 tgt = seg.B2 >= 0 ? Mid(W(sm, seg.B), W(sm, seg.B2)) - W(sm, seg.A) : W(sm, seg.B) - W(sm, seg.A);
            if (tgt.Dot(tgt) < 1e-8) continue;
            pd[seg.BoneIndex] = Rig.QMul(Rig.QFromTo(seg.RestDir, tgt.Unit()), restRot[seg.BoneIndex]);
        }
        Pose(pd, bones);
        // Grounding runs after Pose because it measures the posed foot heights.
        if (GroundFeet) Ground(bones, dt);
    }

    void Ground(List<Bone> B, double dt) {
        if (iRoot < 0 || footBones.Length == 0) return;
        // Root translation is zeroed before measuring, so the foot height excludes last frame's
        // offset.
        B[iRoot].PoseT = new double[] { 0, 0, 0 };
        var wNow = Rig.Worlds(B, true); double nowMin = double.MaxValue;
        foreach (var f in footBones) nowMin = Math.Min(nowMin, wNow[f][13]);
        // Feet are only pulled down, never lifted. With feet 0.08 above rest, groundOff goes 0.04,
        // 0.06, 0.07, halving the gap each call.
        double want = Math.Max(0, nowMin - restFootMin);
        groundOff += (want - groundOff) * 0.5;
        B[iRoot].PoseT = new double[] { 0, -groundOff, 0 };
    }

    void Pose(double[][] desired, List<Bone> B) {
        var r = new double[B.Count][];
        // order is parent-first, so r[p] is already set when a child reads it.
        foreach (var i in order) {
            int p = B[i].Parent;
            double[] pw = (p >= 0 && r[p] != null) ? r[p] : Rig.QId;
            double[] dq = desired[i];
            if (dq != null) {
                // The blend weight is a fixed 0.65 per call and does not depend on dt.
                dq = smooth[i] == null ? dq : Slerp(smooth[i], dq, 0.65);
                smooth[i] = dq;
                double[] qloc = Rig.QMul(Rig.QInv(pw), dq);
                // PoseR is stored so that parent world times RestR times PoseR rebuilds dq, the
                // same composition the undriven branch uses.
                B[i].PoseR = Rig.QNorm(Rig.QMul(Rig.QInv(B[i].RestR), qloc));
                r[i] = dq;
            } else r[i] = Rig.QNorm(Rig.QMul(pw, Rig.QMul(B[i].RestR, B[i].PoseR)));
        }
    }
    public static double[] Slerp(double[] a, double[] b, double t) {
        double d = a[0] * b[0] + a[1] * b[1] + a[2] * b[2] + a[3] * b[3];
        // Negating b when the dot is negative takes the shorter of the two equivalent arcs.
        double[] bb = b; if (d < 0) { d = -d; bb = new double[] { -b[0], -b[1], -b[2], -b[3] }; }
        // Near-parallel inputs use normalized lerp, because sin(th) would be near zero in the
        // weights below.
        if (d > 0.9995) return Rig.QNorm(new double[] { a[0] + t * (bb[0] - a[0]), a[1] + t * (bb[1] - a[1]), a[2] + t * (bb[2] - a[2]), a[3] + t * (bb[3] - a[3]) });
        double th = Math.Acos(d), s = Math.Sin(th), wa = Math.Sin((1 - t) * th) / s, wb = Math.Sin(t * th) / s;
        return new double[] { wa * a[0] + wb * bb[0], wa * a[1] + wb * bb[1], wa * a[2] + wb * bb[2], wa * a[3] + wb * bb[3] };
    }

    // NEUTRO auto-calibrabile: CalibrateFace cattura le blendshape correnti come riposo del volto,
    // ClearCalibration torna al default.
    public void CalibrateFace(FaceResult fr) { if (fr != null && fr.Ok) neutralBlend = (float[])fr.Blend.Clone(); }
    public void ClearCalibration() { neutralBlend = null; }
    public void ApplyFace(FaceResult fr, double dt, bool head, bool expressions) {
        if (!Bound || fr == null || !fr.Ok) return;
        if (head && fr.Head != null && iHead >= 0) {
            var bn = scene.Bones; var pd = new double[bn.Count][];
            pd[iHead] = Rig.QMul(fr.Head, restRot[iHead]);     // testa intera, collo con una parte della rotazione
            // Head gets the full rotation and the neck bones 25% and 50% of it.
            if (iNeck1 >= 0) pd[iNeck1] = Rig.QMul(Slerp(Rig.QId, fr.Head, 0.25), restRot[iNeck1]);
            if (iNeck2 >= 0) pd[iNeck2] = Rig.QMul(Slerp(Rig.QId, fr.Head, 0.5), restRot[iNeck2]);
            PoseHeadOnly(pd, bn);
        }
        if (expressions) {
            var valid = new HashSet<string>(Rig.MorphNamesOf(scene));       // solo morph validi per la scena attuale
            foreach (var m in Map) {
                // Labels absent from BlendNames are skipped. m[0] is also written as a morph when
                // the model has one by that name.
                int bi = Array.IndexOf(Mocap.BlendNames, m[0]); if (bi < 0) continue;
                double raw = fr.Blend[bi];
                // NEUTRO auto-calibrabile (CalibrateFace): sottrai la baseline e rinormalizza; 0 = identico al default.
                double nb = neutralBlend == null ? 0.0 : neutralBlend[bi];
                // Baseline removal rescales the remaining range: nb 0.2 and raw 0.6 give 0.5. The
                // 0.05 floor keeps nb near 1 finite, and results below 0 clamp to 0.
                double v = Math.Max(0.0, (raw - nb) / Math.Max(0.05, 1.0 - nb));
                // SHAPING per label: eye blink = SOGLIA + RIMAPPATURA, jawOpen = boost; il resto lineare.
                if (m[0].StartsWith("eyeBlink")) v = Math.Min(1.0, Math.Max(0.0, (v - 0.08) / 0.62));
                else if (m[0] == "jawOpen")     v = Math.Min(1.0, v * 1.15);
                for (int k = 0; k < m.Length; k++) {
                    if (!valid.Contains(m[k])) continue;          // il morph non esiste nel modello corrente
                    double prev; morphSmooth.TryGetValue(m[k], out prev);
                    // Each call covers 60% of the gap. Values under 0.01 are sent as 0, but the
                    // stored value keeps decaying.
                    double nv = prev + (v - prev) * 0.6;
                    morphSmooth[m[k]] = nv;
                    scene.SetMorph(m[k], Math.Abs(nv) < 0.01 ? 0 : nv);
                }
            }
        }
    }

    void PoseHeadOnly(double[][] desired, List<Bone> B) {
        var chain = new List<int>();
        if (iNeck1 >= 0) chain.Add(iNeck1);
        if (iNeck2 >= 0) chain.Add(iNeck2);
        chain.Add(iHead);
        foreach (var i in chain) {
            if (desired[i] == null) continue;
            int p = B[i].Parent; double[] pw = Rig.QId;
            var anc = new List<int>(); int k = p, h = 0; while (k >= 0 && h++ < 500) { anc.Add(k); k = B[k].Parent; }
            // Ancestors are gathered child-up and composed root-down, using their current PoseR,
            // so this runs after the body pose.
            for (int q = anc.Count - 1; q >= 0; q--) { int a = anc[q]; pw = Rig.QNorm(Rig.QMul(pw, Rig.QMul(B[a].RestR, B[a].PoseR))); }
            double[] dq = desired[i];
            // This shares smooth[] with the body pass, using weight 0.6.
            dq = smooth[i] == null ? dq : Slerp(smooth[i], dq, 0.6); smooth[i] = dq;
            double[] qloc = Rig.QMul(Rig.QInv(pw), dq);
            B[i].PoseR = Rig.QNorm(Rig.QMul(Rig.QInv(B[i].RestR), qloc));
        }
    }

    public void ResetAll() { groundOff = 0; shInit = false; foreach (var b in scene.Bones) { b.PoseR = new double[] { 0, 0, 0, 1 }; b.PoseT = new double[] { 0, 0, 0 }; } morphSmooth.Clear(); scene.MorphWeights.Clear(); for (int i = 0; i < smooth.Length; i++) smooth[i] = null; }

}
