using System;
using System.Collections.Generic;

/// <summary>An animation is a list of pose keys. Each key holds every bone's pose (PoseT/PoseR/PoseS)
/// as Stride values in a row; frames between keys are evaluated by interpolating the keys.</summary>
public static class AnimUtil
{
    public const int Stride = 8; // tx,ty,tz, qx,qy,qz,qw, sc

    // copia la posa attuale in un unico array
    public static double[] Capture(SceneData sc)
    {
        double[] p = new double[sc.Bones.Count * Stride];
        for (int i = 0; i < sc.Bones.Count; i++)
        {
            Bone b = sc.Bones[i];
            int o = i * Stride;
            p[o] = b.PoseT[0]; p[o + 1] = b.PoseT[1]; p[o + 2] = b.PoseT[2];
            p[o + 3] = b.PoseR[0]; p[o + 4] = b.PoseR[1]; p[o + 5] = b.PoseR[2]; p[o + 6] = b.PoseR[3];
            p[o + 7] = b.PoseS;
        }
        return p;
    }

    public static List<MorphW> CaptureMorphs(SceneData sc)
    {
        List<MorphW> o = new List<MorphW>();
        foreach (MorphW m in sc.MorphWeights)
            if (Math.Abs(m.W) > 1e-4) o.Add(new MorphW { Name = m.Name, W = m.W });
        return o;
    }

    public static bool Fits(SceneData sc, double[] p)
    {
        return p != null && p.Length == sc.Bones.Count * Stride;
    }

    // applica l'array di posa alle ossa (le chiavi di forma diversa sono ignorate)
    public static void Apply(SceneData sc, double[] p)
    {
        if (!Fits(sc, p)) return;
        for (int i = 0; i < sc.Bones.Count; i++)
        {
            Bone b = sc.Bones[i];
            int o = i * Stride;
            b.PoseT = new double[] { p[o], p[o + 1], p[o + 2] };
            // Renormalised so the stored rotation is unit length.
            b.PoseR = Rig.QNorm(new double[] { p[o + 3], p[o + 4], p[o + 5], p[o + 6] });
            b.PoseS = p[o + 7];
        }
    }

    public static void ApplyMorphs(SceneData sc, List<MorphW> target)
    {
        HashSet<string> keep = new HashSet<string>();
        foreach (MorphW m in target) keep.Add(m.Name);
        foreach (MorphW m in sc.MorphWeights)
        {
            // Weights not in target are zeroed first, so the result matches target exactly.
            if (!keep.Contains(m.Name) && Math.Abs(m.W) > 1e-9) m.W = 0;
        }
        foreach (MorphW m in target) sc.SetMorph(m.Name, m.W);
    }

    // interpola a→b in t (le rotazioni sulla sfera)
    public static double[] Blend(double[] a, double[] b, double t)
    {
        double[] r = new double[a.Length];
        for (int i = 0; i < a.Length; i += Stride)
        {
            for (int k = 0; k < 3; k++) r[i + k] = a[i + k] + (b[i + k] - a[i + k]) * t;
            double[] q = Retargeter.Slerp(new double[] { a[i + 3], a[i + 4], a[i + 5], a[i + 6] },
                                          new double[] { b[i + 3], b[i + 4], b[i + 5], b[i + 6] }, t);
            r[i + 3] = q[0]; r[i + 4] = q[1]; r[i + 5] = q[2]; r[i + 6] = q[3];
            r[i + 7] = a[i + 7] + (b[i + 7] - a[i + 7]) * t;
        }
        return r;
    }

    // interpola in t i valori delle espressioni (abbinati per nome; se mancano da una parte valgono 0)
    public static List<MorphW> BlendMorphs(List<MorphW> a, List<MorphW> b, double t)
    {
        List<string> names = new List<string>();
        foreach (MorphW m in a) if (!names.Contains(m.Name)) names.Add(m.Name);
        foreach (MorphW m in b) if (!names.Contains(m.Name)) names.Add(m.Name);
        List<MorphW> r = new List<MorphW>();
        foreach (string nm in names)
        {
            double wa = 0, wb = 0;
            // If a name repeats within a list, its last weight wins.
            foreach (MorphW m in a) if (m.Name == nm) wa = m.W;
            foreach (MorphW m in b) if (m.Name == nm) wb = m.W;
            r.Add(new MorphW { Name = nm, W = wa + (wb - wa) * t });
        }
        return r;
    }

    public static double Ease(double t, int kind)
    {
        t = Math.Max(0, Math.Min(1, t));
        switch (kind)
        {
            // Always 0, so the blend stays on prev until the next key's frame.
            case 1: return 0;             // a gradini (resta fino alla chiave seguente)
            case 2: return t * t * (3 - 2 * t); // morbida
            case 3: return t * t;         // entrata lenta
            case 4: return 1 - (1 - t) * (1 - t); // uscita lenta
            default: return t;            // lineare
        }
    }

    // valuta la posa al fotogramma (interpola le chiavi prima e dopo); senza una chiave prima dà la prima chiave così com'è
    public static bool Evaluate(Anim an, int frame, bool loop, out double[] p, out List<MorphW> morphs)
    {
        p = null; morphs = null;
        if (an.Keys.Count == 0) return false;
        AnimKey prev = null, next = null;
        foreach (AnimKey k in an.Keys)
        {
            // With Keys in ascending Frame order, prev ends as the last key at or before frame,
            // and next as the first at or after it.
            if (k.Frame <= frame) prev = k;
            if (k.Frame >= frame && next == null) next = k;
        }
        // Returns the key's own arrays, not copies, so changes to p or morphs alter the key.
        if (prev == null) { p = an.Keys[0].P; morphs = an.Keys[0].Morphs; return true; }
        if (next == null)
        {
            // in ciclo, dopo l'ultima chiave (fino alla fine della durata) si torna interpolando verso la prima
            if (loop && an.Keys.Count > 1 && an.Length > prev.Frame)
            {
                AnimKey first = an.Keys[0];
                // The wrap span runs from the last key to the end of Length, then on to the first
                // key's frame. Example: Length 100, last key at 90, first at 10 gives gap 20, so
                // frame 95 gives t 0.25 before easing.
                double gap = an.Length - prev.Frame + first.Frame;
                // Guards against division by zero.
                double t2 = gap <= 0 ? 0 : Ease((frame - prev.Frame) / gap, prev.Interp);
                if (prev.P.Length == first.P.Length)
                {
                    p = Blend(prev.P, first.P, t2);
                    morphs = BlendMorphs(prev.Morphs, first.Morphs, t2);
                    return true;
                }
            }
            p = prev.P; morphs = prev.Morphs;
            return true; // da qui in poi resta l'ultima chiave
        }
        // prev equals next when a key sits exactly on frame. Equal frames or pose arrays of
        // different lengths hold prev, with no blend.
        if (ReferenceEquals(prev, next) || next.Frame == prev.Frame || prev.P.Length != next.P.Length)
        {
            p = prev.P; morphs = prev.Morphs;
            return true;
        }
        double t = Ease((double)(frame - prev.Frame) / (next.Frame - prev.Frame), prev.Interp);
        p = Blend(prev.P, next.P, t);
        morphs = BlendMorphs(prev.Morphs, next.Morphs, t);
        return true;
    }
}
