/*
 * Draws a 3D scene in a WinForms control through an orbiting camera and turns mouse input into
 * camera moves and object selection and transforms. The camera is held as yaw, pitch, distance and
 * a target point: CamPos and Basis turn these into a position and an orthonormal frame, Project
 * maps world points to pixels with it, and RayPlane casts pixels back into the world. OnPaint
 * draws the grid and reference first, then the scene either through DrawGl or, when that returns
 * false, through a software painter's algorithm, and finally the edit, tool, rig, axis and gizmo
 * overlays. The mouse handlers dispatch by button and mode, and a drag snapshots the object's
 * transform at mouse-down so each move is computed from that start rather than accumulated. Multi
 * holds the selected group and _sel its active member; SelectionChanged, EditStarted,
 * SceneDragging and SceneChanged report changes to listeners.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

public partial class Viewport3D : Control
{
    public SceneData Scene;
    SceneObject _sel;
    public SceneObject Selected
    {
        get { return _sel; }
        // Replacing the active object also shrinks the group to just that object, or empties it
        // for null; unlike SetSelection, this setter neither raises SelectionChanged nor repaints.
        set { _sel = value; Multi.Clear(); if (value != null) Multi.Add(value); }
    }
    /// <summary>
    /// Replaces the whole group; duplicates in the list collapse because Multi is a set. The
    /// requested active object is kept only if it is in the new group; otherwise whatever element
    /// the set enumerates last becomes active, or null when the list is empty.
    /// </summary>
    public void SetSelection(System.Collections.Generic.IEnumerable<SceneObject> list, SceneObject active)
    {
        Multi.Clear();
        foreach (var s in list) Multi.Add(s);
        _sel = active != null && Multi.Contains(active) ? active : System.Linq.Enumerable.LastOrDefault(Multi);
        if (Multi.Count == 0) _sel = null;
        if (SelectionChanged != null) SelectionChanged(this, EventArgs.Empty);
        Invalidate();
    }
    // gruppo selezionato per i gizmo
    public System.Collections.Generic.HashSet<SceneObject> Multi = new System.Collections.Generic.HashSet<SceneObject>();
    public event EventHandler SelectionChanged;
    public event EventHandler SceneChanged;
    public event EventHandler EditStarted;
    public event EventHandler SceneDragging;
    public ToolMode Mode = ToolMode.Move;

    /// <summary>
    /// Angles are in radians and distance is measured from target; CamPos places the camera on a
    /// sphere of that radius around target.
    /// </summary>
    double yaw = 0.65, pitch = 0.42, distance = 13.0;
    V3 target = new V3(0, 0.65, 0);
    /// <summary>
    /// Fonts are owned by this control; the axis font labels the X/Y/Z tips in DrawAxes and the
    /// compass labels.
    /// </summary>
    Font small = new Font("Segoe UI", 8f);
    Font axis = new Font("Segoe UI", 8f, FontStyle.Bold);
    public string ViewName = "Libera";
    // yaw/pitch della vista libera, per poterci tornare
    double freeYaw = 0.65, freePitch = 0.42;
    bool haveFree;
    /// <summary>
    /// Set at each right-button press from PivotPoint; orbiting keeps this world point fixed on
    /// screen instead of the target.
    /// </summary>
    V3 orbitPivot;

    // stato del mouse e dell'oggetto all'inizio del trascinamento
    Point last, down;
    /// <summary>
    /// down is the press position and stays fixed during an object drag so offsets are absolute;
    /// last is updated every move and gives per-event deltas for orbit and pan.
    /// </summary>
    bool orbit, pan, drag;
    /// <summary>
    /// Position, rotation and scale of Selected captured when the drag starts; every drag frame
    /// recomputes the transform from these values.
    /// </summary>
    double sx, sy, sz, srx, sry, srz, ssx, ssy, ssz;
    /// <summary>
    /// Point where the mouse ray met the horizontal plane at the object's start height; the
    /// ground-plane move keeps this point under the cursor.
    /// </summary>
    V3 dragGrab;

    // ---------- Edit Mode ----------
    public bool EditMode;
    public EditElem Elem = EditElem.Vertex;
    public string EditMessage = "";         // riga di stato mostrata in alto
    System.Collections.Generic.HashSet<int> selV = new System.Collections.Generic.HashSet<int>();
    System.Collections.Generic.HashSet<int> selF = new System.Collections.Generic.HashSet<int>();
    System.Collections.Generic.HashSet<long> selE = new System.Collections.Generic.HashSet<long>();

    // Parametri regolabili
    public double PropPct = 15;                     // dimensione area proporzionale, % del diametro oggetto
    public double WeldPct = 0.5;                    // soglia unione, % del diametro oggetto
    int[][] eMirror = new int[3][];                 // indice mirror speculare per asse (-1 = nessuno)
    double eDiag = 1;                                // diagonale bounding box (per la % proporzionale)
    public double OpPct = 3;                         // soglia operazioni (separa/intaglia/estrai/stacca) %Ø
    public double SnapPct = 5;                       // soglia aggancio, %
    int snapHit = -1;                                // vertice colpito dall'aggancio
    public double UvAngle = 66;                      // angolo smart project UV (°)
    public Color PaintColor = Color.FromArgb(215, 60, 60);

    // Texture paint
    public int PaintSize = 24;
    public double PaintHardness = 0.5;             // 0=morbido 1=duro: sfuma solo il bordo
    string eInfo = "";
    Bitmap paintBmp;
    string paintId;
    bool painting;
    V3[] paintW;                                    // posizioni vertici in world (stroke)
    Mesh paintMesh;
    Point paintLast;

    // ---------- Selezione / Brush ----------
    public SelStyle SelectStyle = SelStyle.Rect;
    public BrushKind Brush = BrushKind.None;
    public double BrushRadius = 70, BrushStrength = 0.5;   // raggio in pixel
    public int BrushFalloff = 0;                           // come la tendina Caduta: 0 morbida,1 lineare,2 piatta; 3 punta,4 radice
    public bool SelVisibleOnly;                            // X-ray OFF: muovi solo ciò che è visibile
    public bool BrushBack;                                 // X-ray ON: il brush penetra anche dietro
    bool marq, marqAdd, marqSub;
    Point marqStart, marqNow;
    bool marqObj;                                   // marquee a livello oggetti (Object Mode)
    System.Collections.Generic.List<Point> lasso = new System.Collections.Generic.List<Point>();
    bool brushing;
    Point brushPrev, brushNow;
    Point hover;
    bool hoverIn;
    System.Collections.Generic.Dictionary<string, float[]> masks
        = new System.Collections.Generic.Dictionary<string, float[]>();   // id oggetto → mask per vertice
    EMesh bMesh;
    V3[] bNormals;
    System.Collections.Generic.List<int>[] bNb;
    Timer bTimer;
    double bSize;
    float[] bMask;                                  // per-vertice: forza 0-1 (Mask)
    public System.Nullable<bool> ForceCtrl;          // override test (null = tasto Ctrl reale)
    bool moveCtl;            // Move normale: Ctrl attivo durante il trascinamento
    bool dragCommitted;      // l'oggetto è stato effettivamente spostato/ruotato
    System.Collections.Generic.Dictionary<SceneObject, double[]> grp
        = new System.Collections.Generic.Dictionary<SceneObject, double[]>();
    V3 grpC;
    bool eDrag, eMoved;
    Point eDown;
    EMesh eBase;
    System.Collections.Generic.HashSet<int> eAff;
    double eDepth;
    int eLock;              // asse vincolo drag: -1 nessuno, 0,1,2
    int eKind;              // 0 punto, 1 area
    Point eLast;            // ultima posizione mouse per la modifica area
    V3 eDelta;              // spostamento corrente
    V3 eCenterW;            // centro area (asse vincolo)
    int eEff;               // simmetria attiva per l'operazione in corso
    public int SymMask;     // assi di simmetria (bit X=1,Y=2,Z=4): il mirror è interno al drag
    public bool PropOn;     // proportional editing
    public int PropFalloff; // 0 liscio,1 sfera,2 punta,3 radice
    System.Collections.Generic.Dictionary<int, double> eProp;

    // ---- Coltello, anteprima di snap ----
    public bool KnifeOn;
    public int SnapMode;            // 0 nessuno,1 centro,2 vertici,3 edge,4 mezzeria
    int[][] bMir;                    // mirror indices per asse del mesh live
    /// <summary>
    /// Being static, one copy is shared by every Viewport3D instance.
    /// </summary>
    static EMesh clip;               // appunti: vertici+facce copiati (incolla come blocco unito)

    // ---------- Solo forma ----------
    public bool ShapeCapturing;
    double[] shapeBase;
    string shapeName;

    // ---------- Rig ----------
    public bool RigMode, RigRest, RigNames;
    public bool RigXray = true;
    public int SelBone = -1;
    int rigBone = -1;
    double rigLever;
    int rigRing;
    double rigRingA0, rigRingSign;
    PointF rigPivot;
    bool rigDrag, rigMoved;
    Point rigDown;
    Bone rigStart;
    V3 rigHeadW, rigTip;
    double rigDepth;
    double[][] rigWorldStart;
    /// <summary>
    /// Same red, green and blue as the X, Y and Z axis lines drawn by DrawAxes.
    /// </summary>
    static readonly Color[] RingCol = { Color.FromArgb(224, 70, 70), Color.FromArgb(75, 205, 110), Color.FromArgb(70, 130, 245) };
    public bool WeightMode, RigIK;
    public int IKLen = 2;
    bool wPaint;
    V3[] wNormals;
    Point wLast;
    System.Collections.Generic.List<double[]> ikSnap;
    public System.Collections.Generic.List<PrintPiece> PrintPieces;

    public bool Realistic;
    public bool Ortho;      // vista ortogonale (niente prospettiva)

    // ---------- Guide di riferimento (sfondo) ----------
    const int GzR = 35;
    const float GzL = 22f, GzDot = 8f;
    static readonly Color[] gzCol = { Color.FromArgb(255, 140, 45), Color.FromArgb(45, 165, 225),
        Color.FromArgb(225, 55, 100), Color.FromArgb(55, 205, 120) };
    static readonly string[] gzTxt = { "Lato", "Alto", "Fronte", "Spalle" };
    static readonly string[] gzView = { "Front", "Front(R)", "Lato", "Lato(R)", "Libera" };
    Bitmap refBmp; string refKey; V3 refR, refU;   // plane the image is projected onto

    /// <summary>
    /// User painting with optimized double buffering redraws the whole control each frame without
    /// flicker, and ResizeRedraw repaints on every resize; TabStop lets the control take focus,
    /// which OnMouseDown requests.
    /// </summary>
    public Viewport3D()
    {
        Dock = DockStyle.Fill;
        BackColor = Theme.Bg0;
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                 ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        TabStop = true;
    }

    /// <summary>
    /// Spherical coordinates around target. With yaw = pitch = 0 the camera sits on +Z at target +
    /// (0, 0, distance). With the initial values (yaw 0.65, pitch 0.42, distance 13) the offset is
    /// about (7.18, 5.30, 9.45), so the camera starts near (7.18, 5.95, 9.45).
    /// </summary>
    V3 CamPos()
    {
        double cp = Math.Cos(pitch);
        return target + new V3(Math.Sin(yaw) * cp, Math.Sin(pitch), Math.Cos(yaw) * cp) * distance;
    }

    /// <summary>
    /// fwd points from the camera to target, right is fwd crossed with world up, and up closes the
    /// frame. The cross product collapses if fwd becomes vertical, which is why orbiting clamps
    /// pitch to ±1.45 rad.
    /// </summary>
    void Basis(out V3 right, out V3 up, out V3 fwd)
    {
        V3 cam = CamPos();
        fwd = (target - cam).Unit();
        right = fwd.Cross(new V3(0, 1, 0)).Unit();
        up = right.Cross(fwd).Unit();
    }

    // Proiezione sullo schermo; false se il punto è dietro il piano vicino.
    bool Project(V3 p, out PointF q, out double z)
    {
        V3 ri, up, fw; Basis(out ri, out up, out fw);
        V3 rel = p - CamPos();
        // z is depth along the view direction, not Euclidean distance; perspective divides by it,
        // and callers use it to sort and pick faces.
        z = rel.Dot(fw);
        if (z < NearPlane) { q = new PointF(); return false; }
        // Pixels per world unit. At 800x600 and depth 10 this is 600·0.92/10 = 55.2, so a point
        // one unit right of the view axis lands 55.2 px right of the centre. In ortho mode the
        // camera distance replaces depth, so every point gets the same scale.
        double s = Math.Min(Width, Height) * 0.92 / (Ortho ? distance : z);
        // Screen Y grows downward, so the up component is subtracted.
        q = new PointF((float)(Width * 0.5 + rel.Dot(ri) * s), (float)(Height * 0.5 - rel.Dot(up) * s));
        return true;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // A zero BgArgb, fully transparent black, is treated as not set and falls back to the
        // theme colour.
        g.Clear(Scene != null && Scene.Env != null && Scene.Env.BgArgb != 0 ? Color.FromArgb(Scene.Env.BgArgb) : Theme.Bg0);
        DrawGrid(g);
        DrawRef(g);
        // The software face renderer below runs only when DrawGl returns false.
        bool gl = Scene != null && DrawGl(g);
        if (Scene != null && !gl)
        {
            var faces = new System.Collections.Generic.List<DrawFace>();
            foreach (var o in Scene.Objects) Collect(o, faces);
            // Above 12000 faces, anti-aliasing is switched off, unselected faces that are smaller
            // than a pixel are skipped, and only selected faces get an outline.
            bool heavy = faces.Count > 12000;
            if (heavy) g.SmoothingMode = SmoothingMode.None;
            var arr = faces.ToArray();
            var keys = new double[arr.Length];
            // Keys are negated depths, so the ascending sort puts the farthest faces first and
            // nearer faces paint over them; Array.Sort reorders arr in step with keys.
            for (int i = 0; i < arr.Length; i++) keys[i] = -arr[i].D;
            Array.Sort(keys, arr);   // dal più lontano al più vicino
            using (var fill = new SolidBrush(Color.White))
            using (var edge = new Pen(Color.FromArgb(65, Color.White), 1f))
            using (var selPen = new Pen(Color.FromArgb(210, Theme.Sel), 1.6f))
            {
                foreach (var f in arr)
                {
                    if (heavy && !f.Selected)
                    {
                        float x0 = f.P[0].X, x1 = x0, y0 = f.P[0].Y, y1 = y0;
                        for (int i = 1; i < f.P.Length; i++)
                        {
                            var pt = f.P[i];
                            if (pt.X < x0) x0 = pt.X;
                            if (pt.X > x1) x1 = pt.X;
                            if (pt.Y < y0) y0 = pt.Y;
                            if (pt.Y > y1) y1 = pt.Y;
                        }
                        // Both the width and the height of the face's screen box must be under 0.8
                        // px for it to be skipped; a thin sliver that is long in one direction is
                        // still drawn.
                        if (x1 - x0 < 0.8f && y1 - y0 < 0.8f) continue;   // faccia sotto il pixel
                    }
                    fill.Color = f.C;
                    g.FillPolygon(fill, f.P);
                    // Realistic mode drops the faint wire edges on unselected faces; selected
                    // faces keep their highlight outline in every mode.
                    if ((!heavy && !Realistic) || f.Selected) g.DrawPolygon(f.Selected ? selPen : edge, f.P);
                }
            }
        }
        // Overlays follow the scene in this order so each one is painted on top of the previous
        // layers.
        if (EditMode && Selected != null && Scene != null) DrawEdit(g);
        DrawTools(g);
        if (RigMode && Scene != null) DrawRig(g);
        DrawAxes(g);
        DrawOverlay(g);
    }

    void Collect(SceneObject o, System.Collections.Generic.List<DrawFace> list)
    {
        // Hidden objects contribute no faces, and Hit skips them too, so they can be neither seen
        // nor clicked here.
        if (o.Hidden) return;
        var m = Meshes.For(o);
        var w = new V3[m.V.Length];
        var sp = new PointF[m.V.Length];
        var dz = new double[m.V.Length];
        for (int i = 0; i < w.Length; i++)
        {
            w[i] = Meshes.Transform(m.V[i], o);
            // If any vertex lies behind the near plane the whole object is dropped for this frame;
            // faces are not clipped.
            if (!Project(w[i], out sp[i], out dz[i])) return;
        }
        V3 light = new V3(0.3, 0.8, -0.5).Unit();
        Color baseC = Color.FromArgb(o.ColorArgb);
        foreach (var f in m.F)
        {
            V3 n = (w[f.I[1]] - w[f.I[0]]).Cross(w[f.I[2]] - w[f.I[0]]).Unit();
            // Shading ranges from 0.34 to 0.92 of the base colour. The absolute value lights a
            // face the same whichever way its normal points. Example: a face lit head-on gets k =
            // 0.92, so a red channel of 200 becomes 184.
            double k = 0.34 + 0.58 * Math.Abs(n.Dot(light));
            Color c = Color.FromArgb(baseC.A, (int)Math.Min(255.0, baseC.R * k),
                (int)Math.Min(255.0, baseC.G * k), (int)Math.Min(255.0, baseC.B * k));
            var pts = new PointF[f.I.Length];
            double d = 0;
            for (int i = 0; i < f.I.Length; i++) { pts[i] = sp[f.I[i]]; d += dz[f.I[i]]; }
            // Depth is the average of the face's vertex depths, used only for the far-to-near
            // sort. Faces are flagged as selected only in Object Mode, because Edit Mode draws its
            // own selection.
            list.Add(new DrawFace { P = pts, D = d / f.I.Length, C = c, Selected = Multi.Contains(o) && !EditMode });
        }
    }

    void DrawGrid(Graphics g)
    {
        // Draws 21 lines in each direction on the y = 0 plane, spanning −10..10; the i = 0 lines
        // through the origin are brighter and thicker. A line whose end is behind the near plane
        // is omitted whole.
        for (int i = -10; i <= 10; i++)
        {
            PointF a, b; double d;
            Color c = i == 0 ? Color.FromArgb(90, 98, 110) : Color.FromArgb(38, 42, 49);
            if (Project(new V3(i, 0, -10), out a, out d) && Project(new V3(i, 0, 10), out b, out d))
                using (var p = new Pen(c, i == 0 ? 1.4f : 1f)) g.DrawLine(p, a, b);
            if (Project(new V3(-10, 0, i), out a, out d) && Project(new V3(10, 0, i), out b, out d))
                using (var p = new Pen(c, i == 0 ? 1.4f : 1f)) g.DrawLine(p, a, b);
        }
    }

    void DrawAxes(Graphics g)
    {
        PointF o, x, y, z; double d;
        // Nothing is drawn if the world origin itself is behind the near plane.
        if (!Project(new V3(), out o, out d)) return;
        // An axis whose tip is behind the near plane is not drawn.
        bool hx = Project(new V3(2, 0, 0), out x, out d);
        bool hy = Project(new V3(0, 2, 0), out y, out d);
        bool hz = Project(new V3(0, 0, 2), out z, out d);
        if (hx) using (var p = new Pen(Color.FromArgb(230, 224, 70, 70), 2f)) g.DrawLine(p, o, x);
        if (hy) using (var p = new Pen(Color.FromArgb(230, 75, 205, 110), 2f)) g.DrawLine(p, o, y);
        if (hz) using (var p = new Pen(Color.FromArgb(230, 70, 130, 245), 2f)) g.DrawLine(p, o, z);
        if (hx) g.DrawString("X", axis, Brushes.IndianRed, x);
        if (hy) g.DrawString("Y", axis, Brushes.LightGreen, y);
        if (hz) g.DrawString("Z", axis, Brushes.CornflowerBlue, z);
    }

    void DrawOverlay(Graphics g)
    {
        DrawPrintBed(g);
        DrawGizmo(g);
    }

    void DrawCompassAxis(Graphics g, int cx, int cy, V3 dir, string label, Color c, V3 r, V3 u)
    {
        // The direction is projected onto the camera right/up vectors and scaled to 18 px; screen
        // Y is flipped as in Project.
        float ex = (float)(cx + dir.Dot(r) * 18);
        float ey = (float)(cy - dir.Dot(u) * 18);
        using (var p = new Pen(c, 2f)) g.DrawLine(p, cx, cy, ex, ey);
        using (var b = new SolidBrush(c)) g.DrawString(label, axis, b, ex - 4f, ey - 7f);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        Focus();
        // Both are reset on every press so move deltas never jump from the previous gesture.
        last = down = e.Location;
        // il widget degli assi sopra gli altri comandi
        if (e.Button == MouseButtons.Left && GizmoClick(e.Location)) return;
        if (e.Button == MouseButtons.Right)
        {
            // Shift+right pans; plain right orbits around the pivot, and LeaveOrtho is called
            // before orbiting starts.
            if ((ModifierKeys & Keys.Shift) == Keys.Shift) pan = true;
            else
            {
                orbit = true;
                orbitPivot = PivotPoint();   // come Blender: by default around the pivot
                LeaveOrtho();
            }
            Capture = true;
        }
        else if (e.Button == MouseButtons.Middle) { pan = true; Capture = true; }
        else if (e.Button == MouseButtons.Left)
        {
            if (RigMode) { RigDown(e); return; }
            if (EditMode && Selected != null) { EditDown(e); return; }
            var hit = Hit(e.Location);
            bool shift = (ModifierKeys & Keys.Shift) == Keys.Shift;
            // Clicking empty space starts an object-level rubber band; Shift passed along tells it
            // how to combine with the current group.
            if (hit == null) { StartObjMarquee(e.Location, shift); return; }   // rubber-band at object level
            if (shift)
            {
                // Shift toggles membership. If the removed object was the active one, another
                // remaining member becomes active, or none when the group is now empty.
                if (Multi.Contains(hit)) { Multi.Remove(hit); if (_sel == hit) _sel = System.Linq.Enumerable.LastOrDefault(Multi); }
                else { Multi.Add(hit); _sel = hit; }
                if (SelectionChanged != null) SelectionChanged(this, EventArgs.Empty);
                Invalidate(); return;
            }
            // Clicking an object that already belongs to a group of two or more keeps the group,
            // so dragging moves all of it; any other click selects that object alone.
            bool dragPick = Multi.Contains(hit) && Multi.Count >= 2;
            if (!dragPick) { Multi.Clear(); Multi.Add(hit); }
            _sel = hit;
            if (SelectionChanged != null) SelectionChanged(this, EventArgs.Empty);
            Invalidate();
            if (Selected != null && Rig.IsRigged(Selected))
                Say("Questa figura ha uno scheletro: si muove dalla modalità rig (osso radice).");
            // Drag starts only outside Select mode and never for rigged figures, which the message
            // above points to rig mode instead.
            if (Selected != null && Mode != ToolMode.Select && !Rig.IsRigged(Selected))
            {
                dragCommitted = false;
                drag = true;
                moveCtl = CtrlDown();
                CaptureGroup();
                Capture = true;
                sx = Selected.X; sy = Selected.Y; sz = Selected.Z;
                srx = Selected.RX; sry = Selected.RY; srz = Selected.RZ;
                ssx = Selected.SX; ssy = Selected.SY; ssz = Selected.SZ;
                // If the mouse ray misses the horizontal plane at the object's height, the object
                // origin stands in as the grab point.
                if (!RayPlane(e.Location, sy, out dragGrab)) dragGrab = new V3(sx, sy, sz);
            }
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (EditMode && (Brush != BrushKind.None) && !brushing)
        {
            hover = e.Location; hoverIn = true; Invalidate();
        }
        // Per-event delta since the last handled move, used by orbit and pan; the object drag
        // below uses offsets from down instead.
        int dx = e.X - last.X, dy = e.Y - last.Y;
        if (!orbit && !pan && !drag && !eDrag)
            Cursor = OverGizmo(e.Location) ? Cursors.Hand : Cursors.Default;
        if (orbit)
        {
            V3 ri, up, fw; Basis(out ri, out up, out fw);
            V3 o0 = orbitPivot - target;
            // The pivot is expressed in the camera frame before rotating; after rotating, target
            // is moved so the pivot has the same camera-relative coordinates, keeping it fixed on
            // screen.
            double ax = o0.Dot(ri), ay = o0.Dot(up), az = o0.Dot(fw);
            // 0.008 rad per pixel. Pitch is clamped to ±1.45 rad, just short of vertical, so Basis
            // never degenerates.
            yaw -= dx * 0.008; pitch = Math.Max(-1.45, Math.Min(1.45, pitch + dy * 0.008));
            V3 ri2, up2, fw2; Basis(out ri2, out up2, out fw2);
            target = orbitPivot - (ri2 * ax + up2 * ay + fw2 * az);
            last = e.Location; Invalidate(); Update();
        }
        else if (pan)
        {
            V3 r, u, f; Basis(out r, out u, out f);
            // Pan speed is proportional to camera distance; at distance 13 and a 600 px tall
            // control one pixel moves the target by about 0.0217 units. Heights under 300 are
            // treated as 300.
            double s = distance / Math.Max(300, Height);
            target = target - r * dx * s + u * dy * s;
            last = e.Location; Invalidate(); Update();
        }
        else if (rigDrag) { RigMoveTo(e.Location); }
        else if (brushing) { BrushMove(e.Location); }
        else if (marq) { MarqueeMove(e.Location); }
        else if (eDrag) { EditMove(e); }
        else if (drag && Selected != null)
        {
            int dx2 = e.X - down.X, dy2 = e.Y - down.Y;
            if (!dragCommitted)
            {
                // A 3 px Manhattan dead zone keeps a plain click from counting as an edit;
                // EditStarted fires once, on the first move past it.
                if (Math.Abs(dx2) + Math.Abs(dy2) < 3) return;
                dragCommitted = true;
                if (EditStarted != null) EditStarted(this, EventArgs.Empty);
            }
            if (Mode == ToolMode.Move)
            {
                bool newCtl = CtrlDown();
                if (newCtl != moveCtl)
                {
                    moveCtl = newCtl;
                    // Ctrl appena premuto/rilasciato: ricomincio da questo punto
                    // senza saltare (come Blender, che congela il delta).
                    down = e.Location; dx2 = 0; dy2 = 0;
                    sx = Selected.X; sy = Selected.Y; sz = Selected.Z;
                    CaptureGroup();
                    if (!RayPlane(e.Location, sy, out dragGrab)) dragGrab = new V3(sx, sy, sz);
                }
                if (Ortho || newCtl)
                {
                    // Screen-plane move: the object follows the mouse at its own depth.
                    V3 ri, up, fw; Basis(out ri, out up, out fw);
                    double depth = distance;
                    PointF sp;
                    if (!Ortho && !Project(new V3(sx, sy, sz), out sp, out depth))
                        depth = distance;
                    // Inverse of the Project scale at the object's depth, so the object moves one
                    // pixel on screen per pixel of mouse travel. If the object origin is behind
                    // the near plane the camera distance is used instead.
                    double s = (Ortho ? distance : depth) / (Math.Min(Width, Height) * 0.92);
                    V3 d = ri * (dx2 * s) + up * (-dy2 * s);
                    Selected.X = sx + d.X; Selected.Y = sy + d.Y; Selected.Z = sz + d.Z;
                }
                else
                {
                    V3 hit2;
                    // Ground move: the object slides on the horizontal plane at its start height,
                    // and Y stays fixed. When the ray misses the plane the object keeps its last
                    // position for this frame.
                    if (RayPlane(e.Location, sy, out hit2))
                    {
                        Selected.X = sx + (hit2.X - dragGrab.X);
                        Selected.Y = sy;
                        Selected.Z = sz + (hit2.Z - dragGrab.Z);
                    }
                }
            }
            else if (Mode == ToolMode.Rotate)
            {
                // 0.012 rad per pixel from the drag start: horizontal motion turns around Y,
                // vertical motion around X.
                Selected.RY = sry - dx2 * 0.012;
                Selected.RX = srx + dy2 * 0.012;
            }
            else // Scale uniforme
            {
                // Right and up both enlarge. Example: 50 px right and 25 px up gives 1 + 75·0.008
                // = 1.6. The factor never drops below 0.08, so dragging far down or left cannot
                // flip or collapse the object.
                double f = Math.Max(0.08, 1.0 + (dx2 - dy2) * 0.008);
                Selected.SX = ssx * f; Selected.SY = ssy * f; Selected.SZ = ssz * f;
            }
            ApplyGroup();
            if (SceneDragging != null) SceneDragging(this, EventArgs.Empty);
            Invalidate(); Update();
        }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        // Rig, brush and marquee gestures consume the release themselves and skip the generic
        // reset below.
        if (rigDrag) { RigEnd(); return; }
        if (brushing) { BrushEnd(); return; }
        if (marq) { MarqueeEnd(); return; }
        // Computed before the flags are cleared. A click that never passed the dead zone does not
        // raise SceneChanged.
        bool changed = (eDrag && eMoved) || (drag && dragCommitted);
        orbit = pan = drag = eDrag = false; Capture = false;
        if (changed)
        {
            if (SceneChanged != null) SceneChanged(this, EventArgs.Empty);
            Say("Spostamento completato");
        }
        Invalidate();
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        if (EditMode && eDrag && PropOn)
        {
            // While dragging with proportional editing, each wheel notch resizes the area by a
            // factor of 1.12, kept between 1% and 200%, and the current move is reapplied at the
            // last mouse position so the new size shows at once.
            PropPct = Math.Max(1, Math.Min(200, PropPct * (e.Delta > 0 ? 1.12 : 1.0 / 1.12)));
            RecomputeProp();
            if (eMoved) EditMoveTo(eLast);
            ToolsNotify();
            Invalidate();
        }
        else
        {
            // One notch (delta 120) multiplies the distance by 0.88, so 13 becomes 11.44;
            // reversing divides by 0.88. The distance is kept between 1e-4 and 1e7.
            distance = Math.Max(0.0001, Math.Min(1e7, distance * Math.Pow(0.88, e.Delta / 120.0)));
            Invalidate(); Update();
        }
    }

    bool PointInPolygon(Point p, PointF[] poly)
    {
        bool inside = false;
        // Even-odd ray casting toward +X: each edge that straddles the point's row and crosses to
        // its right flips the result. Edges with equal end Y fail the first test, so the division
        // never runs on them.
        for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
        {
            if ((poly[i].Y > p.Y) != (poly[j].Y > p.Y) &&
                p.X < (poly[j].X - poly[i].X) * (p.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X)
                inside = !inside;
        }
        return inside;
    }

    /// <summary>
    /// Returns the object owning the face under the pixel with the smallest average depth, so the
    /// nearest face wins across all objects, not the nearest object origin. Returns null without a
    /// scene or on a miss.
    /// </summary>
    SceneObject Hit(Point p)
    {
        if (Scene == null) return null;
        SceneObject best = null;
        double bestZ = double.MaxValue;
        foreach (var o in Scene.Objects) if (!o.Hidden)
        {
            var m = Meshes.For(o);
            var w = new V3[m.V.Length];
            var sp = new PointF[m.V.Length];
            var dz = new double[m.V.Length];
            bool ok = true;
            for (int i = 0; i < m.V.Length; i++)
            {
                w[i] = Meshes.Transform(m.V[i], o);
                // Objects partly behind the near plane are skipped, matching Collect, which does
                // not draw them either.
                if (!Project(w[i], out sp[i], out dz[i])) { ok = false; break; }
            }
            if (!ok) continue;
            foreach (var f in m.F)
            {
                var pts = new PointF[f.I.Length];
                double d = 0;
                for (int i = 0; i < f.I.Length; i++) { pts[i] = sp[f.I[i]]; d += dz[f.I[i]]; }
                d /= f.I.Length;
                if (d < bestZ && PointInPolygon(p, pts)) { bestZ = d; best = o; }
            }
        }
        return best;
    }

    // Ray from the mouse onto the horizontal plane y = planeY.
    bool RayPlane(Point p, double planeY, out V3 hit)
    {
        V3 ri, up, fw; Basis(out ri, out up, out fw);
        double view = Math.Min(Width, Height) * 0.92;
        // Builds the inverse of Project: dividing the pixel offset by the same view scale gives
        // the ray's slope per unit of depth along fwd.
        V3 dir = (fw + ri * ((p.X - Width * 0.5) / view) +
                  up * (-(p.Y - Height * 0.5) / view)).Unit();
        V3 orig = CamPos();
        if (Ortho)
        {
            dir = fw;
            // In ortho mode rays are parallel to fwd and start offset on the camera plane, scaled
            // by distance to match Project's ortho scale.
            orig = orig + ri * ((p.X - Width * 0.5) / view * distance) +
                          up * (-(p.Y - Height * 0.5) / view * distance);
        }
        // Fails when the ray is nearly parallel to the plane or the plane lies behind the ray
        // start (tt ≤ 0), for example looking upward at a plane below the camera.
        if (Math.Abs(dir.Y) < 1e-6) { hit = new V3(); return false; }
        double tt = (planeY - orig.Y) / dir.Y;
        if (tt <= 0) { hit = new V3(); return false; }
        hit = orig + dir * tt;
        return true;
    }

    /// <summary>
    /// The near plane scales with zoom at 0.1% of the distance, 0.013 at distance 13, with 1e-7 as
    /// the floor.
    /// </summary>
    public double NearPlane { get { return Math.Max(1e-7, distance * 0.001); } }

    // Inquadra la selezione (o tutta la scena se non c'è selezione).
    public void FrameSelection()
    {
        if (Scene == null) return;
        // A copy of the set is taken so the loop walks a stable list; with nothing selected every
        // scene object is framed.
        var list = Multi.Count > 0 ? new System.Collections.Generic.List<SceneObject>(Multi)
                                   : Scene.Objects;
        bool any = false;
        V3 mn = new V3(), mx = new V3();
        foreach (var o in list)
            foreach (var v in Meshes.For(o).V)
            {
                V3 w = Meshes.Transform(v, o);   // include scala/rotazione: niente clipping a camera troppo vicina
                if (!any) { mn = mx = w; any = true; }
                else
                {
                    mn = new V3(Math.Min(mn.X, w.X), Math.Min(mn.Y, w.Y), Math.Min(mn.Z, w.Z));
                    mx = new V3(Math.Max(mx.X, w.X), Math.Max(mx.Y, w.Y), Math.Max(mx.Z, w.Z));
                }
            }
        if (!any) return;
        target = (mn + mx) * 0.5;
        // The largest box extent sets the distance at 1.7 times that size: a 2×4×1 box gives
        // distance 6.8. A degenerate box still gets a positive distance from the 1e-6 floor. Yaw
        // and pitch are left unchanged.
        double dim = Math.Max(mx.X - mn.X, Math.Max(mx.Y - mn.Y, mx.Z - mn.Z));
        distance = Math.Max(0.0001, Math.Max(dim, 1e-6) * 1.7);
        Invalidate(); Update();
    }
}
