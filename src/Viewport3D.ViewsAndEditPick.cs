/*
 * This partial viewport switches between a free camera and named orthographic views, draws and
 * handles a clickable axis gizmo, overlays reference images in orthographic views and picks and
 * selects mesh elements for shape editing. SetView saves the free yaw and pitch when an axis view
 * is entered and restores them on return. ToggleAxisView and GizmoClick both route through
 * SetView, which raises ViewChanged. In edit mode, EditDown picks through PickEdit, which projects
 * every vertex of the selected object, then updates selV, selE or selF. BeginEditDrag records the
 * starting mesh, depth and centre before a drag moves anything.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

public partial class Viewport3D : Control
{
    /// <summary>
    /// Raised by SetView and LeaveOrtho after ViewName has changed.
    /// </summary>
    public event EventHandler ViewChanged;
    /// <summary>
    /// Raised by Say after EditMessage has been updated, including when it is cleared to an empty
    /// string.
    /// </summary>
    public event EventHandler EditChanged;

    // ---------------- view ----------------
    public void SetView(string name)
    {
        // Tornando da una vista ortogonale a quella libera, si riprende l'angolazione
        // che c'era prima.
        if (name == "Libera")
        {
            // haveFree stays false until an axis view has saved angles, so going free before that
            // keeps the current yaw and pitch.
            if (haveFree) { yaw = freeYaw; pitch = freePitch; }
            Ortho = false;
        }
        else
        {
            // Saving only while still free means that moving from one axis view to another does
            // not overwrite the stored free angles with axis angles.
            if (!Ortho) { freeYaw = yaw; freePitch = pitch; haveFree = true; }
            Ortho = true;
            switch (name)
            {
                case "Fronte": yaw = 0; pitch = 0; break;
                case "Retro": yaw = Math.PI; pitch = 0; break;
                case "Lato": yaw = Math.PI / 2; pitch = 0; break;
                case "Sinistra": yaw = -Math.PI / 2; pitch = 0; break;
                // Top and bottom views stop 0.0005 rad short of ±π/2 instead of looking exactly
                // vertically.
                case "Basso": yaw = 0; pitch = -Math.PI / 2 + 0.0005; break;
                // Any unrecognised name, including "Alto" itself, falls here, and ViewName is
                // rewritten to "Alto".
                default: name = "Alto"; yaw = 0; pitch = Math.PI / 2 - 0.0005; break;
            }
        }
        ViewName = name;
        Invalidate();
        if (ViewChanged != null) ViewChanged(this, EventArgs.Empty);
    }

    // Un clic su Fronte/Retro/Lato/Sinistra/Alto/Basso fissa quella vista; un secondo
    // clic sulla stessa la vede dal lato opposto. Cosi' basta una ordinaria per girare
    // il personaggio di schiena, invece di inseguire l'angolazione esatta opposta.
    public void ToggleAxisView(int axis)
    {
        // Axis 0 pairs Lato with Sinistra, axis 1 pairs Alto with Basso and any other value pairs
        // Fronte with Retro; for example, axis 2 from Fronte gives Retro, and again gives Fronte.
        string a = axis == 0 ? "Lato" : axis == 1 ? "Alto" : "Fronte";
        string b = axis == 0 ? "Sinistra" : axis == 1 ? "Basso" : "Retro";
        // Only an exact match with the first view of the pair flips to the second, so from Libera
        // or the second view the first is chosen.
        SetView(ViewName == a ? b : a);
    }

    /// <summary>
    /// True while a camera drag, edit drag, brush stroke or marquee is in progress.
    /// </summary>
    public bool IsDragging { get { return drag || eDrag || brushing || marq; } }

    public static int ViewPlane(string name)
    {
        // Gives the reference plane index 0–5 used by Scene.RefFor; Libera or any other name gives
        // -1, so DrawRef shows nothing.
        return name == "Fronte" ? 0 : name == "Lato" ? 1 : name == "Alto" ? 2
             : name == "Retro" ? 3 : name == "Sinistra" ? 4 : name == "Basso" ? 5 : -1;
    }

    /// <summary>
    /// Unlike SetView("Libera"), this keeps the current yaw and pitch instead of restoring the
    /// saved free angles, and raises ViewChanged only when the view actually changes.
    /// </summary>
    void LeaveOrtho()
    {
        if (Ortho)
        {
            Ortho = false;
            ViewName = "Libera";
            if (ViewChanged != null) ViewChanged(this, EventArgs.Empty);
        }
    }

    // Il punto di ribaltamento quando ci sono piu' figure insieme: la scena va
    // intesa come un unico oggetto da ruotare, non come tante scene una per una
    // ciascuna ruotata sul proprio centro.
    V3 PivotPoint()
    {
        // With no scene, or no vertices at all, the pivot is the origin.
        if (Scene == null) return new V3(0, 0, 0);
        // A non-empty multi-selection limits the pivot to those objects, otherwise every scene
        // object counts.
        var objs = Multi.Count > 0 ? new List<SceneObject>(Multi) : Scene.Objects;
        bool any = false; V3 lo = new V3(0, 0, 0), hi = lo;
        foreach (var ob in objs)
            foreach (var v in Meshes.For(ob).V)
            {
                V3 w = Meshes.Transform(v, ob);
                // The first vertex seeds both corners, so the box is not anchored to the origin;
                // the pivot is the box centre, not the vertex average, so vertices spanning x from
                // -1 to 3 give x = 1.
                if (!any) { lo = hi = w; any = true; continue; }
                lo = new V3(Math.Min(lo.X, w.X), Math.Min(lo.Y, w.Y), Math.Min(lo.Z, w.Z));
                hi = new V3(Math.Max(hi.X, w.X), Math.Max(hi.Y, w.Y), Math.Max(hi.Z, w.Z));
            }
        return any ? (lo + hi) * 0.5 : new V3(0, 0, 0);
    }

    // ---------------- gizmo degli assi in alto a destra ----------------
    Point GzC() { return new Point(Width - 56, 56); }

    bool OverGizmo(Point p)
    {
        Point c = GzC();
        // Compares squared distances, so no square root is needed for the circle test.
        return (p.X - c.X) * (p.X - c.X) + (p.Y - c.Y) * (p.Y - c.Y) <= GzR * GzR;
    }

    void GizmoPoints(out PointF[] pts, out double[] depth)
    {
        V3 R, U, F; Basis(out R, out U, out F);
        Point c = GzC();
        V3[] ax = { new V3(1, 0, 0), new V3(0, 1, 0), new V3(0, 0, 1) };
        pts = new PointF[3]; depth = new double[3];
        for (int i = 0; i < 3; i++)
        {
            // Each world axis is projected onto the camera right and up vectors; screen Y is
            // subtracted because it grows downward.
            pts[i] = new PointF((float)(c.X + ax[i].Dot(R) * GzL), (float)(c.Y - ax[i].Dot(U) * GzL));
            // The dot with the forward vector ranks the axes by depth for drawing order and for
            // picking.
            depth[i] = ax[i].Dot(F);
        }
    }

    void DrawGizmo(Graphics g)
    {
        Point c = GzC();
        PointF[] p; double[] depth; GizmoPoints(out p, out depth);
        using (var b = new SolidBrush(Color.FromArgb(220, 34, 37, 44)))
            g.FillEllipse(b, c.X - GzR, c.Y - GzR, 2 * GzR, 2 * GzR);
        using (var pen = new Pen(Color.FromArgb(90, Theme.Line), 1f))
            g.DrawEllipse(pen, c.X - GzR, c.Y - GzR, 2 * GzR, 2 * GzR);
        int[] idx = { 0, 1, 2 };
        // Axes are drawn farthest first (descending depth), so nearer ones paint over them, as the
        // click picks the nearest. All lines are drawn before any disc, so the discs sit over every line.
        Array.Sort(idx, (a, b) => depth[b].CompareTo(depth[a]));
        foreach (int i in idx)
        {
            using (var pen = new Pen(gzCol[i], 2f))
                g.DrawLine(pen, c.X, c.Y, p[i].X, p[i].Y);
        }
        foreach (int i in idx)
        {
            float rr = GzDot;
            using (var b = new SolidBrush(gzCol[i]))
                g.FillEllipse(b, p[i].X - rr, p[i].Y - rr, 2 * rr, 2 * rr);
            using (var pen = new Pen(Color.FromArgb(160, 14, 15, 18), 1f))
                g.DrawEllipse(pen, p[i].X - rr, p[i].Y - rr, 2 * rr, 2 * rr);
            SizeF s = g.MeasureString(gzTxt[i], axis);
            // The 0.5 pixel offset centres the label text on its disc.
            g.DrawString(gzTxt[i], axis, Brushes.White, p[i].X - s.Width / 2 + 0.5f, p[i].Y - s.Height / 2 + 0.5f);
        }
    }

    bool GizmoClick(Point p)
    {
        if (!OverGizmo(p)) return false;
        PointF[] pts; double[] depth; GizmoPoints(out pts, out depth);
        // Any axis disc within 10 pixels of the click is a candidate.
        int hit = -1; double best = 10;
        for (int i = 0; i < 3; i++)
        {
            double d = Math.Sqrt((pts[i].X - p.X) * (pts[i].X - p.X) + (pts[i].Y - p.Y) * (pts[i].Y - p.Y));
            // best can only stay at 10 here, so the radius never shrinks; among candidates the
            // axis with the lowest depth wins, not the one nearest on screen.
            if (d <= best && (hit < 0 || depth[i] < depth[hit])) { hit = i; best = Math.Max(best, d); }
        }
        // A click inside the gizmo circle but away from every disc returns to the free view, and
        // returning true consumes the click either way.
        if (hit < 0) SetView("Libera");
        else ToggleAxisView(hit);
        return true;
    }

    /// <summary>
    /// Returns false when the GL renderer is unavailable or gives no bitmap, so the caller can draw
    /// another way; the bitmap is disposed once it is drawn.
    /// </summary>
    bool DrawGl(Graphics g)
    {
        if (!GlRender.Available) return false;
        V3 R, U, F; Basis(out R, out U, out F);
        int ms;
        Bitmap bmp = GlRender.Render(Scene, Multi, EditMode, Realistic, RigMode && RigXray, Width, Height, CamPos(), R, U, F, Ortho, distance, out ms);
        if (bmp == null) return false;
        using (bmp) g.DrawImageUnscaled(bmp, 0, 0);
        return true;
    }

    public void SimMouse(string kind, int x, int y, MouseButtons b, int delta)
    {
        // Builds a single-click event and feeds it to the ordinary mouse handlers; an unknown kind
        // does nothing.
        var e = new MouseEventArgs(b, 1, x, y, delta);
        switch (kind)
        {
            case "down": OnMouseDown(e); break;
            case "move": OnMouseMove(e); break;
            case "up": OnMouseUp(e); break;
            case "wheel": OnMouseWheel(e); break;
        }
    }

    public void LookAt(V3 p, double dist)
    {
        target = p;
        // Distance is kept at 0.0001 or more, so a zero or negative value cannot reach the
        // projection.
        distance = Math.Max(0.0001, dist);
        Invalidate();
    }

    public bool ProjectPoint(V3 p, out PointF q)
    {
        double z;
        // The depth that Project gives is dropped; only the screen point and visibility are
        // returned.
        return Project(p, out q, out z);
    }

    public void SelectVertices(IEnumerable<int> ids)
    {
        // Each of these selectors switches the element kind and empties all three sets, so only
        // one kind is ever selected at a time.
        Elem = EditElem.Vertex;
        selV.Clear(); selE.Clear(); selF.Clear();
        foreach (int i in ids) selV.Add(i);
        Invalidate();
    }

    public void SelectFaces(IEnumerable<int> ids)
    {
        Elem = EditElem.Face;
        selV.Clear(); selE.Clear(); selF.Clear();
        foreach (int i in ids) selF.Add(i);
        Invalidate();
    }

    public void SelectEdges(IEnumerable<long> ids)
    {
        Elem = EditElem.Edge;
        selV.Clear(); selE.Clear(); selF.Clear();
        foreach (long k in ids) selE.Add(k);
        Invalidate();
    }

    /// <summary>
    /// In orthographic views the camera distance sets the scale; in perspective the point's depth
    /// does.
    /// </summary>
    double ScaleAt(double z) { return Ortho ? distance : z; }

    // ---------------- immagini di riferimento ----------------
    public static Bitmap DecodeRef(string b64)
    {
        byte[] data = Convert.FromBase64String(b64);
        using (var ms = new MemoryStream(data))
        using (var im = Image.FromStream(ms))
            return new Bitmap(im);
    }

    public static string EncodeRef(Image im)
    {
        // The factor is capped at 1, so images are only shrunk: 4096×1024 gives k = 0.5 and
        // becomes 2048×512, while 1000×500 stays the same.
        double k = Math.Min(1.0, 2048.0 / Math.Max(im.Width, im.Height));
        // Math.Max keeps very thin images from rounding to a zero-pixel side.
        int w = Math.Max(1, (int)(im.Width * k));
        int h = Math.Max(1, (int)(im.Height * k));
        using (var bmp = new Bitmap(w, h))
        {
            using (var g = Graphics.FromImage(bmp))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(im, 0, 0, w, h);
            }
            using (var ms = new MemoryStream())
            {
                bmp.Save(ms, ImageFormat.Png);
                return Convert.ToBase64String(ms.ToArray());
            }
        }
    }

    V3 RefPoint(RefImg ri, double u, double v)
    {
        u += ri.X;
        v += ri.Y;
        // The image plane passes through the world origin, offset by (ri.X, ri.Y) along refR and
        // refU, which DrawRef sets from the camera basis before any call here.
        return refR * u + refU * v;
    }

    void DrawRef(Graphics g)
    {
        // Reference images appear only in orthographic named views.
        if (Scene == null || !Ortho) return;
        int plane = ViewPlane(ViewName);
        if (plane < 0) return;
        RefImg ri = Scene.RefFor(plane, false);
        if (ri == null || !ri.Show || string.IsNullOrEmpty(ri.Image)) return;
        V3 R, U, F; Basis(out R, out U, out F);
        refR = R; refU = U;
        // The cache is keyed by string reference, not content, so assigning a new string
        // re-decodes; a failed decode leaves refKey set and refBmp null, so the same string is not
        // retried on every paint.
        if (!ReferenceEquals(refKey, ri.Image))
        {
            if (refBmp != null) refBmp.Dispose();
            refBmp = null;
            refKey = ri.Image;
            try { refBmp = DecodeRef(ri.Image); } catch { refBmp = null; }
        }
        if (refBmp == null) return;
        double w = Math.Max(0.01, ri.Size);
        // Height keeps the bitmap aspect ratio: Size 2 with an 800×400 image gives h = 1.
        double h = w * refBmp.Height / refBmp.Width;
        int n = Ortho ? 1 : 10;
        using (var layer = new Bitmap(Math.Max(1, Width), Math.Max(1, Height), PixelFormat.Format32bppPArgb))
        {
            using (var lg = Graphics.FromImage(layer))
            using (var tile = new ImageAttributes())
            {
                lg.InterpolationMode = InterpolationMode.HighQualityBilinear;
                lg.PixelOffsetMode = PixelOffsetMode.Half;
                tile.SetWrapMode(WrapMode.TileFlipXY);
                // Each cell maps its projected top-left, top-right and bottom-left corners as a
                // parallelogram; row 0 is at the top, since v starts at h/2 and goes down.
                for (int row = 0; row < n; row++)
                    for (int col = 0; col < n; col++)
                    {
                        PointF o, p, q; double z;
                        if (!(Project(RefPoint(ri, -w / 2 + w * col / n, h / 2 - h * row / n), out o, out z)
                            && Project(RefPoint(ri, -w / 2 + w * (col + 1) / n, h / 2 - h * row / n), out p, out z)
                            && Project(RefPoint(ri, -w / 2 + w * col / n, h / 2 - h * (row + 1) / n), out q, out z)))
                            continue;
                        // si allarga un poco ogni riquadro per non lasciare fessure tra i pezzi (se sono più di uno)
                        float pad = n > 1 ? 1.5f : 0f;
                        var du = new PointF(p.X - o.X, p.Y - o.Y);
                        var dv = new PointF(q.X - o.X, q.Y - o.Y);
                        float lu = (float)Math.Sqrt(du.X * du.X + du.Y * du.Y);
                        float lv = (float)Math.Sqrt(dv.X * dv.X + dv.Y * dv.Y);
                        // eu and ev turn the 1.5 pixel pad into a fraction of the cell side, and
                        // cells one pixel or less across are not padded.
                        float eu = lu > 1 ? pad / lu : 0f;
                        float ev = lv > 1 ? pad / lv : 0f;
                        var p0 = new PointF(o.X - du.X * eu - dv.X * ev, o.Y - du.Y * eu - dv.Y * ev);
                        var p1 = new PointF(p.X + du.X * eu - dv.X * ev, p.Y + du.Y * eu - dv.Y * ev);
                        var p2 = new PointF(q.X - du.X * eu + dv.X * ev, q.Y - du.Y * eu + dv.Y * ev);
                        float cw = (float)refBmp.Width / n, chh = (float)refBmp.Height / n;
                        // The source rectangle grows by the same fractions in bitmap pixels so the
                        // image stays aligned with the enlarged target, and TileFlipXY fills
                        // samples beyond the bitmap edge by mirroring.
                        var src = new RectangleF(cw * col - cw * eu, chh * row - chh * ev, cw * (1f + 2f * eu), chh * (1f + 2f * ev));
                        // A failed draw of one cell is skipped so the rest of the image still
                        // paints.
                        try { lg.DrawImage(refBmp, new[] { p0, p1, p2 }, src, GraphicsUnit.Pixel, tile); } catch { }
                    }
            }
            var cm = new ColorMatrix();
            // Matrix33 scales alpha, clamped to 0..1; applying it once to the finished layer keeps
            // overlapping padded cells from compounding transparency.
            cm.Matrix33 = (float)Math.Max(0.0, Math.Min(1.0, ri.Opacity));
            using (var fade = new ImageAttributes())
            {
                fade.SetColorMatrix(cm);
                g.DrawImage(layer, new Rectangle(0, 0, Width, Height), 0, 0, layer.Width, layer.Height, GraphicsUnit.Pixel, fade);
            }
        }
        var cc = new PointF[4];
        V3[] corners = { RefPoint(ri, -w / 2, h / 2), RefPoint(ri, w / 2, h / 2), RefPoint(ri, w / 2, -h / 2), RefPoint(ri, -w / 2, -h / 2) };
        bool all = true; double cz;
        // The outline is drawn only when all four corners project.
        for (int k = 0; k < 4; k++) all &= Project(corners[k], out cc[k], out cz);
        if (all)
            using (var pen = new Pen(Color.FromArgb(120, Theme.Accent), 1f))
                g.DrawPolygon(pen, cc);
    }

    // ---------------- modifica della forma ----------------
    bool CtrlDown()
    {
        // When set, ForceCtrl overrides the real keyboard state.
        return ForceCtrl.HasValue ? ForceCtrl.Value : (ModifierKeys & Keys.Control) == Keys.Control;
    }

    void Say(string m)
    {
        EditMessage = m;
        if (EditChanged != null) EditChanged(this, EventArgs.Empty);
    }

    void Start()
    {
        if (EditStarted != null) EditStarted(this, EventArgs.Empty);
    }

    void Changed()
    {
        if (SceneChanged != null) SceneChanged(this, EventArgs.Empty);
        Invalidate();
    }

    public void ClearEditSel()
    {
        selV.Clear(); selE.Clear(); selF.Clear();
        Invalidate();
    }

    public bool BeginEdit()
    {
        if (Selected == null) return false;
        if (Rig.IsRigged(Selected) && Rig.HasPose(Scene))
        {
            // A rigged figure with an active pose cannot enter shape editing.
            Say("Questa figura ha una posa attiva: azzerala (modalità rig > Azzera posa) o applicala prima di modificare la forma.");
            return false;
        }
        if (!Selected.Custom)
        {
            // EditStarted is raised before the built-in shape is converted into an editable custom
            // mesh, so listeners see the state before the change.
            Start();
            EMesh.From(Selected).To(Selected);
        }
        EditMode = true;
        Meshes.Cage = Selected;
        ZeroMorphsOf(Selected);
        ClearEditSel();
        // Changed raises SceneChanged because the conversion and the morph reset alter the scene.
        Changed();
        Say("Modifica forma: clicca un elemento per sceglierlo, trascinalo per spostarlo (Maiusc = aggiungi alla scelta)");
        return true;
    }

    public void EndEdit()
    {
        EditMode = false;
        Meshes.Cage = null;
        eDrag = false;
        KnifeOn = false;
        ClearEditSel();
        // Clearing the message also raises EditChanged.
        Say("");
        ToolsNotify();
    }

    public void SetElem(EditElem e)
    {
        Elem = e;
        // Indices of one element kind mean nothing for another, so the selection is emptied.
        ClearEditSel();
    }

    HashSet<int> Affected()
    {
        var set = new HashSet<int>();
        if (Elem == EditElem.Vertex)
        {
            foreach (int i in selV) set.Add(i);
        }
        else if (Elem == EditElem.Edge)
        {
            // An edge contributes both endpoints; shared vertices are counted once by the set.
            foreach (long k in selE) { set.Add(EMesh.EA(k)); set.Add(EMesh.EB(k)); }
        }
        else
        {
            Mesh m = Meshes.For(Selected);
            foreach (int fi in selF)
                if (fi < m.F.Length)
                    foreach (int i in m.F[fi].I) set.Add(i);
        }
        return set;
    }

    FastProj MakeProj()
    {
        V3 R, U, F; Basis(out R, out U, out F);
        // The scale uses 0.92 of the smaller side, centred on the control.
        return new FastProj
        {
            Cam = CamPos(), R = R, U = U, F = F, Near = NearPlane,
            Scale = Math.Min(Width, Height) * 0.92, W2 = Width * 0.5, H2 = Height * 0.5,
            Dist = distance, Ortho = Ortho
        };
    }

    void ProjectAll(Mesh m, out PointF[] p, out double[] z, out bool[] ok)
    {
        p = new PointF[m.V.Length];
        z = new double[m.V.Length];
        ok = new bool[m.V.Length];
        FastProj fp = MakeProj();
        // Uses the selected object's transform, so the results line up with the indices of m.V.
        Meshes.Xf xf = Meshes.MakeXf(Selected);
        for (int i = 0; i < m.V.Length; i++)
        {
            float x, y; double d;
            ok[i] = fp.Project(xf.Apply(m.V[i]), out x, out y, out d);
            p[i] = new PointF(x, y);
            z[i] = d;
        }
    }

    static double SegDist(PointF p, PointF a, PointF b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y;
        double len2 = dx * dx + dy * dy;
        // t is the projection of p onto the segment, clamped to 0..1; a zero-length segment uses
        // a. For a = (0,0), b = (10,0), p = (15,3), t becomes 1 and the distance is √34 ≈ 5.83.
        double t = len2 < 1e-9 ? 0 : ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2;
        t = Math.Max(0, Math.Min(1, t));
        double ex = a.X + t * dx - p.X, ey = a.Y + t * dy - p.Y;
        return Math.Sqrt(ex * ex + ey * ey);
    }

    bool PickEdit(Point pt, out int v, out long e, out int f)
    {
        v = -1; e = -1; f = -1;
        Mesh m = Meshes.For(Selected);
        PointF[] p; double[] z; bool[] ok;
        ProjectAll(m, out p, out z, out ok);
        if (Elem == EditElem.Vertex)
        {
            // Picks the vertex nearest on screen within 11 pixels, ignoring depth, so a vertex
            // behind the surface can still be chosen.
            double best = 11;
            for (int i = 0; i < p.Length; i++)
            {
                if (!ok[i]) continue;
                double d = Math.Sqrt((p[i].X - pt.X) * (p[i].X - pt.X) + (p[i].Y - pt.Y) * (p[i].Y - pt.Y));
                if (d < best) { best = d; v = i; }
            }
        }
        else if (Elem == EditElem.Edge)
        {
            double best = 8;
            var seen = new HashSet<long>();
            foreach (Face fc in m.F)
                for (int i = 0; i < fc.I.Length; i++)
                {
                    int a = fc.I[i], b = fc.I[(i + 1) % fc.I.Length];
                    long k = EMesh.EK(a, b);
                    // seen is updated before the visibility check, so an edge shared by two faces
                    // is tested only once.
                    if (!seen.Add(k) || !ok[a] || !ok[b]) continue;
                    double d = SegDist(pt, p[a], p[b]);
                    if (d < best) { best = d; e = k; }
                }
        }
        else
        {
            double nearest = double.MaxValue;
            for (int fi = 0; fi < m.F.Length; fi++)
            {
                int[] idx = m.F[fi].I;
                var poly = new PointF[idx.Length];
                double depth = 0; bool vis = true;
                for (int u = 0; u < idx.Length; u++)
                {
                    if (!ok[idx[u]]) { vis = false; break; }
                    poly[u] = p[idx[u]];
                    depth += z[idx[u]];
                }
                if (!vis) continue;
                depth /= idx.Length;
                // Among the faces containing the point, the one with the smallest average vertex
                // depth wins; a face with any unprojectable vertex is skipped.
                if (depth < nearest && PointInPolygon(pt, poly)) { nearest = depth; f = fi; }
            }
        }
        return v >= 0 || e >= 0 || f >= 0;
    }

    void EditDown(MouseEventArgs ev)
    {
        bool shift = (ModifierKeys & Keys.Shift) == Keys.Shift;
        // Knife and brush take over the left button before any picking.
        if (ev.Button == MouseButtons.Left && KnifeOn) { StartMarquee(ev.Location, false, false); return; }
        if (ev.Button == MouseButtons.Left && Brush != BrushKind.None) { BrushStart(ev.Location); return; }
        int v, f; long e;
        if (!PickEdit(ev.Location, out v, out e, out f))
        {
            bool ctrl = CtrlDown();
            // On empty space, a plain drag in Scale or Rotate mode transforms the existing
            // selection; otherwise a marquee starts, with shift and ctrl passed on.
            if ((Mode == ToolMode.Scale || Mode == ToolMode.Rotate) && !shift && !ctrl && Affected().Count > 0)
            {
                eKind = Mode == ToolMode.Scale ? 1 : 2;
                BeginEditDrag(ev.Location);
            }
            else StartMarquee(ev.Location, shift, ctrl);
            return;
        }
        if (Elem == EditElem.Edge && e >= 0 && (ModifierKeys & Keys.Alt) == Keys.Alt)
        {
            EMesh em = EMesh.From(Selected);
            // Alt-clicking an edge selects its loop, or with Ctrl its ring; Shift adds to the
            // current edges instead of replacing them.
            HashSet<long> loop = CtrlDown() ? em.EdgeRing(new HashSet<long> { e }) : em.EdgeLoop(e);
            if (!shift) selE.Clear();
            selE.UnionWith(loop);
            selV.Clear(); selF.Clear();
            Invalidate();
            Say((CtrlDown() ? "Spigoli paralleli: " : "Anello di spigoli: ") + loop.Count + " scelti");
            return;
        }
        // Shift on an already selected element deselects it without dragging; without Shift,
        // clicking an unselected element replaces the selection, while clicking a selected one
        // keeps it so the whole selection drags together.
        bool was = Elem == EditElem.Vertex ? selV.Contains(v) : Elem == EditElem.Edge ? selE.Contains(e) : selF.Contains(f);
        if (shift)
        {
            if (was)
            {
                if (Elem == EditElem.Vertex) selV.Remove(v);
                else if (Elem == EditElem.Edge) selE.Remove(e);
                else selF.Remove(f);
                Invalidate();
                return;
            }
        }
        else if (!was) { selV.Clear(); selE.Clear(); selF.Clear(); }
        if (Elem == EditElem.Vertex) selV.Add(v);
        else if (Elem == EditElem.Edge) selE.Add(e);
        else selF.Add(f);
        if (Mode == ToolMode.Scale || Mode == ToolMode.Rotate)
        {
            // In Scale and Rotate modes the first click on a new element only selects it, and the
            // transform starts on a later press on a selected element; eKind 1 scales, 2 rotates
            // and 0 moves.
            if (!was) { Invalidate(); return; }
            eKind = Mode == ToolMode.Scale ? 1 : 2;
        }
        else eKind = 0;
        BeginEditDrag(ev.Location);
    }

    void BeginEditDrag(Point pt)
    {
        // With nothing affected the drag never starts.
        eAff = Affected();
        if (eAff.Count == 0) { Invalidate(); return; }
        // The starting mesh is recorded before any movement, and affected indices beyond its
        // vertex count are ignored.
        eBase = EMesh.From(Selected);
        PrepareEditDrag();
        double sum = 0; int n = 0;
        foreach (int i in eAff)
        {
            PointF q; double z;
            if (i < eBase.V.Count && Project(Meshes.Transform(eBase.V[i], Selected), out q, out z)) { sum += z; n++; }
        }
        // Depth is the average camera depth of the projected affected vertices, falling back to
        // the orbit distance.
        eDepth = n > 0 ? sum / n : distance;
        V3 c = default(V3); int cnt = 0;
        foreach (int i in eAff)
            if (i < eBase.V.Count) { c += Meshes.Transform(eBase.V[i], Selected); cnt++; }
        // The world-space centre is the vertex average, unlike the box centre in PivotPoint.
        eCenterW = cnt > 0 ? c * (1.0 / cnt) : default(V3);
        eLock = 0;
        eDelta = default(V3);
        eInfo = "";
        eDrag = true;
        eMoved = false;
        eDown = pt;
        // Capturing the mouse keeps move and up events coming even when the pointer leaves the
        // control.
        Capture = true;
        Invalidate();
    }

    void EditMove(MouseEventArgs ev)
    {
        EditMoveTo(ev.Location);
    }
}
