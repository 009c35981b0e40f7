/*
 * Keeps undo and redo stacks of deep-cloned scene snapshots covering objects, bones, morph
 * weights, animations and poses. Push records the scene before an edit and empties the redo stack.
 * Undo and Redo each capture the current scene onto the opposite stack before popping, so the two
 * can alternate. Rebuilt scenes take format, version, reference images, textures, environment and
 * print settings from the scene passed in, so those are never rolled back.
 */
using System;
using System.Collections.Generic;

public class History {
    private List<State> undo = new List<State>();
    private List<State> redo = new List<State>();
    class State { public List<SceneObject> Objs; public List<Bone> Bones; public List<MorphW> Morphs; public List<Anim> Anims; public List<PoseSnap> Poses; }

    /// <summary>
    /// Clones every element so later edits to the live scene cannot alter the stored snapshot;
    /// morph weights are copied field by field.
    /// </summary>
    private static State Capture(SceneData s) {
        var list = new List<SceneObject>();
        foreach (SceneObject o in s.Objects) list.Add(o.Clone());
        var bones = new List<Bone>();
        foreach (Bone b in s.Bones) bones.Add(b.Clone());
        var mw = new List<MorphW>();
        foreach (MorphW m in s.MorphWeights) mw.Add(new MorphW { Name = m.Name, W = m.W });
        var anims = new List<Anim>(); foreach (Anim a in s.Anims) anims.Add(a.Clone());
        var poses = new List<PoseSnap>(); foreach (PoseSnap p in s.Poses) poses.Add(p.Clone());
        return new State { Objs = list, Bones = bones, Morphs = mw, Anims = anims, Poses = poses };
    }
    /// <summary>
    /// Returns a new scene and leaves the current one unchanged, so the caller must swap it in.
    /// </summary>
    private static SceneData Build(State st, SceneData current) {
        var d = new SceneData { Format = current.Format, Version = current.Version,
                                Refs = current.Refs, Textures = current.Textures, Env = current.Env, Print = current.Print };
        foreach (SceneObject o in st.Objs) d.Objects.Add(o.Clone());
        foreach (Bone b in st.Bones) d.Bones.Add(b.Clone());
        foreach (MorphW m in st.Morphs) d.MorphWeights.Add(new MorphW { Name = m.Name, W = m.W });
        foreach (Anim a in st.Anims) d.Anims.Add(a.Clone());
        foreach (PoseSnap p in st.Poses) d.Poses.Add(p.Clone());
        return d;
    }

    /// <summary>
    /// Only the 100 most recent states are kept; the oldest is dropped once a 101st is added.
    /// </summary>
    public void Push(SceneData s) { undo.Add(Capture(s)); redo.Clear(); if (undo.Count > 100) undo.RemoveAt(0); }
    /// <summary>
    /// Returns null when there is nothing to undo, leaving both stacks as they were.
    /// </summary>
    public SceneData Undo(SceneData current) {
        if (undo.Count == 0) return null;
        redo.Add(Capture(current));
        State s = undo[undo.Count - 1]; undo.RemoveAt(undo.Count - 1); return Build(s, current);
    }
    public SceneData Redo(SceneData current) {
        if (redo.Count == 0) return null;
        undo.Add(Capture(current));
        State s = redo[redo.Count - 1]; redo.RemoveAt(redo.Count - 1); return Build(s, current);
    }
    public void Clear() { undo.Clear(); redo.Clear(); }
    public bool CanUndo { get { return undo.Count > 0; } }
    public bool CanRedo { get { return redo.Count > 0; } }
}
