using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

/// <summary>
/// A 3D vector with mutable components, passed by value.
/// </summary>
public struct V3 {
    public double X, Y, Z;
    public V3(double x, double y, double z) { X = x; Y = y; Z = z; }
    public static V3 operator +(V3 a, V3 b) { return new V3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
    public static V3 operator -(V3 a, V3 b) { return new V3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
    public static V3 operator -(V3 a) { return new V3(-a.X, -a.Y, -a.Z); }
    public static V3 operator *(V3 a, double k) { return new V3(a.X * k, a.Y * k, a.Z * k); }
    public static V3 operator *(double k, V3 a) { return new V3(a.X * k, a.Y * k, a.Z * k); }
    public static V3 operator /(V3 a, double k) { return new V3(a.X / k, a.Y / k, a.Z / k); }
    public double Dot(V3 b) { return X * b.X + Y * b.Y + Z * b.Z; }
    public V3 Cross(V3 b) { return new V3(Y * b.Z - Z * b.Y, Z * b.X - X * b.Z, X * b.Y - Y * b.X); }
    public double Length { get { return Math.Sqrt(X * X + Y * Y + Z * Z); } }
    /// <summary>
    /// The vector scaled to length 1; a zero vector stays zero.
    /// </summary>
    public V3 Unit() { double l = Length; return l < 1e-12 ? new V3(0, 0, 0) : new V3(X / l, Y / l, Z / l); }
    public override string ToString() { return X + ", " + Y + ", " + Z; }
}

/// <summary>
/// One polygon of a mesh: the indices of its corners.
/// </summary>
public class Face {
    public int[] I;
    public Face(int[] i) { I = i; }
}

/// <summary>
/// A mesh ready to draw: vertices, faces, and optionally one UV pair per corner, face i's
/// corners starting at Start[i].
/// </summary>
public class Mesh {
    public V3[] V;
    public Face[] F;
    public double[] UV;
    public int[] Start;
}

public class MorphW {
    public string Name;
    public double W;
}

/// <summary>
/// An image stored in the project as encoded text, found by Id.
/// </summary>
public class TexImg {
    public string Id;
    public string Data;
}

/// <summary>
/// The reference image of one view plane.
/// </summary>
public class RefImg {
    public int Plane;
    public string Image;
    public double Size = 10, X, Y, Opacity = 0.5;
    public bool Show = true;
}

public class LightDef {
    public bool On = true;
    public double Yaw, Pitch, Intensity = 1;
    public int ColorArgb = -1;
}

/// <summary>
/// Background and lights of the realistic view. A new one holds the three default lights.
/// </summary>
public class EnvSettings {
    public int AmbientArgb = unchecked((int)0xFF404040);
    /// <summary>0 means the theme's background.</summary>
    public int BgArgb;
    public List<LightDef> Lights = new List<LightDef> {
        new LightDef { Yaw = -35, Pitch = 40, Intensity = 1 },
        new LightDef { Yaw = 60, Pitch = 10, Intensity = 0.45 },
        new LightDef { Yaw = 180, Pitch = 25, Intensity = 0.35 },
    };
}

public class PrinterDef {
    public string Name;
    public double X, Y, Z;
    public PrinterDef(string name, double x, double y, double z) { Name = name; X = x; Y = y; Z = z; }
}

/// <summary>
/// 3D-print preparation settings, saved with the scene. Bed sizes are in millimetres and
/// UnitMm is how many millimetres one scene unit becomes.
/// </summary>
public class PrintSettings {
    public string Printer = "Bambu Lab A1";
    public double BedX = 256, BedY = 256, BedZ = 256;
    public double UnitMm = 10, Margin = 5, Gap = 5;
    public bool Show, OnlySelected, Together;
}

public class PrintPiece {
    public string Name;
    public List<SceneObject> Objs = new List<SceneObject>();
    public V3 Min, Max;
    public bool Rigged, Outside;
}

public class SceneObject {
    public string Id = Guid.NewGuid().ToString("N");
    public string Name = "Oggetto";
    public PrimitiveKind Kind;
    public double X, Y, Z, RX, RY, RZ, SX = 1, SY = 1, SZ = 1;
    public int ColorArgb = unchecked((int)0xFF4F9DFF);
    public int Seg = 20, Rings, Sub = 1, Smooth;
    public bool Hidden;
    // Mesh modificata: MV x,y,z per vertice; MF conteggio + indici per faccia; MUV u,v per angolo;
    // Seams coppie di vertici; RestMV posizioni di riposo per scheletro e morph.
    public double[] MV, MUV, RestMV;
    public int[] MF, Seams;
    // Pelle: quattro ossa e quattro pesi per vertice.
    public int[] SkJ;
    public double[] SkW;
    public string[] MorphNames, MorphData;
    public string TexId, NormalTexId;
    public double Metallic, Roughness = 0.5, EmissiveStrength = 1, Opacity = 1, AlphaCut = 0.5;
    public int EmissiveArgb, AlphaMode;
    /// <summary>True once the object holds its own edited mesh instead of a primitive.</summary>
    [ScriptIgnore] public bool Custom { get { return MV != null; } }
    /// <summary>
    /// A copy with the same Id that shares no array with this object.
    /// </summary>
    public SceneObject Clone() {
        var c = (SceneObject)MemberwiseClone();
        c.MV = Copy(MV); c.MUV = Copy(MUV); c.RestMV = Copy(RestMV); c.MF = Copy(MF); c.Seams = Copy(Seams);
        c.SkJ = Copy(SkJ); c.SkW = Copy(SkW); c.MorphNames = Copy(MorphNames); c.MorphData = Copy(MorphData);
        return c;
    }
    static T[] Copy<T>(T[] a) { return a == null ? null : (T[])a.Clone(); }
    /// <summary>The scene list shows each object by its name.</summary>
    public override string ToString() { return Name; }
}

public class SceneData {
    public string Format = "Nice3D";
    public int Version = 1;
    public List<SceneObject> Objects = new List<SceneObject>();
    public List<Bone> Bones = new List<Bone>();
    public List<MorphW> MorphWeights = new List<MorphW>();
    public List<Anim> Anims = new List<Anim>();
    public List<PoseSnap> Poses = new List<PoseSnap>();
    public List<RefImg> Refs = new List<RefImg>();
    public List<TexImg> Textures = new List<TexImg>();
    public EnvSettings Env = new EnvSettings();
    public PrintSettings Print = new PrintSettings();
    // Vecchi progetti: una sola immagine di riferimento (SceneIO.Load la sposta in Refs).
    public string RefImage;
    public int RefPlane;
    public double RefSize = 10, RefX, RefY, RefOpacity = 0.5;
    public bool RefShow = true;

    /// <summary>
    /// The reference image of a plane; with create, an empty one is added when there is none.
    /// </summary>
    public RefImg RefFor(int plane, bool create) {
        foreach (RefImg r in Refs) if (r.Plane == plane) return r;
        if (!create) return null;
        var n = new RefImg { Plane = plane };
        Refs.Add(n);
        return n;
    }
    public TexImg TexById(string id) {
        foreach (TexImg t in Textures) if (t.Id == id) return t;
        return null;
    }
    public double GetMorph(string name) {
        foreach (MorphW m in MorphWeights) if (m.Name == name) return m.W;
        return 0;
    }
    public void SetMorph(string name, double w) {
        foreach (MorphW m in MorphWeights) if (m.Name == name) { m.W = w; return; }
        MorphWeights.Add(new MorphW { Name = name, W = w });
    }
}
