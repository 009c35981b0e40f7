/*
 * Builds full-body pose arrays from a fixed table of named text recipes. Names lists the recipe
 * names, and Make looks one recipe up, maps the scene's bones by canonical name, and turns each
 * recipe line into axis rotations through Ops. Each rotation is re-expressed in the bone's frame
 * using its world rest orientation, which RestOrientations works out lazily up the parent chain
 * and caches for one Make call. Make returns a flat array of AnimUtil.Stride values per bone, or
 * null when the name, the bones or every target bone is missing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

/// <summary>
/// Named full-body pose presets. Each preset is the absolute per-bone orientation
/// quaternion, built from small edits: every entry is a (bone, axis, degrees) op applied
/// relative to the rest orientation. "L"/"R"-prefixed ops target one side, "S" both sides;
/// on the right side the y and z angles are negated.
/// </summary>
public static class PosePresets
{
    static PosePresets()
    {
        // Each inner array holds the display name first, then lines of the form side:Bone:ops or
        // Bone:ops, where ops is a comma list of an axis letter followed by signed degrees.
        Defs = new string[][] {
            new string[]
            {
            "Rilassata", "S:Upperarm:z-68,y8", "S:Forearm:y-14", "S:Hand:z-5", "S:Clavicle:z-4",
            "S:Index1:z-14", "S:Index2:z-18", "S:Index3:z-12", "S:Mid1:z-18", "S:Mid2:z-22", "S:Mid3:z-14",
            "S:Ring1:z-22", "S:Ring2:z-26", "S:Ring3:z-16", "S:Pinky1:z-26", "S:Pinky2:z-28", "S:Pinky3:z-18",
            "S:Thumb1:y8,z-6", "S:Thumb2:z-10", "S:Thigh:z3", "S:Calf:z-3"},
            new string[] { "Attenti", "S:Upperarm:z-82","S:Forearm:y-4","S:Clavicle:z-4",
                "S:Index1:z-8","S:Mid1:z-8","S:Ring1:z-8","S:Pinky1:z-8", "S:Thumb1:y10" },
            new string[] { "Posa a A", "S:Upperarm:z-45", "S:Clavicle:z-3" },
            new string[] { "Braccia incrociate", "S:Upperarm:z-62,y-28", "S:Forearm:y-115,z-10", "S:Hand:y-10", "S:Clavicle:z-3" },
            new string[] { "Mani sui fianchi", "S:Upperarm:z-30,y22", "S:Forearm:y-118,z28", "S:Hand:z25", "S:Clavicle:z-3" },
            new string[] { "Saluto con la mano", "R:Upperarm:y-10,z62", "R:Forearm:z48", "R:Hand:z8", "R:Clavicle:z6",
                "L:Upperarm:z-68,y8", "L:Forearm:y-14", "L:Clavicle:z-4", "Head:y-8" },
            new string[] { "Braccia in alto", "S:Upperarm:y-8,z84", "S:Forearm:z8", "S:Clavicle:z10", "S:Index1:z-10", "S:Mid1:z-10" },
            new string[] { "Mani alzate (resa)", "S:Upperarm:z55", "S:Forearm:z62", "S:Clavicle:z6", "S:Hand:z6", "Head:x-6" },
            new string[] { "Cammina", "L:Thigh:x-24", "L:Calf:x14", "L:Foot:x8", "R:Thigh:x18", "R:Calf:x6", "R:Foot:x-14",
                "L:Upperarm:z-68,x18", "L:Forearm:y-18", "R:Upperarm:z-68,x-18", "R:Forearm:y-30",
                "Spine01:y4", "Waist:y-4", "Hip:y-3", "Head:y3" },
            new string[] { "Corre", "L:Thigh:x-62", "L:Calf:x92", "L:Foot:x20", "R:Thigh:x34", "R:Calf:x40", "R:Foot:x-24",
                "L:Upperarm:z-52,x40", "L:Forearm:y-95", "R:Upperarm:z-52,x-40", "R:Forearm:y-95",
                "Waist:x12", "Spine01:x8", "Spine02:x6", "Hip:y-8", "Spine01:y6" },
            new string[] { "Gambe divaricate (forza)", "S:Thigh:z20", "S:Calf:z-10", "S:Foot:z-8", "S:Upperarm:z-30,y25", "S:Forearm:y-95", "Waist:x6" },
            new string[] { "Pugno in avanti", "R:Upperarm:y-88,z4", "R:Forearm:y-4", "R:Hand:y-4", "R:Clavicle:y-6",
                "L:Upperarm:z-52,y30", "L:Forearm:y-120", "L:Hand:y-10", "L:Thigh:x-12", "L:Calf:x10", "R:Thigh:x20", "R:Calf:x16",
                "Spine01:y-14", "Waist:y-10", "Head:y12" },
            new string[] { "Inchino", "Waist:x24", "Spine01:x20", "Spine02:x14", "NeckTwist01:x8", "S:Upperarm:z-70", "S:Forearm:y-8" },
            new string[] { "Guarda a sinistra", "Head:y30", "NeckTwist01:y12", "NeckTwist02:y8", "S:Upperarm:z-68,y8", "S:Forearm:y-14" },
            new string[] { "Pensa (testa inclinata)", "Head:z-14,x10", "NeckTwist01:z-6",
                "R:Upperarm:y-40,z-30", "R:Forearm:y-140,z20", "R:Hand:y-10", "L:Upperarm:z-68,y8", "L:Forearm:y-14", "Spine01:z3" },
        };
    }

    /// <summary>
    /// Memoizes world rest orientations for a single Make call; Make sizes wr and done to the bone
    /// count and sets rest before Get is used.
    /// </summary>
    private sealed class RestOrientations
    {
        public double[][] wr;
        public bool[] done;
        /// <summary>
        /// Points back to Get, so the parent lookup inside Get recurses through the same cache.
        /// </summary>
        public System.Func<int, double[]> rest;
        public SceneData sc;

        public double[] Get(int boneIndex)
        {
            // A bone already resolved returns its stored quaternion, so each bone is computed at
            // most once per call.
            if (done[boneIndex]) return wr[boneIndex];
            Bone bone = sc.Bones[boneIndex];
            // A bone with a negative parent, or one naming itself as parent, is a root and uses
            // its own RestR; otherwise its parent's world orientation is multiplied on the left.
            double[] orientation = !(bone.Parent < 0 || bone.Parent == boneIndex) ? Rig.QMul(rest(bone.Parent), bone.RestR) : bone.RestR;
            wr[boneIndex] = Rig.QNorm(orientation);
            done[boneIndex] = true;
            return wr[boneIndex];
        }
    }

    private static readonly string[][] Defs;
    public static System.Collections.Generic.List<string> Names
    {
        get
        {
            System.Collections.Generic.List<string> names = new System.Collections.Generic.List<string>();
            string[] def;
            string[][] defs = Defs;
            // The body picks the next recipe and the loop's step then adds its first entry, so
            // names come out in table order.
            for (int idx = 0; idx < defs.Length; names.Add(def[0]), idx++) def = defs[idx];
            return names;
        }
    }

    /// <summary>
    /// Folds a comma list such as z-68,y8 into one quaternion, starting from Rig.QId. Each new
    /// rotation is multiplied on the left, so z-68,y8 gives Qy(8)·Qz(-68); with mirror set it gives
    /// Qy(-8)·Qz(68).
    /// </summary>
    private static double[] Ops(string ops, bool mirror)
    {
        double[] result = Rig.QId;
        string token;
        char axisChar;
        double degrees;
        V3 axis;
        string[] tokens = ops.Split(new char[] { ',' });
        int idx = 0;
        while (idx < tokens.Length)
        {
            token = tokens[idx].Trim();
            // Tokens shorter than two characters, such as an empty piece after a trailing comma,
            // carry no angle and are skipped.
            if (token.Length < 2)
            {
            }
            else
            {
                axisChar = token[0];
                // The invariant culture keeps the dot as decimal mark on any locale; a malformed
                // number throws FormatException.
                degrees = double.Parse(token.Substring(1), CultureInfo.InvariantCulture);
                if (mirror && (axisChar == 'y' || axisChar == 'z')) degrees = -degrees;
                // Any axis letter other than x or y falls through to the z axis.
                if (axisChar == 'x') axis = new V3(1d, 0d, 0d);
                else if (axisChar == 'y') axis = new V3(0d, 1d, 0d);
                else axis = new V3(0d, 0d, 1d);
                result = Rig.QMul(Rig.QAxis(axis, degrees * Math.PI / 180d), result);
            }
            idx++;
        }
        return result;
    }

    /// <summary>
    /// Returns a new pose for the named preset, or null. Bones that no recipe line reaches keep the
    /// starting values set below.
    /// </summary>
    public static double[] Make(SceneData sc, string name)
    {
        string[] def;
        int count;
        Dictionary<string, int> byName;
        int idx;
        string canon;
        double[] pose;
        int off, applied, line;
        string[] parts;
        string side;
        int start;
        string boneName, ops;
        List<KeyValuePair<string, bool>> targets;
        int boneIndex;
        double[] local, rest, delta, current;
        PosePresets.RestOrientations cache = new PosePresets.RestOrientations();
        cache.sc = sc;
        def = null;
        // The loop does not stop at a match, so if two recipes shared a name the later one would
        // be used.
        foreach (string[] candidate in Defs)
            if (candidate[0] == name) def = candidate;
        if (def == null) return null;
        count = cache.sc.Bones.Count;
        if (count == 0) return null;
        byName = new Dictionary<string, int>();
        idx = 0;
        for (; idx < count; idx++)
        {
            // Falls back to the raw bone name when AnimIO.CanonicalName returns null; when two
            // bones share a name, the first index is kept.
            canon = AnimIO.CanonicalName(cache.sc.Bones[idx].Name) ?? cache.sc.Bones[idx].Name;
            if (!byName.ContainsKey(canon)) byName[canon] = idx;
        }
        cache.wr = new double[count][];
        cache.done = new bool[count];
        cache.rest = new Func<int, double[]>(cache.Get);
        // Each bone owns AnimUtil.Stride consecutive slots; Make writes only slots 3 to 7 of each.
        pose = new double[count * AnimUtil.Stride];
        idx = 0;
        for (; idx < count; idx++)
        {
            off = idx * AnimUtil.Stride;
            // Slots 3 to 6 start as (0,0,0,1), which Make later reads as the bone's quaternion,
            // and slot 7 starts at 1.
            pose[off + 6] = 1d;
            pose[off + 7] = 1d;
        }
        applied = 0;
        // Entry 0 is the preset name, so recipe lines start at 1.
        for (line = 1; line < def.Length; line++)
        {
            parts = def[line].Split(new char[] { ':' });
            side = null;
            start = 0;
            // A side prefix shifts the bone name and ops one part to the right; without it the
            // bone name is matched exactly as written.
            if (parts[0] == "L" || parts[0] == "R" || parts[0] == "S")
            {
                side = parts[0];
                start = 1;
            }
            boneName = parts[start];
            ops = parts[start + 1];
            targets = new List<KeyValuePair<string, bool>>();
            if (side == null) targets.Add(new KeyValuePair<string, bool>(boneName, false));
            else
            {
                // S adds both L_ and R_ targets; only the R_ target is mirrored, so its y and z
                // angles flip sign.
                if (side != "R") targets.Add(new KeyValuePair<string, bool>("L_" + boneName, false));
                if (side != "L") targets.Add(new KeyValuePair<string, bool>("R_" + boneName, true));
            }
            foreach (KeyValuePair<string, bool> target in targets)
            {
                // Targets the scene lacks are skipped, so a rig with only some of the bones still
                // gets those that match.
                if (!byName.TryGetValue(target.Key, out boneIndex)) continue;
                local = Ops(ops, target.Value);
                rest = cache.rest(boneIndex);
                // Conjugating by the world rest orientation re-expresses the recipe rotation in
                // the frame of the bone's rest pose.
                delta = Rig.QNorm(Rig.QMul(Rig.QInv(rest), Rig.QMul(local, rest)));
                off = boneIndex * AnimUtil.Stride;
                current = new double[] { pose[off + 3], pose[off + 4], pose[off + 5], pose[off + 6] };
                // The delta is multiplied onto whatever earlier lines left for this bone, so a
                // bone named twice, like Spine01 in Corre with x8 then y6, gets both turns
                // composed in order.
                delta = Rig.QNorm(Rig.QMul(current, delta));
                pose[off + 3] = delta[0];
                pose[off + 4] = delta[1];
                pose[off + 5] = delta[2];
                pose[off + 6] = delta[3];
                applied++;
            }
        }
        // applied counts bone updates; if no recipe line matched any scene bone, null is returned
        // instead of an unchanged pose.
        return applied > 0 ? pose : null;
    }
}
