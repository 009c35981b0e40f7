/*
 * Ends the object marquee selection, carries one selected object's move, rotate or scale over to
 * the rest of a multi-selection, draws the marquee, lasso and brush cursor, and runs a skeleton
 * rig mode where bones are picked, drawn and edited. CaptureGroup stores each object's starting
 * values and centroid, and ApplyGroup recomputes every group member from those stored values. In
 * rig mode RigDown snapshots the bone (rigStart) and all world matrices (rigWorldStart). RigMoveTo
 * or RingMoveTo then rebuilds the bone from that snapshot and the total mouse offset, calls Start
 * once movement passes a 3 pixel dead zone, and re-skins the scene. RigEnd releases capture and
 * raises SceneChanged and RigChanged.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

public partial class Viewport3D : Control {
    // fine del rettangolo di selezione oggetti: sceglie quelli col centro dentro l'area
    void ObjectMarqueeEnd()
    {
        // Both marquee flags are cleared before any early return, so the next paint stops drawing
        // the rectangle whatever the outcome.
        marq = false; marqObj = false;
        Capture = false;
        if (Scene == null) { Invalidate(); return; }
        // The rectangle is normalised from the two corners so a drag in any direction works: start
        // (50,40) and now (10,90) give left 10, top 40, right 50, bottom 90.
        Rectangle r = Rectangle.FromLTRB(Math.Min(marqStart.X, marqNow.X), Math.Min(marqStart.Y, marqNow.Y),
                                         Math.Max(marqStart.X, marqNow.X), Math.Max(marqStart.Y, marqNow.Y));
        // A drag under 3 px in both width and height counts as a click. A 2x100 drag is still a
        // marquee. A click without add empties the multi-selection, and a click with add keeps it.
        if (r.Width < 3 && r.Height < 3) {
            // SelectionChanged is raised only when there was something to clear.
            if (!marqAdd && Multi.Count > 0) {
                Multi.Clear(); _sel = null;
                if (SelectionChanged != null) SelectionChanged(this, EventArgs.Empty);
            }
            Invalidate();
            return;
        }
        // Every visible object with vertices is tested. The centre of its local bounding box is
        // transformed to world space and projected, and the object is hit if the projection
        // succeeds and lands inside the rectangle, edges included.
        List<SceneObject> hit = new List<SceneObject>();
        foreach (SceneObject o in Scene.Objects) {
            if (o.Hidden) continue;
            Mesh m = Meshes.For(o);
            if (m.V.Length == 0) continue;
            V3 lo = default(V3), hi = default(V3);
            bool any = false;
            foreach (V3 v in m.V) {
                // The first vertex seeds both lo and hi, so the box needs no sentinel values.
                if (!any) { lo = hi = v; any = true; }
                else {
                    lo = new V3(Math.Min(lo.X, v.X), Math.Min(lo.Y, v.Y), Math.Min(lo.Z, v.Z));
                    hi = new V3(Math.Max(hi.X, v.X), Math.Max(hi.Y, v.Y), Math.Max(hi.Z, v.Z));
                }
            }
            PointF sp; double d;
            // The test point is the centre of the local box, not the vertex mean: x values 0, 0
            // and 10 give 5.
            if (Project(Meshes.Transform((lo + hi) * 0.5, o), out sp, out d)
                && sp.X >= r.Left && sp.X <= r.Right && sp.Y >= r.Top && sp.Y <= r.Bottom)
                hit.Add(o);
        }
        // In add mode the previous Multi keeps its order and new hits are appended without
        // duplicates.
        List<SceneObject> sel = new List<SceneObject>();
        if (marqAdd) sel.AddRange(Multi);
        foreach (SceneObject o in hit)
            if (!sel.Contains(o)) sel.Add(o);
        // The primary object is the last hit. If nothing was hit it is the last object kept by add
        // mode, or null when the list is empty.
        SetSelection(sel, hit.Count > 0 ? hit[hit.Count - 1] : (sel.Count > 0 ? sel[sel.Count - 1] : null));
    }

    // gruppo: memorizza posizione/rotazione/scala di ogni oggetto e il centro comune
    void CaptureGroup()
    {
        // The group is emptied first, so a stale group never survives a selection of fewer than
        // two objects.
        grp.Clear();
        grpC = default(V3);
        if (Multi.Count < 2) return;
        foreach (SceneObject o in Multi) {
            // Rigged objects are left out of the group, so they are neither moved by ApplyGroup
            // nor counted in the centroid.
            if (Rig.IsRigged(o)) continue;
            // Layout read by ApplyGroup: 0-2 position, 3-5 rotation, 6-8 scale.
            grp[o] = new double[] { o.X, o.Y, o.Z, o.RX, o.RY, o.RZ, o.SX, o.SY, o.SZ };
            grpC += new V3(o.X, o.Y, o.Z);
        }
        // The centroid is the mean position. The count guard covers a selection whose members are
        // all rigged.
        if (grp.Count > 0) grpC *= 1.0 / grp.Count;
    }

    // applica al resto del gruppo la trasformazione fatta sull'oggetto selezionato
    void ApplyGroup()
    {
        // Nothing happens unless the selected object was captured in the group.
        if (Multi.Count < 2 || Selected == null || !grp.ContainsKey(Selected)) return;
        double[] s0 = grp[Selected];
        if (Mode == ToolMode.Move) {
            // Each other object gets the selected object's offset from its own captured start,
            // added to its captured start. Repeated calls during one drag therefore never
            // accumulate.
            double dx = Selected.X - s0[0], dy = Selected.Y - s0[1], dz = Selected.Z - s0[2];
            foreach (KeyValuePair<SceneObject, double[]> kv in grp) {
                if (kv.Key == Selected) continue;
                kv.Key.X = kv.Value[0] + dx;
                kv.Key.Y = kv.Value[1] + dy;
                kv.Key.Z = kv.Value[2] + dz;
            }
        } else if (Mode == ToolMode.Rotate) {
            // The RY change orbits positions around the centroid in the XZ plane. The RX change is
            // only added to each rotation, and RZ is not propagated. The loop includes Selected,
            // so its X and Z are also re-orbited.
            double dry = Selected.RY - s0[4], drx = Selected.RX - s0[3];
            double c = Math.Cos(dry), s = Math.Sin(dry);
            foreach (KeyValuePair<SceneObject, double[]> kv in grp) {
                SceneObject o = kv.Key; double[] v = kv.Value;
                o.RX = v[3] + drx;
                o.RY = v[4] + dry;
                double lx = v[0] - grpC.X, lz = v[2] - grpC.Z;
                // Worked example: with the centroid at the origin, an object at lx=1, lz=0 and
                // dry=90 degrees gives c=0 and s=1, so it moves to X=0, Z=-1.
                o.X = grpC.X + lx * c + lz * s;
                o.Z = grpC.Z - lx * s + lz * c;
            }
        } else if (Mode == ToolMode.Scale) {
            // One uniform factor comes from the SX ratio, with 1 when the captured SX is near
            // zero. Captured SX 2 and current 3 give f=1.5, so an object 4 units from the centroid
            // ends 6 away. All three scale axes of every member, Selected included, become
            // captured times f.
            double f = s0[6] > 1e-9 ? Selected.SX / s0[6] : 1.0;
            foreach (KeyValuePair<SceneObject, double[]> kv in grp) {
                SceneObject o = kv.Key; double[] v = kv.Value;
                o.SX = v[6] * f; o.SY = v[7] * f; o.SZ = v[8] * f;
                o.X = grpC.X + (v[0] - grpC.X) * f;
                o.Y = grpC.Y + (v[1] - grpC.Y) * f;
                o.Z = grpC.Z + (v[2] - grpC.Z) * f;
            }
        }
    }

    /// <summary>
    /// Runs a scripted marquee from (x1,y1) to (x2,y2) by calling start, one move and end in
    /// sequence, without mouse events.
    /// </summary>
    public void SimObjMarquee(int x1, int y1, int x2, int y2, bool add)
    {
        StartObjMarquee(new Point(x1, y1), add);
        MarqueeMove(new Point(x2, y2));
        ObjectMarqueeEnd();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        // Clearing hoverIn hides the brush circle, which DrawTools draws only while hovering or
        // brushing.
        hoverIn = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    // area / lasso di selezione e cerchio del pennello
    void DrawTools(Graphics g)
    {
        DrawKnifeAndSnap(g);
        // The marquee is not drawn while the knife is on. The rectangle is normalised the same way
        // as in ObjectMarqueeEnd.
        if (marq && !KnifeOn) {
            using (SolidBrush fill = new SolidBrush(Color.FromArgb(40, Theme.Accent)))
            using (Pen pen = new Pen(Theme.Accent, 1.4f) { DashStyle = DashStyle.Dash }) {
                if (SelectStyle == SelStyle.Rect) {
                    Rectangle r = Rectangle.FromLTRB(Math.Min(marqStart.X, marqNow.X), Math.Min(marqStart.Y, marqNow.Y),
                                                     Math.Max(marqStart.X, marqNow.X), Math.Max(marqStart.Y, marqNow.Y));
                    g.FillRectangle(fill, r);
                    g.DrawRectangle(pen, r);
                } else if (lasso.Count > 1) {
                    PointF[] pts = lasso.Select(q => new PointF(q.X, q.Y)).ToArray();
                    if (pts.Length > 2) g.FillPolygon(fill, pts);
                    g.DrawLines(pen, pts);
                    g.DrawLine(pen, pts[pts.Length - 1], pts[0]);
                }
            }
        }
        // The circle follows brushNow while painting and the hover point otherwise. The inner ring
        // is at half radius, so radius 40 draws rings of 40 and 20.
        if (EditMode && Brush != BrushKind.None && (hoverIn || brushing)) {
            Point c = brushing ? brushNow : hover;
            float r = (float)BrushRadius;
            using (Pen p = new Pen(Color.FromArgb(230, Theme.Accent), 1.6f))
                g.DrawEllipse(p, c.X - r, c.Y - r, r * 2, r * 2);
            using (Pen p = new Pen(Color.FromArgb(110, Theme.Accent), 1f)) {
                float h = r * 0.5f;
                g.DrawEllipse(p, c.X - h, c.Y - h, h * 2, h * 2);
            }
            using (SolidBrush b = new SolidBrush(Color.FromArgb(24, Theme.Accent)))
                g.FillEllipse(b, c.X - r, c.Y - r, r * 2, r * 2);
        }
    }

    // ===================== RIG: setup dello scheletro =====================
    // In modalità Rig le tecniche di selezione/spostamento lavorano sulle ossa.
    public event EventHandler RigChanged;      // qualsiasi modifica della posa
    /// <summary>
    /// RigSelection is raised by SelectBone every time it runs, even when the index is unchanged.
    /// </summary>
    public event EventHandler RigSelection;
    // ha senso agire sulle ossa adesso? (mappa pesi/assegna usano il pennello)
    bool NeedRig() { return Scene != null && RigMode; }

    // Setup scheletro: si attiva dall'editor (REST compreso).
    public bool BeginRig() {
        // With no scene, rig mode is refused. Entering rig mode clears the bone selection.
        if (Scene == null) return false;
        RigMode = true;
        SelBone = -1;
        Invalidate();
        return true;
    }
    public void EndRig() {
        // Leaving rig mode also drops any drag in progress and the bone selection.
        RigMode = false; rigDrag = false; SelBone = -1;
        Invalidate();
    }
    public void SelectBone(int i) {
        // An index out of range turns into -1, meaning no bone selected.
        SelBone = (Scene != null && i >= 0 && i < Scene.Bones.Count) ? i : -1;
        Invalidate();
        if (RigSelection != null) RigSelection(this, EventArgs.Empty);
    }
    void RigNotify() { if (RigChanged != null) RigChanged(this, EventArgs.Empty); }
    /// <summary>
    /// The bone head is the translation part of a world matrix, stored at elements 12-14.
    /// </summary>
    static V3 HeadOf(double[] m)
    { return new V3(m[12], m[13], m[14]); }

    void DrawRig(Graphics g)
    {
        List<Bone> bones = Scene.Bones;
        int n = bones.Count;
        double[][] w = Rig.Worlds(bones, true);
        PointF[] hp = new PointF[n];
        bool[] ok = new bool[n];
        double d;
        // Each head is projected once. ok marks heads that could be projected, and a segment is
        // drawn only when both of its ends are ok.
        for (int i = 0; i < n; i++)
            ok[i] = Project(HeadOf(w[i]), out hp[i], out d);

        using (Pen bone = new Pen(Color.FromArgb(210, 150, 205, 255), 1.8f))
        using (Pen boneSel = new Pen(Theme.Sel, 3.0f)) {
            // The selected bone's outgoing segments are the ones to its children, and
            // non-auxiliary children are preferred. If it has no children, its own segment from
            // its parent is lit instead. A root bone with no children lights nothing.
            HashSet<int> lit = new HashSet<int>();
            if (SelBone >= 0 && SelBone < n) {
                for (int i = 0; i < n; i++)
                    if (bones[i].Parent == SelBone && !Aux(bones[i].Name))
                        lit.Add(i);
                if (lit.Count == 0) for (int i = 0; i < n; i++)
                        if (bones[i].Parent == SelBone) lit.Add(i);
                if (lit.Count == 0) lit.Add(SelBone);
            }
            for (int i = 0; i < n; i++) {
                int p = bones[i].Parent;
                if (p < 0 || p >= n || !ok[i] || !ok[p]) continue;
                g.DrawLine(lit.Contains(i) ? boneSel : bone, hp[p], hp[i]);
            }
        }
        for (int i = 0; i < n; i++) {
            if (!ok[i]) continue;
            bool sel = (i == SelBone);
            float r = sel ? 6.5f : 3.6f;
            using (SolidBrush b = new SolidBrush(sel ? Theme.Sel : Color.FromArgb(235, 240, 248)))
                g.FillEllipse(b, hp[i].X - r, hp[i].Y - r, r * 2, r * 2);
            using (Pen ring = new Pen(Color.FromArgb(200, 14, 15, 18), 1f))
                g.DrawEllipse(ring, hp[i].X - r, hp[i].Y - r, r * 2, r * 2);
        }
        if (SelBone >= 0 && SelBone < n && ok[SelBone]) {
            string txt = bones[SelBone].Name;
            SizeF sz = g.MeasureString(txt, Theme.BoldFont);
            // The label sits 12 px right and 24 px above the head. It is clamped to stay inside
            // the right edge and at least 6 px from the top.
            float tx = Math.Min(Width - sz.Width - 12, hp[SelBone].X + 12);
            float ty = Math.Max(6, hp[SelBone].Y - 24);
            using (SolidBrush bg = new SolidBrush(Color.FromArgb(225, 34, 37, 44)))
                g.FillRectangle(bg, tx - 5, ty - 2, sz.Width + 10, sz.Height + 4);
            g.DrawString(txt, Theme.BoldFont, Brushes.White, tx, ty);
        }
        // Rings and weights are drawn after the bones, so they appear on top.
        DrawRigRings(g, w);
        DrawWeights(g);
        // Name labels skip the selected bone because it already has the boxed label.
        if (RigNames) {
            using (SolidBrush bn = new SolidBrush(Color.FromArgb(190, 235, 240, 248)))
                for (int i = 0; i < n; i++)
                    if (ok[i] && i != SelBone)
                        g.DrawString(bones[i].Name, Theme.Font, bn, hp[i].X + 6, hp[i].Y - 6);
        }
    }

    // --- trasformazioni misurate sullo schermo, poi invertite nell'albero ---
    // asse dell'anello: 0=X 1=Y 2=Z passante per la testa
    static V3 RingAxis(int k)
    { return k == 0 ? new V3(1, 0, 0) : (k == 1 ? new V3(0, 1, 0) : new V3(0, 0, 1)); }
    /// <summary>
    /// Returns the world length that covers about 62 px on screen at the head's depth.
    /// ScaleAt(depth) divided by 0.92 of the shorter side is world units per pixel, the same factor
    /// RigMoveTo uses for drags. If the head cannot be projected, the camera distance is used as
    /// the depth.
    /// </summary>
    double RingRadius(V3 c)
    {
        PointF sp; double d;
        double depth = Project(c, out sp, out d) ? d : distance;
        return ScaleAt(depth) / (Math.Min(Width, Height) * 0.92) * 62.0;
    }
    // punti dell'anello dell'asse k
    PointF[] RingPoints(V3 c, int k, double r)
    {
        // The ring for axis k lies in the plane of the two other axes: Y and Z for k=0, Z and X
        // for k=1, X and Y for k=2. Its 49 points run from 0 to 48 inclusive, so the last point
        // repeats the first and closes the loop. Points that cannot be projected become NaN, and
        // those segments are skipped when drawing and picking.
        V3 u = k == 0 ? new V3(0, 1, 0) : (k == 1 ? new V3(0, 0, 1) : new V3(1, 0, 0));
        V3 axis = k == 0 ? new V3(0, 0, 1) : (k == 1 ? new V3(1, 0, 0) : new V3(0, 1, 0));
        List<PointF> pts = new List<PointF>();
        const int seg = 48;
        for (int i = 0; i <= seg; i++) {
            double a = i * Math.PI * 2.0 / seg;
            V3 p = c + u * (Math.Cos(a) * r) + axis * (Math.Sin(a) * r);
            PointF sp; double d;
            if (Project(p, out sp, out d)) pts.Add(sp);
            else pts.Add(new PointF(float.NaN, float.NaN));
        }
        return pts.ToArray();
    }
    void DrawRigRings(Graphics g, double[][] w)
    {
        if (SelBone < 0 || SelBone >= w.Length) return;
        V3 head = HeadOf(w[SelBone]);
        double r = RingRadius(head);
        for (int k = 0; k < 3; k++) {
            PointF[] pts = RingPoints(head, k, r);
            // rigRing is 1-based. The ring being dragged is drawn opaque and thicker.
            bool hot = (rigRing == k + 1);
            using (Pen pen = new Pen(Color.FromArgb(hot ? 255 : 190, RingCol[k]), hot ? 3.2f : 2.0f)) {
                for (int i = 0; i < pts.Length - 1; i++) {
                    if (float.IsNaN(pts[i].X) || float.IsNaN(pts[i + 1].X)) continue;
                    g.DrawLine(pen, pts[i], pts[i + 1]);
                }
            }
        }
    }
    // quale anello (1=X 2=Y 3=Z) e' sotto la croce del cursore, 0 se nessuno
    int PickRing(Point pt)
    {
        if (SelBone < 0 || Scene == null || SelBone >= Scene.Bones.Count) return 0;
        double[][] w = Rig.Worlds(Scene.Bones, true);
        V3 head = HeadOf(w[SelBone]);
        // bd starts at 7, so a ring is picked only within 7 px of one of its segments.
        double r = RingRadius(head); int best = 0; double bd = 7;
        PointF hp; double hd;
        // 256 is 16 squared. Clicks within 16 px of the head return no ring, so the head stays
        // free for picking and dragging the bone.
        if (Project(head, out hp, out hd) && (hp.X - pt.X) * (hp.X - pt.X) + (hp.Y - pt.Y) * (hp.Y - pt.Y) < 256) return 0;
        for (int k = 0; k < 3; k++) {
            PointF[] pts = RingPoints(head, k, r);
            for (int i = 0; i < pts.Length - 1; i++) {
                if (float.IsNaN(pts[i].X) || float.IsNaN(pts[i + 1].X)) continue;
                double dd = SegDist(pt, pts[i], pts[i + 1]);
                if (dd < bd) { bd = dd; best = k + 1; }
            }
        }
        return best;
    }

    void BeginRing(int ring, Point pt)
    {
        List<Bone> bones = Scene.Bones;
        // A snapshot of the bone and of all world matrices lets each ring move rebuild the bone
        // from its start state.
        rigBone = SelBone; rigStart = bones[rigBone].Clone();
        rigWorldStart = Rig.Worlds(bones, true);
        rigHeadW = HeadOf(rigWorldStart[rigBone]);
        // rigPivot is the head's screen position. The projection result is not checked here.
        double d; Project(rigHeadW, out rigPivot, out d);
        rigRing = ring;
        int k = ring - 1;
        // verso del giro: come si muove un punto dell'anello al crescere dell'angolo
        double r = RingRadius(rigHeadW);
        // u and v2 are the same in-plane axes, in the same order, that RingPoints uses. Points at
        // angles 0 and 0.2 rad are projected, and the sign of their 2D cross product about the
        // pivot shows which way the ring turns on screen (screen Y points down). If either
        // projection fails, the sign stays 1.
        V3 u = RingAxis(k == 0 ? 1 : (k == 1 ? 2 : 0));
        V3 v2 = RingAxis(k == 0 ? 2 : (k == 1 ? 0 : 1));
        rigRingSign = 1;
        PointF pa, pb;
        if (Project(rigHeadW + u * r, out pa, out d)
            && Project(rigHeadW + u * (r * Math.Cos(0.2)) + v2 * (r * Math.Sin(0.2)), out pb, out d)) {
            double cross = (pa.X - rigPivot.X) * (pb.Y - rigPivot.Y) - (pa.Y - rigPivot.Y) * (pb.X - rigPivot.X);
            rigRingSign = cross >= 0 ? 1 : -1;
        }
        // The starting mouse angle around the pivot. Every later angle is measured against it.
        rigRingA0 = Math.Atan2(pt.Y - rigPivot.Y, pt.X - rigPivot.X);
        rigDrag = true; rigMoved = false; rigDown = pt;
        Capture = true;
        Invalidate();
    }

    void RingMoveTo(Point pt)
    {
        // Movement under 3 px Manhattan distance is ignored, so a plain click changes nothing and
        // never calls Start.
        if (!rigMoved) {
            if (Math.Abs(pt.X - rigDown.X) + Math.Abs(pt.Y - rigDown.Y) < 3) return;
            rigMoved = true;
            Start();
        }
        // The angle change is wrapped into [-pi, pi) and multiplied by the ring's screen
        // direction, so dragging along the drawn ring gives a positive turn. Going past half a
        // turn flips the sign.
        double ang = NormAngle(Math.Atan2(pt.Y - rigPivot.Y, pt.X - rigPivot.X) - rigRingA0)
                   * rigRingSign;
        // il giro e' scelto in SPAZIO DEL MONDO attorno al nodo: si porta nel locale
        // del genitore e si compone, cosi' l'asse X resta X anche su ossa inclinate.
        Bone bone = Scene.Bones[rigBone];
        Bone st = rigStart;
        V3 axis = RingAxis(rigRing - 1);
        // qd = qp^-1 * R * qp expresses the world-axis rotation in the parent's frame, with qp
        // taken from the parent's starting world matrix. Root bones use the identity.
        double[] parentW = (bone.Parent >= 0) ? rigWorldStart[bone.Parent] : Rig.MId;
        double[] qp = Rig.QId;
        if (bone.Parent >= 0) { double[] ss; double[] tt; Rig.Decompose(parentW, out ss, out qp, out tt); }
        double[] qd = Rig.QMul(Rig.QInv(qp), Rig.QMul(Rig.QAxis(axis, ang), qp));
        // In pose mode the turn is conjugated by RestR and applied before the starting PoseR. In
        // rest mode it is premultiplied onto RestR. Both results are normalised.
        if (!RigRest)
            bone.PoseR = Rig.QNorm(Rig.QMul(Rig.QInv(st.RestR), Rig.QMul(qd, Rig.QMul(st.RestR, st.PoseR))));
        else bone.RestR = Rig.QNorm(Rig.QMul(qd, st.RestR));
        Rig.Skin(Scene);
        Say(bone.Name + ": rotazione attorno a "
            + (rigRing == 1 ? "X" : rigRing == 2 ? "Y" : "Z") + " " + (ang * 180.0 / Math.PI).ToString("0") + "°");
        Invalidate(); Update();
        RigNotify();
    }
    static double NormAngle(double a)
    {
        // Worked examples: 3pi/2 gives floor(1.25)=1 and so -pi/2, and pi gives -pi. The range is
        // therefore [-pi, pi).
        return a - Math.PI * 2 * Math.Floor((a + Math.PI) / (Math.PI * 2));
    }
    // twist e share sono ossette ausiliarie: nella scelta pesano meno delle ossa principali
    static bool Aux(string name)
    { return name.IndexOf("Twist", StringComparison.OrdinalIgnoreCase) >= 0
          || name.IndexOf("Share", StringComparison.OrdinalIgnoreCase) >= 0; }
    // osso sotto il cursore: prima le teste, poi i segmenti dell'osso
    int PickBone(Point pt)
    {
        List<Bone> bones = Scene.Bones;
        int n = bones.Count;
        double[][] w = Rig.Worlds(bones, true);
        PointF[] hp = new PointF[n];
        bool[] ok = new bool[n];
        double d;
        for (int i = 0; i < n; i++)
            ok[i] = Project(HeadOf(w[i]), out hp[i], out d);
        // Heads are tried first and must be within 14 px, with auxiliary bones penalised 3 px. An
        // auxiliary head 12 px away scores 15 and is rejected.
        int best = -1; double bd = double.MaxValue;
        for (int i = 0; i < n; i++) {
            if (!ok[i]) continue;
            double dd = Math.Sqrt((hp[i].X - pt.X) * (hp[i].X - pt.X) + (hp[i].Y - pt.Y) * (hp[i].Y - pt.Y));
            if (Aux(bones[i].Name)) dd += 3;
            if (dd < 14 && dd < bd) { bd = dd; best = i; }
        }
        if (best >= 0) return best;
        // Segments are tried only when no head matched. Each segment runs from the parent head to
        // the child head and selects the child. The base penalty of 3 leaves 5 px of reach for
        // main bones and 2 px for auxiliary ones.
        for (int i = 0; i < n; i++) {
            int p = bones[i].Parent;
            if (p < 0 || p >= n || !ok[i] || !ok[p]) continue;
            double dd = SegDist(pt, hp[p], hp[i]) + 3 + (Aux(bones[i].Name) ? 3 : 0);
            if (dd < 8 && dd < bd) { bd = dd; best = i; }
        }
        return best;
    }

    void RigDown(MouseEventArgs ev)
    {
        if (WeightMode) { WeightDown(ev); return; }
        // Rings take priority over bones, and a ring can be picked only when a bone is already
        // selected.
        int ring = PickRing(ev.Location);
        if (ring > 0) {
            // The rest skeleton cannot be edited while a pose exists, so the user is only told to
            // reset the pose.
            if (RigRest && Rig.HasPose(Scene)) Say("Per modificare lo scheletro azzera prima la posa (pulsante «Azzera posa»).");
            else BeginRing(ring, ev.Location);
            return;
        }
        int idx = PickBone(ev.Location);
        // An empty click still calls SelectBone with -1, which deselects.
        SelectBone(idx);
        if (idx < 0) return;
        if (RigRest && Rig.HasPose(Scene)) { Say("Per modificare lo scheletro azzera prima la posa (pulsante «Azzera posa»).");
            return; }
        List<Bone> bones = Scene.Bones;
        rigBone = idx; rigStart = bones[idx].Clone();
        rigWorldStart = Rig.Worlds(bones, true);
        rigHeadW = HeadOf(rigWorldStart[idx]);
        PointF sp; double d;
        rigDepth = Project(rigHeadW, out sp, out d) ? d : distance;
        // The tip is the head of the first child in index order. A bone with no child extends its
        // parent-to-head direction by the same length. A root bone with no child keeps the tip on
        // its head, so its lever is zero and a Rotate drag changes nothing.
        rigTip = rigHeadW;
        bool hasKid = false;
        for (int i = 0; i < bones.Count; i++)
            if (bones[i].Parent == idx) { rigTip = HeadOf(rigWorldStart[i]); hasKid = true; break; }
        if (!hasKid && bones[idx].Parent >= 0)
            rigTip = rigHeadW + (rigHeadW - HeadOf(rigWorldStart[bones[idx].Parent]));
        // braccio minimo della leva per la rotazione: una frazione
        // dell'altezza dello scheletro
        double lo = double.MaxValue, hi = double.MinValue;
        // The minimum lever is 8% of the vertical span of all heads, read from element 13. Heads
        // spanning Y 0 to 1.8 give 0.144.
        foreach (double[] mm in rigWorldStart) { lo = Math.Min(lo, mm[13]); hi = Math.Max(hi, mm[13]); }
        rigLever = Math.Max(0.000001, (hi - lo) * 0.08);
        // IK is used only in pose mode with the Move tool. Otherwise ikSnap is null, which
        // RigMoveTo checks.
        if (RigIK && !RigRest && Mode == ToolMode.Move) IkBegin(); else ikSnap = null;
        rigDrag = true; rigMoved = false; rigDown = ev.Location;
        Capture = true;
    }

    void RigMoveTo(Point pt)
    {
        // Weight painting and ring drags are handed off before the ordinary bone drag is handled.
        if (wPaint) { WeightApply(pt); return; }
        if (rigRing > 0) { RingMoveTo(pt); return; }
        int dx = pt.X - rigDown.X, dy = pt.Y - rigDown.Y;
        if (!rigMoved) {
            if (Math.Abs(dx) + Math.Abs(dy) < 3) return;
            rigMoved = true;
            Start();                             // primo passo del trascinamento
        }
        Bone bone = Scene.Bones[rigBone];
        Bone st = rigStart;
        V3 right, up, fwd;
        Basis(out right, out up, out fwd);
        // per is world units per pixel at the head's depth. dy is negated because screen Y grows
        // downward.
        double per = ScaleAt(rigDepth) / (Math.Min(Width, Height) * 0.92);
        V3 drag = right * (dx * per) + up * (-dy * per);
        double[] parentW = (bone.Parent >= 0) ? rigWorldStart[bone.Parent] : Rig.MId;
        string verb = "";
        if (Mode == ToolMode.Rotate) {
            // The axis is the lever crossed with the drag, divided by the lever length squared.
            // Its length approximates arc over radius: a lever of 0.5 with a perpendicular drag of
            // 0.1 gives 0.2 rad, about 11 degrees. Levers shorter than rigLever are stretched to
            // it, so very short bones do not spin wildly.
            V3 leva = rigTip - rigHeadW;
            double ln = Math.Sqrt(leva.Dot(leva));
            if (ln > 1e-12 && ln < rigLever) leva *= rigLever / ln;  // braccio minimo dal punto
            double l2 = leva.Dot(leva);
            if (l2 > 1e-18) {
                V3 axis = leva.Cross(drag) * (1.0 / l2);
                double ang = Math.Sqrt(axis.Dot(axis));
                double[] qp = Rig.QId, qd = Rig.QId;
                if (bone.Parent >= 0) { double[] ss; double[] tt; Rig.Decompose(parentW, out ss, out qp, out tt); }
                if (ang > 1e-12) qd = Rig.QMul(Rig.QInv(qp), Rig.QMul(Rig.QAxis(axis, ang), qp));
                if (!RigRest)
                    bone.PoseR = Rig.QNorm(Rig.QMul(Rig.QInv(st.RestR), Rig.QMul(qd, Rig.QMul(st.RestR, st.PoseR))));
                else bone.RestR = Rig.QNorm(Rig.QMul(qd, st.RestR));
                verb = "Rotazione " + (ang * 180.0 / Math.PI).ToString("0") + "°";
            }
        } else if (Mode == ToolMode.Scale) {
            // The factor grows when the mouse moves right or up: 100 px right gives 1.6. It is
            // clamped at 0.05 and applied to the starting scale, uniformly in pose mode and on
            // each axis in rest mode.
            double f = Math.Max(0.05, 1 + (dx - dy) * 0.006);
            if (!RigRest) bone.PoseS = st.PoseS * f;
            else bone.RestS = new double[] { st.RestS[0] * f, st.RestS[1] * f, st.RestS[2] * f };
            verb = "Scala x" + f.ToString("0.00");
        } else if (ikSnap != null) {
            IkMove(drag);
            verb = "IK: " + bone.Name + " segue il mouse";
        } else {
            // The world drag is turned into the parent's local direction with the inverse of the
            // parent's starting matrix, then added to the starting translation.
            V3 lt = Rig.ApplyDir(Rig.InvAffine(parentW), drag);
            if (!RigRest) bone.PoseT = new double[] { st.PoseT[0] + lt.X, st.PoseT[1] + lt.Y, st.PoseT[2] + lt.Z };
            else bone.RestT = new double[] { st.RestT[0] + lt.X, st.RestT[1] + lt.Y, st.RestT[2] + lt.Z };
            verb = "Spostamento " + drag.X.ToString("0.00") + "  " + drag.Y.ToString("0.00") + "  " + drag.Z.ToString("0.00");
        }
        // The mesh is re-skinned after every change. Update paints immediately instead of waiting
        // for the next paint cycle.
        Rig.Skin(Scene);
        Say(bone.Name + ": " + verb);
        Invalidate(); Update();
        RigNotify();
    }

    void RigEnd()
    {
        if (wPaint) { WeightEnd(); return; }
        // rigRing is reset so the next drag is not treated as a ring drag. SceneChanged is raised
        // even when the mouse never moved.
        rigRing = 0;
        rigDrag = false;
        Capture = false;
        if (SceneChanged != null) SceneChanged(this, EventArgs.Empty);
        Invalidate();
        RigNotify();
    }
    // posa di un osso: (tx,ty,tz, rx,ry,rz gradi, scala uniforme)
    public void GetBonePose(int i, out double[] t, out double rx, out double ry, out double rz,
                            out double scale)
    {
        // t refers to the bone's own PoseT array, so writing into it changes the bone. Unlike
        // SetBonePose, the index is not checked here.
        Bone b = Scene.Bones[i];
        t = b.PoseT;
        Rig.ToEuler(b.PoseR, out rx, out ry, out rz);
        scale = b.PoseS;
    }

    // --- modifica numerica/visiva LIBERA della posa di un osso ---
    public void SetBonePose(int i, double tx, double ty, double tz,
                            double rx, double ry, double rz, double scale)
    {
        // Invalid indices are ignored and scale is clamped at 0.001. Unlike the reset methods,
        // this does not call Start.
        if (Scene == null || i < 0 || i >= Scene.Bones.Count) return;
        Bone b = Scene.Bones[i];
        b.PoseT = new double[] { tx, ty, tz };
        b.PoseR = Rig.QEuler(rx, ry, rz);
        b.PoseS = Math.Max(0.001, scale);
        Rig.Skin(Scene);
        Invalidate(); Update();
        RigNotify();
    }
    /// <summary>
    /// Nothing happens without a selected bone. Start runs before the change and Changed after it.
    /// </summary>
    public void RigResetBone()
    { if (SelBone < 0) return; Start(); Rig.ResetBone(Scene, SelBone); Changed(); RigNotify(); }
    public void RigResetAll()
    { Start(); Rig.ResetPose(Scene); Changed(); RigNotify(); }
    public void RigBake()   // posa attuale -> posizione di riposo, poi azzera
    { Start(); Rig.BakePose(Scene); Changed(); RigNotify(); }

    // ===================== PESI vertici (mappa di calore) =====================
    public event EventHandler BonesChanged;
    /// <summary>
    /// Raising BonesChanged also raises RigChanged.
    /// </summary>
    void BonesNotify() { if (BonesChanged != null) BonesChanged(this, EventArgs.Empty); RigNotify(); }
}
