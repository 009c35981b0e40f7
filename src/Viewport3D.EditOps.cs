/*
 * Implements the viewport's edit-mode interactions: dragging the selection to move, scale or
 * rotate it, keyboard shortcuts, topology and selection commands, and the overlay that draws the
 * edited mesh. A drag always recomputes positions from the snapshot eBase and the press point
 * eDown, so each mouse move replaces the previous result instead of adding to it. PrepareEditDrag
 * computes proportional weights (eProp) and symmetry maps (eMirror) once per drag, and EditMoveTo
 * and MirrorDisp then read them. The brush path keeps its own maps in bMir. Topology commands
 * rebuild an EMesh from Selected and call Start() before writing the result back; most then clear
 * the element selection.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Collections.Generic;

public partial class Viewport3D : Control {
    /// <summary>
    /// Recomputes the whole drag from eBase and the press point on every call. Calling it again
    /// with eLast, as OnKeyDown does, re-applies the drag under new modifiers or a new axis lock
    /// without moving the mouse.
    /// </summary>
    void EditMoveTo(Point pt) {
        eLast = pt;
        int dx = pt.X - eDown.X, dy = pt.Y - eDown.Y;
        // Nothing happens until the drag exceeds a Manhattan distance of 3 pixels: dx=1, dy=1 is
        // ignored, while dx=2, dy=1 starts the drag. Start() runs only on that first real move.
        if (!eMoved) { if (Math.Abs(dx) + Math.Abs(dy) < 3) return; eMoved = true; Start(); }
        EMesh m = eBase.WithVerts();
        V3 rgt, up, fwd; Basis(out rgt, out up, out fwd);
        // An X/Y/Z lock (1/2/3) wins. Otherwise only a move (eKind 0) reads modifiers: Alt gives 1
        // (X), Ctrl gives 2 (Y), Ctrl+Alt gives 3 (Z). Scale and rotate without a lock stay at 0.
        int eff = eLock > 0 ? eLock : (eKind == 0 ? (CtrlDown() ? ((ModifierKeys & Keys.Alt) == Keys.Alt ? 3 : 2) : ((ModifierKeys & Keys.Alt) == Keys.Alt ? 1 : 0)) : 0);
        eEff = eff;
        // For eff 0 this falls through to the Z axis, but then the move skips the axis step and
        // scale runs in uniform mode, so the value goes unused.
        V3 axW = eff == 1 ? new V3(1, 0, 0) : (eff == 2 ? new V3(0, 1, 0) : new V3(0, 0, 1));
        Func<V3, V3> tf; V3 dLocal;
        if (eKind == 0) {
            // pp converts pixels to world units at the drag depth, taking 92% of the control's
            // shorter side as the reference span.
            double pp = ScaleAt(eDepth) / (Math.Min(Width, Height) * 0.92);
            // Screen Y grows downward, hence -dy, so an upward drag follows the camera's up
            // vector.
            V3 d = rgt * (dx * pp) + up * (-dy * pp);
            if (eff > 0) {
                V3 c = eCenterW; double ts = 0;
                // ts projects the mouse delta onto the axis as drawn on screen. If one world unit
                // along the axis spans (50,0) pixels and the drag is (100,20), ts = 100·50/2500 =
                // 2 units.
                PointF a1, a2; double z; if (Project(c, out a1, out z) && Project(c + axW, out a2, out z)) {
                    double ax = a2.X - a1.X, ay = a2.Y - a1.Y, er = ax * ax + ay * ay;
                    // If either endpoint fails to project, or the axis is seen almost end-on
                    // (squared screen length at most 1e-6), ts stays 0 and the points do not move.
                    if (er > 1e-6) ts = (dx * ax + dy * ay) / er;
                }
                d = axW * ts;
            }
            d = SnapDelta(d, pt);
            // The world-space delta is kept in eDelta. It is converted through Selected's inverse
            // linear part because tf is applied to eBase positions, the same frame LocalCentroid
            // works in.
            eDelta = d; dLocal = Meshes.InverseLinear(d, Selected);
            tf = v => v + dLocal;
            eInfo = "ΔX " + d.X.ToString("0.00") + "   ΔY " + d.Y.ToString("0.00") + "   ΔZ " + d.Z.ToString("0.00");
        } else if (eKind == 1) {
            V3 c = LocalCentroid(eBase, eAff);
            // The factor changes by 0.006 per pixel of right-or-up drag: dx=50, dy=-50 gives 1 +
            // 100·0.006 = 1.6. It is floored at 0.02 so points never collapse onto or pass through
            // the centroid.
            double k = Math.Max(0.02, 1.0 + (dx - dy) * 0.006); // scala: trascinare a destra/su = ingrandisce
            V3 dir = Meshes.InverseLinear(axW, Selected).Unit();
            int lk = eLock;
            // With a lock, only the component along dir is scaled and the perpendicular remainder
            // r0 - dir·s is kept, so points stretch along one axis only.
            tf = v => { V3 r0 = v - c; if (lk == 0) return c + r0 * k; double s = r0.Dot(dir); return c + dir * (s * k) + (r0 - dir * s); };
            eInfo = "Scala x" + k.ToString("0.00") + (eLock > 0 ? " (solo asse " + (eLock == 1 ? "X" : eLock == 2 ? "Y" : "Z") + ")" : "");
        } else {
            V3 c = LocalCentroid(eBase, eAff);
            // 0.01 rad per pixel: a 100-pixel drag to the right gives -1 rad, shown as about -57°.
            double ang = -dx * 0.01;
            V3 axL = Meshes.InverseLinear(fwd, Selected).Unit();
            double cs = Math.Cos(ang), sn = Math.Sin(ang);
            // Splits r0 into three parts: the component along the view axis (kept), the
            // perpendicular part (scaled by cos) and its cross product with the axis (scaled by
            // sin). This rotates points about the axis through the centroid.
            tf = v => { V3 r0 = v - c; return c + axL * r0.Dot(axL) + (r0 - axL * r0.Dot(axL)) * cs + r0.Cross(axL) * sn; };
            eInfo = "Rotazione " + (ang * 180 / Math.PI).ToString("0") + "°";
        }
        // moved stores displacements rather than positions, so weights and mirroring can scale and
        // reflect them before they are added to eBase.
        Dictionary<int, V3> moved = new Dictionary<int, V3>();
        // Indices beyond the current vertex count are skipped here and again when the
        // displacements are applied.
        foreach (int idx in eAff) if (idx < m.V.Count) moved[idx] = tf(eBase.V[idx]) - eBase.V[idx];
        if (eProp != null) foreach (KeyValuePair<int, double> kv in eProp) {
            // Points in eAff keep their full displacement. A neighbour gets the full transform's
            // displacement times its weight, so weight 0.25 moves it a quarter of the way.
            if (kv.Key >= m.V.Count || eAff.Contains(kv.Key)) continue;
            moved[kv.Key] = (tf(eBase.V[kv.Key]) - eBase.V[kv.Key]) * kv.Value; // tanto piu peso quanto piu vicino
        }
        // Mirroring runs after weighting, so reflected neighbours receive the same softened
        // displacement.
        if (SymMask != 0) MirrorDisp(moved);
        foreach (KeyValuePair<int, V3> kv in moved) if (kv.Key < m.V.Count) m.V[kv.Key] = eBase.V[kv.Key] + kv.Value;
        if (PropOn) eInfo = eInfo + "   ·   raggio " + PropPct.ToString("0") + "%";
        m.ToPositions(Selected);
        // Update forces the repaint immediately, so the view keeps pace with the mouse.
        Invalidate(); Update(); SayDragInfo();
    }
    void SayDragInfo() {
        // Prefers the axis actually used in the last move (eEff) and falls back to the lock. With
        // neither, the modifier hint is appended.
        int eff = eEff > 0 ? eEff : eLock;
        Say(eInfo + (eff <= 0 ? "   ·   Ctrl = solo Y, Alt = solo X, Ctrl+Alt = solo Z, oppure X / Y / Z" : ("   (bloccato su " + (eff == 1 ? "X" : eff == 2 ? "Y" : "Z") + ")")));
    }
    protected override void OnKeyDown(KeyEventArgs e) {
        if (eDrag) {
            int axis = e.KeyCode == Keys.X ? 1 : e.KeyCode == Keys.Y ? 2 : e.KeyCode == Keys.Z ? 3 : 0;
            // Pressing Ctrl or Alt mid-drag re-runs the last move, so the constraint switches at
            // once without waiting for the mouse.
            if (e.KeyCode == Keys.ControlKey || e.KeyCode == Keys.Menu) { e.Handled = true; if (eMoved) EditMoveTo(eLast); return; }
            // Pressing the already locked axis clears the lock. Before the drag threshold is
            // passed, only a repaint is requested.
            if (axis > 0) { eLock = eLock == axis ? 0 : axis; e.Handled = true; if (eMoved) EditMoveTo(eLast); else Invalidate(); return; }
        }
        // These shortcuts are ignored during a drag and while a brush is active.
        if (EditMode && !eDrag && Brush == BrushKind.None) {
            if (e.KeyCode == Keys.C && e.Control) { EditCopy(); e.Handled = true; return; }
            if (e.KeyCode == Keys.V && e.Control) { EditPaste(); e.Handled = true; return; }
            if (e.KeyCode == Keys.D && e.Shift && !e.Control) { EditDuplicatePart(); e.Handled = true; return; }
            if (e.KeyCode == Keys.P && !e.Control && !e.Alt) { EditSeparate(); e.Handled = true; return; }
            if (e.KeyCode == Keys.L && !e.Control && !e.Alt) { EditSelectLinked(); e.Handled = true; return; }
            if (e.KeyCode == Keys.I && e.Control) { EditInvert(); e.Handled = true; return; }
            if (e.KeyCode == Keys.A && e.Control) { EditSelectAll(); e.Handled = true; return; }
        }
        if (EditMode && Brush != BrushKind.None && (e.KeyCode == Keys.OemOpenBrackets || e.KeyCode == Keys.OemCloseBrackets)) {
            // Each bracket press scales the brush radius by 1.15, clamped to 8..400: 100 becomes
            // 115 with ] and about 87 with [.
            BrushRadius = Math.Max(8, Math.Min(400, BrushRadius * (e.KeyCode == Keys.OemCloseBrackets ? 1.15 : 1 / 1.15))); e.Handled = true; ToolsNotify(); Invalidate(); return;
        }
        base.OnKeyDown(e);
    }
    public void EditSubdivide() { // suddivide le facce scelte: il mesh aumenta e restano lisce quando lo smussi
        if (!EditMode || Selected == null) return;
        // A null set is passed when not in face mode or when no face is chosen.
        HashSet<int> sub = (Elem == EditElem.Face && selF.Count > 0) ? new HashSet<int>(selF) : null;
        Start();
        EMesh m = EMesh.From(Selected); m.Subdivide(sub); m.To(Selected);
        ClearEditSel(); Changed();
        Say(sub == null ? "Tutte le facce suddivise (scegli delle facce per suddividere solo quelle)" : "Facce suddivise");
    }
    public void EditCut() { // aggiunge un giro di segmenti spezzando la fascia dello spigolo scelto
        if (!EditMode || Selected == null) return;
        if (Elem != EditElem.Edge || selE.Count == 0) { Say("Taglia anello: passa agli spigoli (tasto 2), scegli uno spigolo e premi di nuovo Taglia."); return; }
        EMesh m = EMesh.From(Selected); HashSet<long> grp = new HashSet<long>(selE);
        Start();
        // On failure the mesh is not written back and the edge selection is kept.
        if (!m.LoopCut(grp)) { Say("Impossibile tagliare questo spigolo."); return; }
        m.To(Selected); ClearEditSel(); Changed(); Say("Anello tagliato: aggiunta una fila di segmenti.");
    }
    public void EditExtrude() { // il guscio delle facce scelte si allontana e si creano le pareti: ci si puo trascinare la parte estrusa
        if (!EditMode || Selected == null) return;
        if (Elem != EditElem.Face || selF.Count == 0) { Say("Estrudi: passa alle facce (tasto 3) e scegline almeno una."); return; }
        Start();
        EMesh m = EMesh.From(Selected);
        HashSet<int> grp = new HashSet<int>(selF);
        m.Extrude(grp, 0.5);
        m.To(Selected);
        // The face set given to Extrude becomes the face selection instead of being cleared, so a
        // drag can follow immediately.
        selV.Clear(); selE.Clear(); selF = grp; Changed();
        Say("Facce estruse: trascina la nuova faccia per allungarla.");
    }
    public void EditDelete() { // elimina le facce scelte (e i punti rimasti soli); ha senso soprattutto sui pezzi che si uniscono
        if (!EditMode || Selected == null) return;
        if (Elem != EditElem.Face || selF.Count == 0) { Say("Elimina: passa alle facce (tasto 3) e scegline almeno una."); return; }
        EMesh m = EMesh.From(Selected);
        // Refuses when the selection covers every face; the check comes before Start() is called.
        if (selF.Count >= m.F.Count) { Say("Non puoi eliminare tutte le facce."); return; }
        Start(); m.DeleteFaces(new HashSet<int>(selF)); m.To(Selected); ClearEditSel(); Changed();
        Say("Facce eliminate.");
    }
    void DrawEdit(Graphics g) {
        Mesh M = Meshes.For(Selected);
        // sp, rz and vis hold each vertex's screen point, depth and visibility; every drawing step
        // below skips anything with an invisible vertex.
        PointF[] sp; double[] rz; bool[] vis; ProjectAll(M, out sp, out rz, out vis);
        DrawSymAndProp(g, M);
        // Faces are filled only in face mode and only when all their corners are visible; indices
        // past the face count are skipped.
        if (Elem == EditElem.Face) foreach (int fi in selF) {
            if (fi >= M.F.Length) continue;
            int[] idx = M.F[fi].I; PointF[] pts = new PointF[idx.Length]; bool ok = true;
            for (int j = 0; j < idx.Length; j++) { if (!vis[idx[j]]) { ok = false; break; } pts[j] = sp[idx[j]]; }
            if (ok) using (SolidBrush b = new SolidBrush(Color.FromArgb(120, Theme.Sel))) g.FillPolygon(b, pts);
        }
        // done keeps an edge shared by two faces from being drawn twice. A selected edge (edge
        // mode only) takes precedence over a seam, and a seam over a plain edge.
        HashSet<long> done = new HashSet<long>(); HashSet<long> seam = SeamSet(Selected); using (Pen edgePen = new Pen(Color.FromArgb(150, 255, 255, 255), 1)) using (Pen selEdgePen = new Pen(Theme.Sel, 2.6f)) using (Pen seamPen = new Pen(Color.FromArgb(230, 235, 70, 70), 2.4f))
        foreach (Face f in M.F) for (int j = 0; j < f.I.Length; j++) {
            int a = f.I[j], b2 = f.I[(j + 1) % f.I.Length]; long key = EMesh.EK(a, b2);
            if (!done.Add(key)) continue; if (!vis[a] || !vis[b2]) continue;
            g.DrawLine(Elem == EditElem.Edge && selE.Contains(key) ? selEdgePen : (seam.Contains(key) ? seamPen : edgePen), sp[a], sp[b2]);
        }
        if (eDrag && eMoved && eBase != null) { // anteprima della destinazione
            // Each dragged point gets a dashed line from its start position (eBase mapped to world
            // space) to where it is now, with a small circle at the start.
            using (Pen dp = new Pen(Color.FromArgb(200, Theme.Accent), 1.4f) { DashStyle = DashStyle.Dash })
                foreach (int i in eAff) { if (i >= eBase.V.Count || i >= sp.Length || !vis[i]) continue; PointF q; double z; if (Project(Meshes.Transform(eBase.V[i], Selected), out q, out z)) { g.DrawLine(dp, q, sp[i]); g.DrawEllipse(dp, q.X - 4, q.Y - 4, 8, 8); } }
            if (eLock > 0) { V3 ax = eLock == 1 ? new V3(1, 0, 0) : (eLock == 2 ? new V3(0, 1, 0) : new V3(0, 0, 1)); Color cc = eLock == 1 ? Color.FromArgb(224, 70, 70) : (eLock == 2 ? Color.FromArgb(75, 205, 110) : Color.FromArgb(70, 130, 245)); PointF p1, p2; double z; if (Project(eCenterW - ax * 50.0, out p1, out z) && Project(eCenterW + ax * 50.0, out p2, out z)) using (Pen ap = new Pen(Color.FromArgb(200, cc), 1.6f)) g.DrawLine(ap, p1, p2); }
            string info = eInfo; SizeF infoSize = g.MeasureString(info, Theme.BoldFont);
            // The label sits 16 px right of and 34 px above the cursor. It is pulled left so it
            // stays inside the right edge and kept at least 8 px from the top.
            float ix = Math.Min(Width - infoSize.Width - 16, eLast.X + 16); float iy = Math.Max(8, eLast.Y - 34);
            using (SolidBrush ib = new SolidBrush(Color.FromArgb(225, 34, 37, 44))) g.FillRectangle(ib, ix - 6, iy - 3, infoSize.Width + 12, infoSize.Height + 6);
            g.DrawString(info, Theme.BoldFont, Brushes.White, ix, iy);
        }
        // aff is the vertex set of the current selection in any element mode; these points are
        // drawn larger and highlighted.
        HashSet<int> aff = Affected();
        float[] mask = MaskOf(Selected);
        for (int i = 0; i < sp.Length; i++) {
            // A masked point (mask above 0.05) is drawn red, more opaque the stronger its mask
            // (alpha 60 to 230), instead of the normal dot.
            if (mask != null && i < mask.Length && mask[i] > 0.05f && vis[i]) { using (SolidBrush mb = new SolidBrush(Color.FromArgb((int)(60 + 170 * mask[i]), 200, 40, 60))) g.FillEllipse(mb, sp[i].X - 4, sp[i].Y - 4, 8, 8); continue; }
            if (!vis[i]) continue;
            bool hot = aff.Contains(i);
            // During a drag, proportional neighbours take their opacity from their weight: weight
            // 0.5 gives alpha 157.
            double pw; if (!hot && eProp != null && eDrag && eMoved && eProp.TryGetValue(i, out pw)) { using (SolidBrush pb = new SolidBrush(Color.FromArgb((int)(60 + 195 * pw), Theme.Sel))) g.FillEllipse(pb, sp[i].X - 3.5f, sp[i].Y - 3.5f, 7, 7); continue; }
            // Highlighted points have radius 5; other points have 3.5 in vertex mode and 2
            // otherwise.
            float r = hot ? 5 : (Elem == EditElem.Vertex ? 3.5f : 2f);
            using (SolidBrush b = new SolidBrush(hot ? Theme.Sel : Color.FromArgb(230, 235, 240))) g.FillEllipse(b, sp[i].X - r, sp[i].Y - r, r * 2, r * 2);
            using (Pen p = new Pen(Color.FromArgb(200, 14, 15, 18), 1)) g.DrawEllipse(p, sp[i].X - r, sp[i].Y - r, r * 2, r * 2);
        }
    }
    /// <summary>
    /// Bits 1, 2 and 4 stand for X, Y and Z, and several can be on together.
    /// </summary>
    public void SetSym(int bit, bool on) { SymMask = on ? SymMask | bit : SymMask & ~bit; Invalidate(); ToolsNotify(); if (EditMode) Say(SymMask == 0 ? "Simmetria spenta" : "Simmetria attiva sugli assi: " + ((SymMask & 1) != 0 ? "X " : "") + ((SymMask & 2) != 0 ? "Y " : "") + ((SymMask & 4) != 0 ? "Z" : "") + " (i punti speculari si muovono insieme)"); }
    public void SetProp(bool on) { PropOn = on; Invalidate(); ToolsNotify(); if (EditMode) Say(on ? "Modifica proporzionale: i punti vicini seguono (con la rotella cambi il raggio mentre trascini)" : "Modifica proporzionale spenta"); }
    /// <summary>
    /// Returns the length of the bounding-box diagonal, e.g. 5 for a box from (0,0,0) to (3,4,0).
    /// An empty mesh gives 1, and the result never drops below 1e-9.
    /// </summary>
    static double MeshDiag(EMesh e) { if (e.V.Count == 0) return 1; V3 lo = e.V[0], hi = e.V[0]; foreach (V3 v in e.V) { lo = new V3(Math.Min(lo.X, v.X), Math.Min(lo.Y, v.Y), Math.Min(lo.Z, v.Z)); hi = new V3(Math.Max(hi.X, v.X), Math.Max(hi.Y, v.Y), Math.Max(hi.Z, v.Z)); } return Math.Max(1e-9, Math.Sqrt((hi - lo).Dot(hi - lo))); }
    /// <summary>
    /// Must run after eBase and eAff are set and before EditMoveTo, since MirrorDisp indexes
    /// eMirror without a null check. Disabled axes keep a null map.
    /// </summary>
    void PrepareEditDrag() { eDiag = MeshDiag(eBase); eMirror = new int[3][]; for (int a = 0; a < 3; a++) if ((SymMask & (1 << a)) != 0) eMirror[a] = eBase.MirrorMap(a); RecomputeProp(); }
    /// <summary>
    /// Maps a normalised distance t (0 at a dragged point, 1 at the radius) to a weight: falloff 1
    /// is linear, 2 is quadratic, any other value is smooth. At t=0.25 these give 0.75, 0.5625 and
    /// 0.84375.
    /// </summary>
    double PropWeight(double t) { if (t >= 1) return 0; if (PropFalloff == 1) return 1 - t; if (PropFalloff == 2) { double u = 1 - t; return u * u; } return 1 - (3 * t * t - 2 * t * t * t); }
    // raccoglie i punti vicini ai punti scelti (una griglia evita di controllarli tutti): chi viene effettivamente mosso e' quello del trascinamento;
    // i vicini prendono un peso che cala col raggio e li segue (morbido)
    public void RecomputeProp() {
        // eProp is reset first so a disabled or empty case leaves no stale weights for EditMoveTo
        // and DrawEdit.
        eProp = null;
        if (!PropOn || eBase == null || eAff == null || eAff.Count == 0) return;
        // The radius is a percentage of eDiag: a diagonal of 5 with PropPct 20 gives 1.
        double rad = Math.Max(1e-9, eDiag * PropPct / 100.0);
        eProp = new Dictionary<int, double>();
        // With the cell size equal to the radius, any dragged point within range lies in one of
        // the 27 cells around the tested point, so only those cells are searched.
        double cell = rad;
        Dictionary<long, List<int>> grid = new Dictionary<long, List<int>>();
        Func<double, long> cl = v => (long)Math.Floor(v / cell);
        // Hash collisions only merge cells, adding candidates that the exact distance test then
        // judges, so the weights stay the same.
        Func<long, long, long, long> key = (cx, cy, cz) => cx * 73856093L ^ cy * 19349663L ^ cz * 83492791L;
        foreach (int idx in eAff) { if (idx >= eBase.V.Count) continue; V3 p = eBase.V[idx]; long k = key(cl(p.X), cl(p.Y), cl(p.Z)); List<int> lst; if (!grid.TryGetValue(k, out lst)) { lst = new List<int>(); grid[k] = lst; } lst.Add(idx); }
        for (int i = 0; i < eBase.V.Count; i++) {
            if (eAff.Contains(i)) continue;
            // best2 starts at rad², so only dragged points strictly inside the radius count, and
            // the nearest one sets the weight.
            V3 p = eBase.V[i]; long cx = cl(p.X), cy = cl(p.Y), cz = cl(p.Z); double best2 = rad * rad;
            for (long a = cx - 1; a <= cx + 1; a++) for (long b = cy - 1; b <= cy + 1; b++) for (long c = cz - 1; c <= cz + 1; c++) { List<int> lst; if (!grid.TryGetValue(key(a, b, c), out lst)) continue; foreach (int u in lst) { V3 q = eBase.V[u]; double d2 = (q - p).Dot(q - p); if (d2 < best2) best2 = d2; } }
            // Weights at or below 0.0001 are dropped, which keeps eProp small.
            if (best2 < rad * rad) { double w = PropWeight(Math.Sqrt(best2) / rad); if (w > 0.0001) eProp[i] = w; }
        }
    }
    /// <summary>
    /// Reflects a displacement across the plane normal to the axis, e.g. (1,2,3) on axis 0 becomes
    /// (-1,2,3).
    /// </summary>
    static V3 MirrorV(V3 d, int axis) { return axis == 0 ? new V3(-d.X, d.Y, d.Z) : (axis == 1 ? new V3(d.X, -d.Y, d.Z) : new V3(d.X, d.Y, -d.Z)); }
    // i punti mossi vanno copiati (con le posizioni del trascinamento) anche sui punti speculari
    void MirrorDisp(Dictionary<int, V3> moved) {
        // Axes run in order over the growing dictionary. With X and Y both on, a point is
        // reflected across X and that copy across Y, giving up to four moving copies.
        for (int a = 0; a < 3; a++) {
            int[] f = eMirror[a]; if (f == null) continue;
            List<KeyValuePair<int, V3>> add = new List<KeyValuePair<int, V3>>(); List<int> zero = new List<int>();
            foreach (KeyValuePair<int, V3> kv in moved) {
                // A negative map entry means no mirror, and an index past the map's end is treated
                // the same way.
                int m = kv.Key < f.Length ? f[kv.Key] : -1; if (m < 0) continue;
                // A point that is its own mirror lies on the plane; below, its displacement along
                // the axis is zeroed so it stays there.
                if (m == kv.Key) { zero.Add(kv.Key); continue; }
                if (!moved.ContainsKey(m)) add.Add(new KeyValuePair<int, V3>(m, MirrorV(kv.Value, a))); // da riflettere ex novo (se fosse anche lui fra i mossi si trascina come gli altri)
            }
            // Changes are collected first and applied after the loop, because the dictionary
            // cannot be modified while it is being enumerated.
            foreach (int i in zero) { V3 v = moved[i]; moved[i] = a == 0 ? new V3(0, v.Y, v.Z) : (a == 1 ? new V3(v.X, 0, v.Z) : new V3(v.X, v.Y, 0)); }
            foreach (KeyValuePair<int, V3> kv in add) moved[kv.Key] = kv.Value;
        }
    }
    /// <summary>
    /// Maps are built only for enabled axes and only when a brush mesh exists; otherwise the
    /// entries stay null and BrushMirror skips them.
    /// </summary>
    void BrushPrepareMirror() { bMir = new int[3][]; if (SymMask != 0 && bMesh != null) for (int a = 0; a < 3; a++) if ((SymMask & (1 << a)) != 0) bMir[a] = bMesh.MirrorMap(a); }
    void BrushMirror(V3[] before) { // i punti cambiati hanno anche il punto speculare che viene modificato con la stessa quantita (specchiata sull'asse scelto)
        if (bMir == null) return; int n = bMesh.V.Count;
        // A vertex counts as changed when it has moved more than 1e-9 (1e-18 squared) from before,
        // which needs at least one entry per vertex.
        bool[] changed = new bool[n]; for (int i = 0; i < n; i++) changed[i] = (bMesh.V[i] - before[i]).Dot(bMesh.V[i] - before[i]) > 1e-18;
        for (int a = 0; a < 3; a++) {
            // A map whose length differs from the vertex count is skipped.
            int[] f = bMir[a]; if (f == null || f.Length != n) continue;
            bool[] got = new bool[n];
            // Only mirror points the brush left unchanged are overwritten, so a point changed on
            // both sides keeps its own change.
            for (int i = 0; i < n; i++) { if (!changed[i]) continue; int m = f[i]; if (m < 0) continue; V3 d = bMesh.V[i] - before[i];
                if (m == i) bMesh.V[i] = before[i] + (a == 0 ? new V3(0, d.Y, d.Z) : (a == 1 ? new V3(d.X, 0, d.Z) : new V3(d.X, d.Y, 0)));
                else if (!changed[m]) { bMesh.V[m] = before[m] + MirrorV(d, a); got[m] = true; } }
            // Points written for this axis count as changed for the next axis, so they are
            // mirrored again as in MirrorDisp.
            for (int i = 0; i < n; i++) if (got[i]) changed[i] = true; }
    }
    /// <summary>
    /// Clears all three sets and fills only the one for the current element mode, so callers can
    /// pass every set and the mode picks one.
    /// </summary>
    void SetElemSel(HashSet<int> verts, HashSet<long> edges, HashSet<int> faces) { selV.Clear(); selE.Clear(); selF.Clear(); if (Elem == EditElem.Vertex && verts != null) foreach (int v in verts) selV.Add(v); else if (Elem == EditElem.Edge && edges != null) foreach (long k in edges) selE.Add(k); else if (Elem == EditElem.Face && faces != null) foreach (int i in faces) selF.Add(i); Invalidate(); }
    bool NeedEdit() { return EditMode && Selected != null; }
    public void EditSelectLoop(bool ring) { // anello / paralleli a partire dagli spigoli gia scelti
        if (!NeedEdit()) return;
        if (Elem != EditElem.Edge || selE.Count == 0) { Say("Anello: passa agli spigoli (tasto 2) e scegli uno spigolo."); return; }
        EMesh m = EMesh.From(Selected); HashSet<long> acc = new HashSet<long>();
        // A ring is computed from the whole set at once, while loops are gathered per selected
        // edge and merged; either result replaces the edge selection.
        if (ring) acc = m.EdgeRing(new HashSet<long>(selE));
        else foreach (long k in new List<long>(selE)) acc.UnionWith(m.EdgeLoop(k));
        selE = acc; Invalidate(); Say((ring ? "Spigoli paralleli: " : "Anello di spigoli: ") + acc.Count + " scelti");
    }
    public void EditSelectLinked() { // L: espande la scelta con tutto quel che e' collegato ai punti scelti (o ai punti degli spigoli/facce scelti)
        if (!NeedEdit()) return; HashSet<int> seed = Affected(); if (seed.Count == 0) { Say("Collegati: scegli prima qualcosa."); return; }
        EMesh m = EMesh.From(Selected); HashSet<int> verts = m.LinkedVerts(seed);
        HashSet<long> edges = new HashSet<long>(); HashSet<int> faces = new HashSet<int>();
        // A face is included when its first corner is in the linked set, since its corners are
        // connected to each other. Its edges are added too, so edge mode gets the same region.
        for (int i = 0; i < m.F.Count; i++) { int[] fr = m.F[i]; if (!verts.Contains(fr[0])) continue; faces.Add(i); for (int j = 0; j < fr.Length; j++) edges.Add(EMesh.EK(fr[j], fr[(j + 1) % fr.Length])); } // una faccia e' collegata per intero
        SetElemSel(verts, edges, faces); Say("Scelto tutto quello che e' collegato");
    }
    public void EditSelectAll() { // Ctrl+A
        if (!NeedEdit()) return; EMesh m = EMesh.From(Selected);
        HashSet<int> verts = new HashSet<int>(); for (int i = 0; i < m.V.Count; i++) verts.Add(i);
        HashSet<int> faces = new HashSet<int>(); for (int i = 0; i < m.F.Count; i++) faces.Add(i);
        SetElemSel(verts, m.AllEdges(), faces); Say("Tutto scelto");
    }
    public void EditInvert() { // Ctrl+I: inverte la scelta (punti / spigoli / facce)
        if (!NeedEdit()) return; EMesh m = EMesh.From(Selected);
        if (Elem == EditElem.Vertex) { HashSet<int> v = new HashSet<int>(); for (int i = 0; i < m.V.Count; i++) if (!selV.Contains(i)) v.Add(i); SetElemSel(v, null, null); }
        else if (Elem == EditElem.Edge) { HashSet<long> g = new HashSet<long>(); foreach (long k in m.AllEdges()) if (!selE.Contains(k)) g.Add(k); SetElemSel(null, g, null); }
        else { HashSet<int> f = new HashSet<int>(); for (int i = 0; i < m.F.Count; i++) if (!selF.Contains(i)) f.Add(i); SetElemSel(null, null, f); }
        Say("Scelta invertita");
    }
    public void EditMerge() { // Unisci: imploda i punti scelti nel loro centro
        if (!NeedEdit()) return;
        HashSet<int> sel = Affected();
        if (sel.Count < 2) { Say("Unisci: scegli almeno due punti."); return; }
        EMesh m = EMesh.From(Selected);
        // Averages only in-range points, and Max(1, n) prevents division by zero: (0,0,0) and
        // (2,0,0) merge at (1,0,0).
        V3 c = new V3(0, 0, 0); int n = 0; foreach (int i in sel) if (i < m.V.Count) { c = c + m.V[i]; n++; }
        Start(); m.MergeAt(sel, c * (1.0 / Math.Max(1, n))); m.To(Selected); ClearEditSel(); Changed();
        Say(n + " punti uniti in uno");
    }
    public void EditWeld() { // Salda doppioni: unisce i punti scelti (o tutti) che stanno entro la distanza indicata, ricollegando le facce
        if (!NeedEdit()) return;
        EMesh m = EMesh.From(Selected);
        HashSet<int> sel = Affected();
        // The weld distance is WeldPct percent of the diagonal. With no selection, null is passed
        // rather than an empty set.
        double radius = MeshDiag(m) * WeldPct / 100.0;
        Start();
        int n = m.WeldByDistance(sel.Count > 0 ? sel : null, radius);
        // When nothing was welded, the mesh is not written back.
        if (n == 0) { Say("Salda: nessun punto abbastanza vicino (aumenta la distanza)."); return; }
        m.To(Selected); ClearEditSel(); Changed();
        Say(n + " punti saldati");
    }
    public void EditFill() { // Riempi: copre il buco scegliendo i punti (o gli spigoli/facce del suo bordo)
        if (!NeedEdit()) return; HashSet<int> sel = Affected();
        if (sel.Count < 3) { Say("Riempi: scegli i punti (o gli spigoli) del bordo di un buco."); return; }
        // Fill runs before Start(), and nothing is written back when it adds no faces; n counts
        // the new faces.
        EMesh m = EMesh.From(Selected); int n = m.Fill(sel);
        if (n == 0) { Say("Riempi: i punti scelti non formano il bordo chiuso di un buco."); return; }
        Start(); m.To(Selected); ClearEditSel(); Changed(); Say("Buco riempito (" + n + (n == 1 ? " faccia)" : " facce)"));
    }
}
