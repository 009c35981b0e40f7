
/*
 * Editing tools and overlays for the selected object of the viewport: mesh operations, knife
 * cutting, snapping, copy and paste, separating parts, smoothing, hiding objects, capturing
 * shapes, and UV mapping. Most mesh tools follow one path: NeedEdit guards, EMesh.From(Selected)
 * builds an editable mesh, SelectedEdgeSet or SelectedFaceSet turns the current selection mode
 * into edges or faces, the operation runs, and only then do Start, em.To(Selected), Changed and
 * Say follow. Shape capture needs an order of calls: ShapeBegin keeps a copy of MV in shapeBase,
 * and then ShapeCommit or ShapeCancel consumes it. Events tell the rest of the interface when the
 * object list, morphs or UVs change.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

public partial class Viewport3D : Control
{
    /// <summary>Dissolve i punti o gli spigoli scelti, unendo le facce attorno.</summary>
    public void EditDissolve()
    {
        // NeedEdit is the guard for edit mode; every mesh tool below checks it before building an
        // EMesh.
        if (!NeedEdit()) return;
        EMesh em = EMesh.From(Selected);
        int done;
        // Edge mode passes the selE keys and vertex mode passes the selV indices, each as a new
        // set. Face mode falls through to the message, because faces are not dissolved.
        if (Elem == EditElem.Edge && selE.Count > 0) done = em.DissolveEdges(new HashSet<long>(selE));
        else if (Elem == EditElem.Vertex && selV.Count > 0) done = em.DissolveVertices(new HashSet<int>(selV));
        else { Say("Dissolvi: scegli dei punti o degli spigoli (le facce non si dissolvono)."); return; }
        // A count of zero returns before Start and em.To, so the object is left untouched.
        if (done == 0) { Say("Niente da dissolvere (uno spigolo deve avere due facce)."); return; }
        Start();
        em.To(Selected);
        // Dissolving removes vertices or edges, so the old selection indices no longer match the
        // new mesh.
        ClearEditSel();
        Changed();
        Say("Dissolti " + done + (Elem == EditElem.Edge ? " spigoli" : " punti"));
    }
    /// <summary>Disegna i piani di simmetria e il raggio della modifica proporzionale.</summary>
    private void DrawSymAndProp(Graphics g, Mesh m)
    {
        // SymMask uses bit 0 for X, bit 1 for Y and bit 2 for Z. The bounding box of the local
        // vertices sets the size of each plane.
        if (SymMask != 0 && m.V.Length > 0)
        {
            // The box starts at the first vertex, which is why the Length > 0 check is needed.
            V3 lo = m.V[0];
            V3 hi = m.V[0];
            foreach (V3 v in m.V)
            {
                lo = new V3(Math.Min(lo.X, v.X), Math.Min(lo.Y, v.Y), Math.Min(lo.Z, v.Z));
                hi = new V3(Math.Max(hi.X, v.X), Math.Max(hi.Y, v.Y), Math.Max(hi.Z, v.Z));
            }
            // One quad is drawn for each set bit. For example, SymMask = 5 (binary 101) draws the
            // X plane and the Z plane.
            for (int ax = 0; ax < 3; ax++)
            {
                // The shift binds tighter than &, so this tests SymMask & (1 << ax).
                if ((SymMask & 1 << ax) == 0) continue;
                // The quad lies on the plane where that coordinate is zero in object space, and it
                // spans the box in the other two axes.
                var q = new V3[4];
                if (ax == 0)
                {
                    q[0] = new V3(0, lo.Y, lo.Z);
                    q[1] = new V3(0, hi.Y, lo.Z);
                    q[2] = new V3(0, hi.Y, hi.Z);
                    q[3] = new V3(0, lo.Y, hi.Z);
                }
                else if (ax == 1)
                {
                    q[0] = new V3(lo.X, 0, lo.Z);
                    q[1] = new V3(hi.X, 0, lo.Z);
                    q[2] = new V3(hi.X, 0, hi.Z);
                    q[3] = new V3(lo.X, 0, hi.Z);
                }
                else
                {
                    q[0] = new V3(lo.X, lo.Y, 0);
                    q[1] = new V3(hi.X, lo.Y, 0);
                    q[2] = new V3(hi.X, hi.Y, 0);
                    q[3] = new V3(lo.X, hi.Y, 0);
                }
                var pts = new PointF[4];
                bool ok = true;
                for (int i = 0; i < 4; i++)
                    if (!Project(Meshes.Transform(q[i], Selected), out pts[i], out _)) ok = false;
                if (!ok) continue;
                // Red, green and blue match the X, Y and Z axes.
                Color col = ax == 0 ? Color.FromArgb(224, 70, 70)
                          : ax == 1 ? Color.FromArgb(75, 205, 110)
                          : Color.FromArgb(70, 130, 245);
                // The fill uses alpha 34 so the mesh stays visible behind it; the outline uses
                // alpha 150.
                using (var br = new SolidBrush(Color.FromArgb(34, col))) g.FillPolygon(br, pts);
                using (var pen = new Pen(Color.FromArgb(150, col), 1.4f)) g.DrawPolygon(pen, pts);
            }
        }
        // The proportional radius is shown only during an edit drag that has actually moved.
        if (PropOn && eDrag && eMoved && eBase != null)
        {
            // The world radius is the edit diagonal times PropPct percent, times the mean absolute
            // scale. For example, eDiag 2, PropPct 25 and scale (1,1,1) give 2 × 25 / 100 × 1 =
            // 0.5.
            double rw = eDiag * PropPct / 100 * (Math.Abs(Selected.SX) + Math.Abs(Selected.SY) + Math.Abs(Selected.SZ)) / 3;
            if (Project(eCenterW, out PointF c, out double depth))
            {
                // The world radius becomes pixels by dividing it by ScaleAt(depth) over the same
                // 0.92 × min(Width, Height) factor that ScreenRay uses.
                double r = rw / (ScaleAt(depth) / (Math.Min(Width, Height) * 0.92));
                using (var pen = new Pen(Color.FromArgb(170, Theme.Sel), 1.4f) { DashStyle = DashStyle.Dot })
                    g.DrawEllipse(pen, (float)(c.X - r), (float)(c.Y - r), (float)(r * 2), (float)(r * 2));
            }
        }
    }

    /// <summary>
    /// Raised by EditSeparate, HideSelected, ShowAll, IsolateSelected and ToggleHidden after the
    /// set of objects or their visibility changes.
    /// </summary>
    public event EventHandler ObjectListChanged;
    /// <summary>
    /// The size for Inset and Bevel is a percentage of the mesh diagonal. For example, a diagonal
    /// of 4 with OpPct 5 gives 0.2.
    /// </summary>
    private double OpAmount(EMesh em)
    {
        return MeshDiag(em) * OpPct / 100;
    }
    public void SetKnife(bool on)
    {
        KnifeOn = on;
        // Turning the knife on clears the edit selection; a face selection made afterwards limits
        // the cut, as KnifeApply shows.
        if (on) { ClearEditSel(); Say("Coltello: trascina una linea sulla figura per tagliare (con facce scelte taglia solo quelle)"); }
        Invalidate();
        ToolsNotify();
    }
    /// <summary>
    /// Mode 0 turns snapping off, mode 1 snaps to the grid, and any other value snaps to vertices.
    /// SnapDelta reads the same values.
    /// </summary>
    public void SetSnap(int mode)
    {
        SnapMode = mode;
        Invalidate();
        ToolsNotify();
        if (EditMode) Say(mode == 0 ? "Aggancio spento" : mode == 1 ? "Aggancio alla griglia" : "Aggancio ai punti: avvicina il mouse a un punto per attaccarti");
    }
    /// <summary>Gli spigoli interessati dalla selezione (anche quelli con una sola faccia).</summary>
    private HashSet<long> SelectedEdgeSet(EMesh em)
    {
        // Edge mode returns the selected edge keys. Face mode returns every border edge of the
        // selected faces. Vertex mode returns the edges whose two ends are both selected.
        var s = new HashSet<long>();
        if (Elem == EditElem.Edge) s.UnionWith(selE);
        else if (Elem == EditElem.Face)
        {
            foreach (int f in selF)
            {
                // Face indices at or beyond the face count are skipped.
                if (f >= em.F.Count) continue;
                int[] face = em.F[f];
                // The modulo closes the loop. For example, face [4,7,9] adds EK(4,7), EK(7,9) and
                // EK(9,4).
                for (int k = 0; k < face.Length; k++) s.Add(EMesh.EK(face[k], face[(k + 1) % face.Length]));
            }
        }
        else
        {
            // Punti: tutti gli spigoli tutti dentro la selezione.
            foreach (long e in em.AllEdges())
                if (selV.Contains(EMesh.EA(e)) && selV.Contains(EMesh.EB(e))) s.Add(e);
        }
        return s;
    }
    /// <summary>Le facce interessate dalla selezione.</summary>
    private HashSet<int> SelectedFaceSet(EMesh em)
    {
        // In face mode the selected faces are returned, minus indices beyond the current face
        // count.
        var r = new HashSet<int>();
        if (Elem == EditElem.Face) { foreach (int f in selF) { if (f < em.F.Count) r.Add(f); } return r; }
        // Punti o spigoli: le facce tutte dentro.
        var aff = Affected();
        for (int i = 0; i < em.F.Count; i++)
        {
            bool all = true;
            // The loop stops at the first vertex outside the set.
            foreach (int v in em.F[i]) if (!aff.Contains(v)) { all = false; break; }
            if (all) r.Add(i);
        }
        return r;
    }

    /// <summary>Faccia sopra una nuova faccia attorno: una faccia bassa.</summary>
    public void EditInset()
    {
        if (!NeedEdit()) return;
        EMesh em = EMesh.From(Selected);
        var faces = SelectedFaceSet(em);
        if (faces.Count == 0) { Say("Inset: scegli delle facce (tasto 3)."); return; }
        // Inset receives the selected faces and the OpAmount size, and it returns the number of
        // faces it created.
        int done = em.Inset(faces, OpAmount(em));
        if (done == 0) { Say("Inset: non e' stato possibile."); return; }
        Start();
        em.To(Selected);
        // The same face indices are kept selected and face mode is forced, so Extrude can act on
        // them straight away.
        selV.Clear(); selE.Clear();
        selF = faces;
        Elem = EditElem.Face;
        Changed();
        ToolsNotify();
        Say("Inset fatto (" + done + " facce nuove): con Estrudi ricavi un rilievo");
    }

    // Smussare.
    /// <summary>Taglia via gli spigoli taglienti, con una sfaccettatura.</summary>
    public void EditBevel()
    {
        if (!NeedEdit()) return;
        EMesh em = EMesh.From(Selected);
        var edges = SelectedEdgeSet(em);
        if (edges.Count == 0) { Say("Smussa: scegli degli spigoli (tasto 2)."); return; }
        Start();
        int skipped;
        // Bevel reports the bevelled edges as its result and the edges it passed over through
        // skipped. The message shows both counts.
        int done = em.Bevel(edges, OpAmount(em), out skipped);
        if (done == 0) { Say("Smussa: non e' stato possibile su questi spigoli (devono avere due facce, e in un punto con un solo spigolo ce ne vogliono tre)."); return; }
        em.To(Selected);
        ClearEditSel();
        Changed();
        Say("Smussati " + done + " spigoli" + (skipped > 0 ? " (" + skipped + " saltati)" : ""));
    }
    /// <summary>Prolunga in una faccia quello che sta allo stesso livello: ponte.</summary>
    public void EditBridge()
    {
        if (!NeedEdit()) return;
        EMesh em = EMesh.From(Selected);
        // Bridge receives the Affected() vertex set rather than a face set. It returns a count and
        // a reason in why.
        var faces = Affected();
        Start();
        string why;
        int done = em.Bridge(faces, out why);
        // When Bridge gives no reason, a generic message is used.
        if (done == 0) { Say(why ?? "Ponte: non e' stato possibile."); return; }
        em.To(Selected);
        ClearEditSel();
        Changed();
        Say("Ponte creato (" + done + " facce)");
    }
    /// <summary>Una riga dallo schermo lungo lo sguardo.</summary>
    private bool ScreenRay(Point p, out V3 origin, out V3 dir)
    {
        // The ray uses the camera basis. Pixel offsets from the centre are divided by zScale, and
        // the Y offset is negated because screen Y grows downward.
        Basis(out V3 right, out V3 up, out V3 fwd);
        double zScale = Math.Min(Width, Height) * 0.92;
        var e = CamPos();
        // For example, with Width 800 and Height 600, zScale is 552. A point at (676,300) gives a
        // right offset of 276 / 552 = 0.5, so dir = Unit(fwd + 0.5·right).
        dir = (fwd + right * ((p.X - Width * 0.5) / zScale) + up * (-(p.Y - Height * 0.5) / zScale)).Unit();
        origin = e;
        // In a parallel view every ray points along fwd. The origin instead moves within the view
        // plane, scaled by the camera distance.
        if (Ortho)
        {   // vista parallela: una riga per ogni punto
            dir = fwd;
            origin = e + right * ((p.X - Width * 0.5) / zScale * distance) + up * (-(p.Y - Height * 0.5) / zScale * distance);
        }
        // The method always returns true; callers ignore the result.
        return true;
    }
    /// <summary>Taglia ciascuna faccia della figura passando per la linea segnata.</summary>
    public void SimKnife(int x1, int y1, int x2, int y2)
    {
        // The endpoints are set exactly as a mouse drag would set them, so a scripted cut follows
        // the same path as an interactive one.
        marqStart = new Point(x1, y1);
        marqNow = new Point(x2, y2);
        KnifeApply();
    }
    private void KnifeApply()
    {
        // The marquee and mouse capture end first, so even the early returns stop the line from
        // being drawn.
        marq = false;
        Capture = false;
        if (!NeedEdit()) { Invalidate(); return; }
        double len = marqNow.X - marqStart.X;
        double lenY = marqNow.Y - marqStart.Y;
        // Drags shorter than 6 pixels are ignored. For example, a drag of (3,4) gives 9 + 16 = 25,
        // which is less than 36.
        if (len * len + lenY * lenY < 6 * 6) { Invalidate(); return; }
        ScreenRay(marqStart, out V3 o1, out V3 d1);
        ScreenRay(marqNow, out V3 o2, out V3 d2);
        V3 n;
        V3 p0;
        // The cutting plane contains the screen line and the view direction. In a parallel view
        // its normal is the line's direction crossed with fwd. In perspective it is the plane
        // through the camera that holds both rays, so its normal is d1 × d2.
        if (Ortho)
        {
            n = (o2 - o1).Cross(d1).Unit();
            p0 = o1;
        }
        else
        {
            n = d1.Cross(d2).Unit();
            p0 = o1;
        }
        var em = EMesh.From(Selected);
        var dist = new double[em.V.Count];
        // Each vertex gets its signed distance to the plane in world space; the sign tells which
        // side of the cut it is on.
        for (int i = 0; i < dist.Length; i++) dist[i] = n.Dot(Meshes.Transform(em.V[i], Selected) - p0);
        // With faces selected in face mode, only those faces are cut. A null set leaves the choice
        // of faces to Knife.
        HashSet<int> only = Elem == EditElem.Face && selF.Count > 0
            ? new HashSet<int>(selF) : null;
        Start();
        int cut = em.Knife(dist, only);
        if (cut == 0) { Say("Il taglio non attraversa nessuna faccia."); Invalidate(); return; }
        em.To(Selected);
        ClearEditSel();
        Changed();
        Say("Tagliate " + cut + " facce");
    }

    // Copia e incolla.
    /// <summary>Copia le facce scelte negli appunti (Ctrl+C).</summary>
    public void EditCopy()
    {
        if (!NeedEdit()) return;
        EMesh em = EMesh.From(Selected);
        var faces = SelectedFaceSet(em);
        if (faces.Count == 0) { Say("Copia: scegli delle facce."); return; }
        // clip holds the extracted faces as a separate EMesh until the next copy, so it can be
        // pasted onto another object.
        clip = em.ExtractFaces(faces);
        Say("Copiate " + faces.Count + " facce (Ctrl+V per incollarle)");
    }
    /// <summary>Incolla gli appunti: un pezzo nuovo sulla figura, da spostare.</summary>
    public void EditPaste()
    {
        if (!NeedEdit()) return;
        if (clip == null) { Say("Incolla: non hai ancora copiato niente (Ctrl+C)."); return; }
        EMesh em = EMesh.From(Selected);
        Start();
        // The piece is appended with a zero offset, so it sits exactly over the copied faces. The
        // indices of the new faces become the selection for dragging.
        var nf = em.Append(clip, new V3());
        em.To(Selected);
        // Si lavora sul pezzo nuovo: clic + trascinamento per spostarlo.
        Elem = EditElem.Face;
        selV.Clear(); selE.Clear();
        selF = nf;
        Changed();
        ToolsNotify();
        Say("Incollate " + nf.Count + " facce: trascinale per spostarle");
    }
    /// <summary>Copia le facce scelte e le incolla subito (Ctrl+D).</summary>
    public void EditDuplicatePart()
    {
        // Only a copy made now is pasted: with no faces chosen the earlier clipboard stays unused.
        var before = clip;
        EditCopy();
        if (clip != null && clip != before) EditPaste();
    }
    /// <summary>Porta le facce scelte in un oggetto a parte, con la stessa materia e la stessa posa.</summary>
    public void EditSeparate()
    {
        if (!NeedEdit()) return;
        EMesh em = EMesh.From(Selected);
        var faces = SelectedFaceSet(em);
        if (faces.Count == 0) { Say("Separa: scegli delle facce."); return; }
        // Taking every face would leave the source object with no faces, so this case is refused.
        if (faces.Count >= em.F.Count) { Say("Separa: non puoi portare via tutte le facce."); return; }
        Start();
        EMesh part = em.ExtractFaces(faces);
        // The clone carries over the material and the pose. It gets a new Id in the Guid "N"
        // format, which is 32 hex digits without hyphens.
        SceneObject ns = Selected.Clone();
        ns.Id = Guid.NewGuid().ToString("N");
        ns.Name = Selected.Name + " parte";
        ns.Kind = PrimitiveKind.Cubo;
        part.To(ns);
        // The separated part keeps only the extracted geometry; its morph data is dropped.
        ns.MorphNames = null;
        ns.MorphData = null;
        // Faces are extracted before they are deleted, because the face indices refer to the mesh
        // before deletion.
        em.DeleteFaces(faces);
        em.To(Selected);
        Scene.Objects.Add(ns);
        ClearEditSel();
        Changed();
        if (ObjectListChanged != null) ObjectListChanged(this, EventArgs.Empty);
        Say("Parte separata in un nuovo oggetto: «" + ns.Name + "»");
    }

    // Superficie liscia.
    /// <summary>Imposta il livello di superficie liscia: 0 tolta, 1-3 di piu' .</summary>
    public void SetSmooth(int level)
    {
        if (Selected == null) return;
        // Rigged figures are refused, since their shape changes with every pose.
        if (Rig.IsRigged(Selected)) { Say("Le figure con scheletro non si possono lisciare: la forma cambierebbe a ogni posa."); return; }
        Start();
        // The level is clamped to 0–3. For example, 5 becomes 3 and -1 becomes 0. Only the level
        // is stored here; the base mesh is not changed.
        Selected.Smooth = Math.Max(0, Math.Min(3, level));
        Changed();
        Say(Selected.Smooth == 0 ? "Superficie liscia tolta" : "Superficie liscia livello " + Selected.Smooth + " (la forma di partenza resta modificabile)");
    }
    /// <summary>Calcola la superficie liscia e la diventa la nuova forma di partenza.</summary>
    public void ApplySmooth()
    {
        if (Selected == null || Selected.Smooth <= 0) { Say("Non c'e' nessuna superficie liscia da applicare."); return; }
        // Edit mode is closed before the mesh is rebuilt from Selected.
        if (EditMode) EndEdit();
        EMesh em = EMesh.From(Selected);
        int lv = Selected.Smooth;
        Start();
        // Each pass of CatmullClark returns a new mesh that feeds the next pass, once per level.
        for (int i = 0; i < lv; i++) em = em.CatmullClark();
        // The level is reset so the display does not subdivide the new mesh again.
        Selected.Smooth = 0;
        em.To(Selected);
        Changed();
        Say("Superficie liscia applicata: ora la mesh ha " + em.F.Count + " facce");
    }
    /// <summary>Nasconde gli oggetti selezionati senza cancellarli.</summary>
    public void HideSelected()
    {
        if (Scene == null) return;
        // The targets are the multi-selection if there is one, otherwise the single selected
        // object.
        var targets = Multi.Count > 0
            ? Multi.ToList()
            : (Selected != null ? new List<SceneObject> { Selected } : new List<SceneObject>());
        if (targets.Count == 0) return;
        Start();
        foreach (var o in targets) o.Hidden = true;
        // The selection is cleared once the objects are hidden, and SelectionChanged is raised.
        Multi.Clear();
        Selected = null;
        if (SelectionChanged != null) SelectionChanged(this, EventArgs.Empty);
        Changed();
        if (ObjectListChanged != null) ObjectListChanged(this, EventArgs.Empty);
        Say(targets.Count + " oggetti nascosti (Alt+H li rimostra)");
    }
    /// <summary>Rimostra tutti gli oggetti nascosti.</summary>
    public void ShowAll()
    {
        if (Scene == null) return;
        Start();
        foreach (var o in Scene.Objects) o.Hidden = false;
        Changed();
        if (ObjectListChanged != null) ObjectListChanged(this, EventArgs.Empty);
        Say("Tutti gli oggetti sono visibili");
    }
    /// <summary>Nasconde tutto tranne quello (o quelli) selezionati: isola.</summary>
    public void IsolateSelected()
    {
        if (Scene == null || Selected == null) { Say("Isola: scegli prima gli oggetti da tenere."); return; }
        Start();
        var keep = new HashSet<SceneObject>(Multi.Count > 0 ? Multi.ToList() : new List<SceneObject> { Selected });
        // Every object is assigned: kept ones are made visible, all others are hidden.
        foreach (var o in Scene.Objects) o.Hidden = !keep.Contains(o);
        Changed();
        if (ObjectListChanged != null) ObjectListChanged(this, EventArgs.Empty);
        Say("Isolati " + keep.Count + " oggetti (Alt+H rimostra tutto)");
    }
    /// <summary>Nasconde o rimostra un oggetto preciso (voce Mostra oggetti).</summary>
    public void ToggleHidden(SceneObject o)
    {
        if (o == null) return;
        Start();
        o.Hidden = !o.Hidden;
        // Hiding a multi-selected object removes it from Multi. If it was also the selected
        // object, the last remaining one takes its place, or null if none remains.
        if (o.Hidden && Multi.Contains(o)) { Multi.Remove(o); if (ReferenceEquals(Selected, o)) Selected = Multi.LastOrDefault(); }
        Changed();
        if (ObjectListChanged != null) ObjectListChanged(this, EventArgs.Empty);
    }
    /// <summary>Aggancia lo spostamento a griglia o a vertice.</summary>
    private V3 SnapDelta(V3 dw, Point pt)
    {
        // snapHit is reset on every call, so the marker shows only while a vertex is actually
        // being snapped.
        snapHit = -1;
        if (SnapMode == 0 || eBase == null) return dw;
        // The mean absolute scale converts the grid step from local units to world units.
        double af = (Math.Abs(Selected.SX) + Math.Abs(Selected.SY) + Math.Abs(Selected.SZ)) / 3;
        if (SnapMode == 1)
        {
            // The step has a floor of 1e-9, which keeps the division below from being by zero.
            double step = Math.Max(1e-9, eDiag * af * SnapPct / 100);
            var q = eCenterW + dw;
            // The absolute world position of the moved centre is rounded to the grid, not the
            // delta. For example, with step 0.5, eCenterW.X = 0.3 and dw.X = 0.4, q.X = 0.7 rounds
            // to 0.5 and the returned X is 0.2.
            var s = new V3(Math.Round(q.X / step) * step, Math.Round(q.Y / step) * step, Math.Round(q.Z / step) * step);
            // Axes with no movement stay at zero, so a move limited to one axis does not jump on
            // the other axes.
            return new V3(Math.Abs(dw.X) < 1e-12 ? 0 : s.X - eCenterW.X,
                          Math.Abs(dw.Y) < 1e-12 ? 0 : s.Y - eCenterW.Y,
                          Math.Abs(dw.Z) < 1e-12 ? 0 : s.Z - eCenterW.Z);
        }
        // Ai punti: il vertice piu' vicino al mouse entro una soglia.
        double best = 14 * 14;
        int bi = -1;
        for (int i = 0; i < eBase.V.Count; i++)
        {
            // Vertices that are being moved are skipped, so the drag cannot snap onto itself.
            if (eAff.Contains(i)) continue;
            if (!Project(Meshes.Transform(eBase.V[i], Selected), out PointF sp, out _)) continue;
            double dq = (sp.X - pt.X) * (sp.X - pt.X) + (sp.Y - pt.Y) * (sp.Y - pt.Y);
            if (dq < best) { best = dq; bi = i; }
        }
        if (bi < 0) return dw;
        snapHit = bi;
        return Meshes.Transform(eBase.V[bi], Selected) - eCenterW;   // ci si ferma SU quel punto
    }
    private void DrawKnifeAndSnap(Graphics g)
    {
        if (marq && KnifeOn)
        {
            using (var pen = new Pen(Theme.Sel, 2) { DashStyle = DashStyle.Dash }) g.DrawLine(pen, marqStart, marqNow);
        }
        // snapHit is checked against the current eBase size before it is used as an index.
        if (snapHit >= 0 && eDrag && eBase != null && snapHit < eBase.V.Count)
        {
            if (Project(Meshes.Transform(eBase.V[snapHit], Selected), out PointF sp, out _))
                using (var pen = new Pen(Color.FromArgb(240, 255, 80, 200), 2f)) g.DrawEllipse(pen, sp.X - 8, sp.Y - 8, 16, 16);
        }
    }

    // Forme.
    public event EventHandler MorphsChanged;
    /// <summary>Il nome della forma che si sta salvando.</summary>
    public string ShapeCapturingName { get { return shapeName; } }
    private void MorphsNotify()
    {
        if (MorphsChanged != null) MorphsChanged(this, EventArgs.Empty);
        ToolsNotify();
    }
    /// <summary>Azzera le forme dell'oggetto, così la forma salvata e' quella base.</summary>
    private void ZeroMorphsOf(SceneObject o)
    {
        // Morph weights live on the Scene and are keyed by name. Zeroing a name also affects any
        // other object that uses the same name.
        if (o == null || !Rig.HasMorphs(o)) return;
        bool had = false;
        foreach (string n in o.MorphNames)
            if (Math.Abs(Scene.GetMorph(n)) > 1e-9) { Scene.SetMorph(n, 0); had = true; }
        // The scene is skinned again only if a weight was actually changed.
        if (had) Rig.Skin(Scene);
    }
    /// <summary>Inizia a salvare la forma corrente: come modella, subito dopo premi «Salva forma».</summary>
    public void ShapeBegin(string name)
    {
        if (!NeedEdit()) { Say("Nuova forma: entra prima in modifica forma (Tab)."); return; }
        // A posed rigged figure is refused.
        if (Rig.IsRigged(Selected) && Rig.HasPose(Scene))
        { Say("Nuova forma: azzera prima la posa."); return; }
        // Morphs are zeroed first, so the MV copy kept in shapeBase is the plain base shape.
        ZeroMorphsOf(Selected);
        shapeBase = (double[])Selected.MV.Clone();
        shapeName = name;
        ShapeCapturing = true;
        MorphsNotify();
        Say("Forma «" + name + "»: modifica la figura come vuoi (punti, pennelli, simmetria...), poi premi «Salva forma».");
    }
    /// <summary>Chiude la forma in corso: la differenza fra quella base e la figura e' la forma.</summary>
    public void ShapeCommit()
    {
        if (!ShapeCapturing || Selected == null) { Say("Salva forma: prima premi «Nuova forma»."); return; }
        // If the vertex count changed since ShapeBegin, the difference cannot be taken. Capture
        // ends here without restoring MV.
        if (Selected.MV.Length != shapeBase.Length)
        {
            ShapeCapturing = false;
            MorphsNotify();
            Say("Forma non salvata: durante la modifica sono cambiati i punti (suddividere, tagliare o unire cambia la mesh).");
            return;
        }
        Start();
        // AddMorph receives the base and the edited vertices; a false result is reported as no
        // difference.
        bool ok = Rig.AddMorph(Selected, shapeName, shapeBase, Selected.MV);
        // MV and RestMV go back to the base, so the edit lives only in the morph. Rig.Skin then
        // applies the current weights to it.
        Selected.MV = (double[])shapeBase.Clone();
        Selected.RestMV = (double[])shapeBase.Clone();
        ShapeCapturing = false;
        string nm = shapeName;
        shapeBase = null;
        Rig.Skin(Scene);
        Changed();
        MorphsNotify();
        Say(ok ? "Forma «" + nm + "» salvata: la dosi con il valore (0-100%)."
               : "Nessuna differenza: la forma non e' stata salvata.");
    }
    /// <summary>Annulla la forma in corso tornando alla figura di partenza.</summary>
    public void ShapeCancel()
    {
        if (!ShapeCapturing) return;
        // The base is restored only if the vertex count still matches. RestMV is replaced only
        // when it exists.
        if (Selected != null && shapeBase != null && Selected.MV.Length == shapeBase.Length)
        {
            Selected.MV = (double[])shapeBase.Clone();
            if (Selected.RestMV != null) Selected.RestMV = (double[])shapeBase.Clone();
            Changed();
        }
        ShapeCapturing = false;
        shapeBase = null;
        MorphsNotify();
        Say("Forma annullata: l'oggetto e' tornato com'era.");
    }
    /// <summary>Le forme dell'oggetto selezionato.</summary>
    public List<string> ObjectMorphs()
    {
        var r = new List<string>();
        // A new list is returned, and it is empty when there is no selection or no morphs.
        if (Selected != null && Rig.HasMorphs(Selected)) r.AddRange(Selected.MorphNames);
        return r;
    }
    /// <summary>Il valore di una forma.</summary>
    public double MorphValue(string name)
    {
        return Scene == null ? 0 : Scene.GetMorph(name);
    }
    /// <summary>Imposta il valore di una forma.</summary>
    public void MorphSetValue(string name, double w)
    {
        if (Scene == null) return;
        // Only the weight changes and the view is skinned and redrawn again; there is no Start or
        // Changed call here.
        Scene.SetMorph(name, w);
        Rig.Skin(Scene);
        Invalidate();
    }
    /// <summary>Toglie una forma a tutti gli oggetti.</summary>
    public void MorphDelete(string name)
    {
        if (Scene == null || string.IsNullOrEmpty(name)) return;
        Start();
        // The morph is removed from every object and from the scene weights.
        foreach (var o in Scene.Objects) Rig.RemoveMorph(o, name);
        Scene.MorphWeights.RemoveAll(w => w.Name == name);
        Rig.Skin(Scene);
        Changed();
        MorphsNotify();
        Say("Forma «" + name + "» eliminata");
    }
    /// <summary>Rinomina una forma su tutti gli oggetti e nei valori.</summary>
    public void MorphRename(string name, string nn)
    {
        if (Scene == null || string.IsNullOrEmpty(nn) || nn == name) return;
        Start();
        // The current value is read before renaming, then stored again under the new name.
        double cur = Scene.GetMorph(name);
        foreach (var o in Scene.Objects) Rig.RenameMorph(o, name, nn);
        Scene.MorphWeights.RemoveAll(w => w.Name == name);
        Scene.SetMorph(nn, cur);
        Changed();
        MorphsNotify();
    }
    /// <summary>Riporta tutte le forme al valore zero: la figura base.</summary>
    public void MorphZeroAll()
    {
        if (Scene == null) return;
        foreach (var w in Scene.MorphWeights) w.W = 0;
        Rig.Skin(Scene);
        Invalidate();
        MorphsNotify();
    }

    // UV.
    public event EventHandler UvChanged;
    /// <summary>Le facce interessate dalla selezione, se c'e' qualcosa da srotolare.</summary>
    private HashSet<int> UvFaces(EMesh em)
    {
        // Face indices outside 0 to F.Count−1 are filtered out.
        if (Elem == EditElem.Face && selF.Count > 0)
            return new HashSet<int>(selF.Where(f => f >= 0 && f < em.F.Count));
        var all = SelectedFaceSet(em);
        // Null, not an empty set, is returned when nothing is selected.
        return all.Count > 0 ? all : null;
    }
    private void UvDone(EMesh em, string msg)
    {
        // Start, writing back to Selected, Changed and then UvChanged run in this order for every
        // UV tool.
        Start();
        em.To(Selected);
        Changed();
        if (UvChanged != null) UvChanged(this, EventArgs.Empty);
        Say(msg);
    }
    /// <summary>Srotola con le regole dei programmi veri: le cuciture segnate, e a mancanza degli spigoli oltre l'angolo di taglio.</summary>
    public void UvUnwrap()
    {
        if (!NeedEdit()) return;
        EMesh em = EMesh.From(Selected);
        var faces = UvFaces(em);
        // UvAngle sets the angle that separates islands. The message says whether marked seams
        // were followed or the angle was used, with the angle rounded to whole degrees.
        int made = UvTools.Smart(em, faces, UvAngle);
        UvDone(em, "Srotolato in " + made + (made == 1 ? " isola" : " isole")
            + (em.Seams.Count > 0 ? " (seguendo le cuciture)" : " (separate dagli spigoli oltre " + UvAngle.ToString("0") + "°)")
            + ": apri l'editor UV per vederle");
    }
    /// <summary>Proiezione a scatola.</summary>
    public void UvBox()
    {
        if (!NeedEdit()) return;
        EMesh em = EMesh.From(Selected);
        UvTools.Box(em, UvFaces(em));
        UvDone(em, "Proiezione a scatola applicata");
    }
    /// <summary>Proiezione cilindrica.</summary>
    public void UvCylinder()
    {
        if (!NeedEdit()) return;
        EMesh em = EMesh.From(Selected);
        UvTools.Cylinder(em, UvFaces(em));
        UvDone(em, "Proiezione cilindrica applicata (asse Y)");
    }
    /// <summary>Proiezione sferica.</summary>
    public void UvSphere()
    {
        if (!NeedEdit()) return;
        EMesh em = EMesh.From(Selected);
        UvTools.Sphere(em, UvFaces(em));
        UvDone(em, "Proiezione sferica applicata");
    }
    /// <summary>Proiezione dalla vista attuale: la figura dallo stesso lato in cui la guardi.</summary>
    public void UvPlanarView()
    {
        if (!NeedEdit()) return;
        Basis(out V3 right, out V3 up, out _);
        EMesh em = EMesh.From(Selected);
        // The camera's right and up vectors are brought into object space through InverseLinear
        // and normalised, so the projection follows the current view whatever the object's
        // rotation or scale.
        UvTools.Planar(em, UvFaces(em),
            Meshes.InverseLinear(right, Selected).Unit(), Meshes.InverseLinear(up, Selected).Unit());
        UvDone(em, "Proiezione piana dalla vista attuale applicata");
    }
    /// <summary>Segna (o toglie) cucitura ai bordi scelti: di qui passa il tappezziere quando srotola.</summary>
    public void UvSeams(bool add)
    {
        if (!NeedEdit()) return;
        EMesh em = EMesh.From(Selected);
        var edges = SelectedEdgeSet(em);
        if (edges.Count == 0) { Say("Cuciture: scegli degli spigoli (tasto 2)."); return; }
        // The message counts every chosen edge, including edges that were already seams or were
        // already unmarked.
        foreach (long k in edges) { if (add) em.Seams.Add(k); else em.Seams.Remove(k); }
        Start();
        em.To(Selected);
        Changed();
        Say(add ? edges.Count + " spigoli segnati come cucitura (in rosso)"
                : edges.Count + " spigoli senza piu' cucitura");
    }
    /// <summary>Toglie tutte le cuciture.</summary>
    public void UvClearSeams()
    {
        if (!NeedEdit()) return;
        EMesh em = EMesh.From(Selected);
        em.Seams.Clear();
        Start();
        em.To(Selected);
        Changed();
        Say("Cuciture tolte");
    }
    /// <summary>Le coppie di una cucitura in chiave, per disegnarla.</summary>
    public HashSet<long> SeamSet(SceneObject o)
    {
        var r = new HashSet<long>();
        if (o != null && o.Seams != null)
            for (int i = 0; i + 1 < o.Seams.Length; i += 2) r.Add(EMesh.EK(o.Seams[i], o.Seams[i + 1]));
        return r;
    }
    /// <summary>Mette in figura la mesh con le UV nuove e la segna da salvare.</summary>
    public void SetUv(SceneObject o, EMesh em)
    {
        Start();
        em.To(o);
        Changed();
        Invalidate();
    }
    /// <summary>Avvisa che le UV sono cambiate dall'editor (la scena e' gia' segnata).</summary>
    public void NotifyUvEdited()
    {
        if (UvChanged != null) UvChanged(this, EventArgs.Empty);
    }
    /// <summary>La figura da aprire nell'editor UV.</summary>
    public SceneObject UvTarget { get { return Selected; } }
    /// <summary>Le facce su cui lavora l'editor UV: su una scelta di facce, altrimenti tutte quelle delle parti evidenziate.</summary>
    public HashSet<int> UvSelectedFaces()
    {
        var r = new HashSet<int>();
        if (Selected == null) return r;
        // In face mode selF is copied without a range check. In edit mode outside face mode, the
        // faces fully inside the selection are used. Outside edit mode the set stays empty.
        if (Elem == EditElem.Face) foreach (int f in selF) r.Add(f);
        else if (EditMode)
        {
            EMesh em = EMesh.From(Selected);
            foreach (int f in SelectedFaceSet(em)) r.Add(f);
        }
        return r;
    }
}
