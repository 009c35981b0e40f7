/*
 * Field-only containers with no methods, so filling, checking and reading the values is left to
 * callers.
 */
using System.Collections.Generic;

public class RawMorph {
    public string Name; public int[] Idx; public float[] D;
}
public class RawBone {
    /// <summary>
    /// Parent defaults to -1 unless assigned.
    /// </summary>
    public string Name; public double[] World; public int Parent = -1;
}
public class RawMesh {
    public string Name = "Mesh";
    public string Tex, NormalTex;
    public double Metallic, Roughness = 0.5, EmissiveStrength = 1; public int Emissive;
    /// <summary>
    /// V and F start as empty lists, while UVF, SkJ, SkW and Morphs stay null until assigned.
    /// </summary>
    public List<V3> V = new List<V3>();
    public List<double[]> UVF;
    public List<int[]> F = new List<int[]>();
    public int Color;
    public int AlphaMode; public double AlphaCut = 0.5, Opacity = 1;
    public int[] SkJ; public double[] SkW;
    public List<RawMorph> Morphs;
}
