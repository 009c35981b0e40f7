using System.Collections.Generic;

// Animazione per oggetto: keyframe di POSA (trasformazioni degli ossi) con tipo di interpolazione.
public class AnimKey {
    public int Frame;
    // la posa è nel vettore compresso
    public double[] P;
    public int Interp;          // Interp per segmento: dal keyframe corrente a quello successivo
    // valori MORPH per keyframe
    public List<MorphW> Morphs = new List<MorphW>();
    public AnimKey Clone() {
        // Morph weights are copied one by one, so the clone shares no MorphW with the original.
        var k = new AnimKey { Frame = Frame, Interp = Interp, P = (double[])P.Clone() };
        foreach (var m in Morphs) k.Morphs.Add(new MorphW { Name = m.Name, W = m.W });
        return k;
    }
}
public class Anim {
    public string Name = "Animazione";
    public int Fps = 12;
    /// <summary>
    /// Playback time is Length/Fps. The defaults give 24/12 = 2 seconds.
    /// </summary>
    public int Length = 24;     // frame totali
    public bool Loop = true;
    public List<AnimKey> Keys = new List<AnimKey>();
    public Anim Clone() {
        var a = new Anim { Name = Name, Fps = Fps, Length = Length, Loop = Loop };
        foreach (var k in Keys) a.Keys.Add(k.Clone());
        return a;
    }
    /// <summary>
    /// Returns the first key on that exact frame, or null if there is none.
    /// </summary>
    public AnimKey KeyAt(int frame) { foreach (var k in Keys) if (k.Frame == frame) return k; return null; }
}

// SNAPSHOT DI POSA (per oggetto): posa riutilizzabile (sorriso, sguardo di lato…) salvata nella
// scena e richiamabile a piacere. P = valori compressi della posa;
// Morphs = stessa forma di AnimKey.Morphs.
public class PoseSnap {
    public string Name = "Posa";
    public double[] P;                                  // valori compressi
    public List<MorphW> Morphs = new List<MorphW>();
    public PoseSnap Clone() {
        // Unlike AnimKey.Clone, a null P is allowed and stays null.
        var s = new PoseSnap { Name = Name, P = P == null ? null : (double[])P.Clone() };
        foreach (var m in Morphs) s.Morphs.Add(new MorphW { Name = m.Name, W = m.W });
        return s;
    }
}
