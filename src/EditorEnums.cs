/// <summary>
/// Declares the editor's option sets as int-backed enums with explicit values, so each member keeps
/// its fixed number whatever order the members are listed in.
/// </summary>
public enum BrushKind {
    /// <summary>
    /// Zero is what an uninitialised BrushKind field holds, so a defaulted value reads as None.
    /// </summary>
    None = 0,
    Grab = 1,
    Inflate = 2,
    Pinch = 3,
    Spread = 4,
    Smooth = 5,
    Flatten = 6,
    Draw = 7,
    Crease = 8,
    Mask = 9,
    Unmask = 10,
    Detail = 11,
    Paint = 12,
}

public enum EditElem {
    Vertex = 0,
    Edge = 1,
    Face = 2,
}

public enum PrimitiveKind {
    Cubo = 0,
    Sfera = 1,
    Cilindro = 2,
    Piano = 3,
}

public enum SelStyle {
    Rect = 0,
    Lasso = 1,
}

public enum ToolMode {
    Select = 0,
    Move = 1,
    Rotate = 2,
    Scale = 3,
}
