using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;

public partial class Viewport3D : Control
{
    /// <summary>Cambio di strumento, di impostazioni o dei punti scelti: le barre rileggono i valori.</summary>
    public event EventHandler ToolsChanged;
    void ToolsNotify() { if (ToolsChanged != null) ToolsChanged(this, EventArgs.Empty); }

    /// <summary>Usa la scheda grafica quando c'e'; altrimenti (o spenta) si disegna col software.</summary>
    public bool UseGl
    {
        get { return GlRender.Enabled; }
        set { GlRender.Enabled = value; Invalidate(); }
    }

    // ---------- Area di selezione (rettangolo / mano libera) e linea del coltello ----------
    void StartMarquee(Point p, bool add, bool sub)
    {
        marq = true; marqObj = false;
        marqAdd = add; marqSub = sub;
        marqStart = marqNow = p;
        lasso.Clear(); lasso.Add(p);
        Capture = true;
        Invalidate();
    }

    void StartObjMarquee(Point p, bool add)
    {
        StartMarquee(p, add, false);
        marqObj = true;
    }

    void MarqueeMove(Point p)
    {
        marqNow = p;
        // The lasso keeps every distinct point the mouse passes; the knife only needs the two ends.
        if (!KnifeOn && (lasso.Count == 0 || lasso[lasso.Count - 1] != p)) lasso.Add(p);
        Invalidate(); Update();
    }

    void MarqueeEnd()
    {
        if (marqObj) { ObjectMarqueeEnd(); return; }
        if (KnifeOn) { KnifeApply(); return; }
        marq = false;
        Capture = false;
        if (!NeedEdit()) { Invalidate(); return; }
        bool free = SelectStyle == SelStyle.Lasso;
        Rectangle r = Rectangle.FromLTRB(Math.Min(marqStart.X, marqNow.X), Math.Min(marqStart.Y, marqNow.Y),
                                         Math.Max(marqStart.X, marqNow.X), Math.Max(marqStart.Y, marqNow.Y));
        // A drag under 3 px, or a lasso of fewer than three points, is a click on the empty space:
        // it clears the choice unless adding or removing.
        if (free ? lasso.Count < 3 : (r.Width < 3 && r.Height < 3))
        {
            if (!marqAdd && !marqSub) ClearEditSel();
            Invalidate(); ToolsNotify();
            return;
        }
        PointF[] poly = lasso.Select(q => new PointF(q.X, q.Y)).ToArray();
        Mesh m = Meshes.For(Selected);
        PointF[] sp; double[] z; bool[] ok;
        ProjectAll(m, out sp, out z, out ok);
        V3[] nrm = SelVisibleOnly ? MeshNormals(m) : null;
        Meshes.Xf xf = Meshes.MakeXf(Selected);
        V3 cam = CamPos(), ri, up, fw; Basis(out ri, out up, out fw);
        var inside = new bool[sp.Length];
        for (int i = 0; i < sp.Length; i++)
        {
            if (!ok[i]) continue;
            inside[i] = free ? PointInPolygon(Point.Round(sp[i]), poly)
                             : sp[i].X >= r.Left && sp[i].X <= r.Right && sp[i].Y >= r.Top && sp[i].Y <= r.Bottom;
            // Solo visibili: the points turned away from the camera stay out.
            if (inside[i] && nrm != null && !Facing(nrm[i], xf.Apply(m.V[i]), cam, fw)) inside[i] = false;
        }
        // Edges and faces count only when all their corners are inside.
        var vs = new HashSet<int>(); var es = new HashSet<long>(); var fs = new HashSet<int>();
        for (int i = 0; i < inside.Length; i++) if (inside[i]) vs.Add(i);
        for (int fi = 0; fi < m.F.Length; fi++)
        {
            int[] f = m.F[fi].I;
            bool all = true;
            for (int k = 0; k < f.Length; k++)
            {
                if (!inside[f[k]]) { all = false; continue; }
                if (inside[f[(k + 1) % f.Length]]) es.Add(EMesh.EK(f[k], f[(k + 1) % f.Length]));
            }
            if (all) fs.Add(fi);
        }
        if (!marqAdd && !marqSub) { selV.Clear(); selE.Clear(); selF.Clear(); }
        if (Elem == EditElem.Vertex) { if (marqSub) selV.ExceptWith(vs); else selV.UnionWith(vs); }
        else if (Elem == EditElem.Edge) { if (marqSub) selE.ExceptWith(es); else selE.UnionWith(es); }
        else { if (marqSub) selF.ExceptWith(fs); else selF.UnionWith(fs); }
        Invalidate();
        ToolsNotify();
        Say("Scelti: " + SelSummary());
    }

    /// <summary>Le normali dei punti di una mesh, nel suo spazio.</summary>
    static V3[] MeshNormals(Mesh m)
    {
        var em = new EMesh();
        em.V.AddRange(m.V);
        foreach (Face f in m.F) em.F.Add(f.I);
        return em.VertexNormals();
    }

    // Il punto w (nel mondo) con normale n (nello spazio dell'oggetto) e' rivolto verso la camera?
    bool Facing(V3 n, V3 w, V3 cam, V3 fw)
    {
        // The view direction is taken into object space by the inverse of the object's linear
        // part, so n·InverseLinear(d) has the sign of the world normal against d.
        return n.Dot(Meshes.InverseLinear(Ortho ? fw * -1 : cam - w, Selected)) >= 0;
    }

    /// <summary>Testo della scelta in modifica forma: quanti punti, spigoli o facce.</summary>
    public string SelSummary()
    {
        if (!EditMode || Selected == null) return "";
        if (Elem == EditElem.Vertex) return selV.Count + (selV.Count == 1 ? " punto" : " punti");
        if (Elem == EditElem.Edge) return selE.Count + (selE.Count == 1 ? " spigolo" : " spigoli");
        return selF.Count + (selF.Count == 1 ? " faccia" : " facce");
    }

    /// <summary>Il centro (nello spazio dell'oggetto) dei punti indicati.</summary>
    static V3 LocalCentroid(EMesh m, HashSet<int> idx)
    {
        V3 c = new V3(); int n = 0;
        foreach (int i in idx) if (i < m.V.Count) { c += m.V[i]; n++; }
        return n > 0 ? c * (1.0 / n) : c;
    }

    /// <summary>Uniforma: ogni punto scelto (tutti se nessuno) si avvicina alla media dei vicini.</summary>
    public void EditRelax(int iterations, double strength)
    {
        if (!NeedEdit()) return;
        EMesh em = EMesh.From(Selected);
        var set = Affected();
        if (set.Count == 0) for (int i = 0; i < em.V.Count; i++) set.Add(i);
        Start();
        em.Relax(set, iterations, strength);
        em.ToPositions(Selected);
        Changed();
        Say("Uniformati " + set.Count + " punti");
    }

    /// <summary>Ingrandisce (o riduce) i punti scelti attorno al loro centro.</summary>
    public void EditScaleBy(double factor)
    {
        if (!NeedEdit()) return;
        var set = Affected();
        if (set.Count == 0) { Say("Scegli prima dei punti."); return; }
        EMesh em = EMesh.From(Selected);
        V3 c = LocalCentroid(em, set);
        Start();
        foreach (int i in set) if (i < em.V.Count) em.V[i] = c + (em.V[i] - c) * factor;
        em.ToPositions(Selected);
        Changed();
        Say((factor >= 1 ? "Ingranditi del " : "Ridotti del ") + Math.Abs(factor - 1).ToString("0%") + " i punti scelti");
    }

    // ---------- Pennelli ----------
    static readonly string[] BrushNames = { "Nessuno", "Sposta morbido", "Gonfia", "Stringi", "Allarga", "Liscia", "Appiattisci",
        "Disegna", "Crepa", "Maschera", "Togli maschera", "Dettaglio", "Pittura" };
    /// <summary>Sceglie il pennello (None = si torna alla selezione).</summary>
    public void SetBrush(BrushKind k)
    {
        Brush = k;
        Invalidate();
        ToolsNotify();
        if (EditMode) Say(k == BrushKind.None ? "Pennello spento: trascina sul vuoto per scegliere dei punti"
            : k == BrushKind.Paint ? "Pittura: trascina sulla figura per dipingere la texture (serve la UV)"
            : "Pennello «" + BrushNames[(int)k] + "»: trascina sulla figura (Ctrl inverte, [ e ] cambiano il raggio)");
    }

    /// <summary>
    /// Curve della caduta, t = distanza / raggio: 0 piatta, 1 liscia, 2 sfera, 3 punta, 4 radice. 1 o
    /// piu' da' 0.
    /// </summary>
    double Falloff(double t)
    {
        if (t >= 1) return 0;
        if (t < 0) t = 0;
        switch (BrushFalloff)
        {
            case 1: return 1 - t;
            case 2: return 1;
            case 3: return (1 - t) * (1 - t);
            case 4: return Math.Sqrt(1 - t);
            default: return 1 - t * t * (3 - 2 * t);
        }
    }

    /// <summary>La maschera dell'oggetto (forza 0-1 per punto), null se non ne ha.</summary>
    float[] MaskOf(SceneObject o)
    {
        float[] m;
        if (o == null || o.MV == null || !masks.TryGetValue(o.Id, out m)) return null;
        // A mask for another vertex count belongs to an older mesh.
        return m.Length == o.MV.Length / 3 ? m : null;
    }

    public void MaskInvert()
    {
        if (!NeedEdit() || Selected.MV == null) return;
        float[] m = MaskOf(Selected) ?? new float[Selected.MV.Length / 3];
        for (int i = 0; i < m.Length; i++) m[i] = 1 - m[i];
        masks[Selected.Id] = m;
        Invalidate();
        Say("Maschera invertita");
    }

    public void MaskClear()
    {
        if (Selected == null) return;
        masks.Remove(Selected.Id);
        Invalidate();
        Say("Maschera tolta");
    }

    void BrushStart(Point p)
    {
        if (!NeedEdit()) return;
        if (Brush == BrushKind.Paint) { PaintStart(p); return; }
        bool maskOnly = Brush == BrushKind.Mask || Brush == BrushKind.Unmask;
        bMesh = EMesh.From(Selected);
        bNormals = bMesh.VertexNormals();
        bNb = bMesh.Neighbors();
        bMask = MaskOf(Selected);
        if (bMask == null && maskOnly) { bMask = new float[bMesh.V.Count]; masks[Selected.Id] = bMask; }
        // bSize is the world size of one pixel at the mean depth of the points under the circle
        // (the object's centre when none is).
        FastProj fp = MakeProj(); Meshes.Xf xf = Meshes.MakeXf(Selected);
        double sum = 0; int n = 0;
        foreach (V3 v in bMesh.V)
        {
            float x, y; double z;
            if (fp.Project(xf.Apply(v), out x, out y, out z) && (x - p.X) * (x - p.X) + (y - p.Y) * (y - p.Y) < BrushRadius * BrushRadius) { sum += z; n++; }
        }
        PointF c; double zc;
        double depth = n > 0 ? sum / n : Project(new V3(Selected.X, Selected.Y, Selected.Z), out c, out zc) ? zc : distance;
        bSize = ScaleAt(depth) / (Math.Min(Width, Height) * 0.92);
        BrushPrepareMirror();
        // The mask changes no shape, so it takes no undo point.
        if (!maskOnly) Start();
        brushing = true;
        brushPrev = brushNow = p;
        Capture = true;
        BrushDab(p, p);
        // Tenendo fermo il pennello l'effetto continua (non per Sposta e Dettaglio).
        if (bTimer == null)
        {
            bTimer = new Timer { Interval = 80 };
            bTimer.Tick += delegate { if (brushing && !painting && Brush != BrushKind.Grab && Brush != BrushKind.Detail) { BrushDab(brushNow, brushNow); Invalidate(); } };
        }
        bTimer.Start();
        Invalidate();
    }

    void BrushMove(Point p)
    {
        brushNow = p;
        if (painting) { PaintMove(p); return; }
        if (bMesh == null) return;
        if (Brush == BrushKind.Grab) { BrushDab(p, brushPrev); brushPrev = p; }
        else
        {
            // Dabs are spaced a fifth of the radius apart along the path, so a fast stroke leaves
            // no gaps and a slow one does not pile up.
            double step = Math.Max(2, BrushRadius * 0.2);
            double dx = p.X - brushPrev.X, dy = p.Y - brushPrev.Y, len = Math.Sqrt(dx * dx + dy * dy);
            int k = (int)(len / step);
            for (int i = 1; i <= k; i++) BrushDab(new Point((int)(brushPrev.X + dx * i * step / len), (int)(brushPrev.Y + dy * i * step / len)), brushPrev);
            if (k > 0) brushPrev = new Point((int)(brushPrev.X + dx * k * step / len), (int)(brushPrev.Y + dy * k * step / len));
        }
        Invalidate(); Update();
    }

    void BrushEnd()
    {
        if (bTimer != null) bTimer.Stop();
        brushing = false;
        Capture = false;
        if (painting) { PaintEnd(); return; }
        bool maskOnly = Brush == BrushKind.Mask || Brush == BrushKind.Unmask;
        bMesh = null; bNormals = null; bNb = null; bMask = null;
        if (maskOnly) { Invalidate(); return; }
        Changed();
        ToolsNotify();
    }

    /// <summary>
    /// Un colpo di pennello con il cerchio in c; per Sposta from e' dove era il mouse prima, e i
    /// punti presi sono quelli sotto il cerchio in from.
    /// </summary>
    void BrushDab(Point c, Point from)
    {
        if (bMesh == null || Selected == null) return;
        bool grab = Brush == BrushKind.Grab, maskOnly = Brush == BrushKind.Mask || Brush == BrushKind.Unmask;
        Point at = grab ? from : c;
        FastProj fp = MakeProj(); Meshes.Xf xf = Meshes.MakeXf(Selected);
        V3 cam = CamPos(), ri, up, fw; Basis(out ri, out up, out fw);
        var hit = new List<int>(); var wt = new List<double>();
        var sp = new PointF[bMesh.V.Count];
        for (int i = 0; i < bMesh.V.Count; i++)
        {
            V3 w = xf.Apply(bMesh.V[i]);
            float x, y; double z;
            if (!fp.Project(w, out x, out y, out z)) continue;
            sp[i] = new PointF(x, y);
            double d = Math.Sqrt((x - at.X) * (x - at.X) + (y - at.Y) * (y - at.Y));
            if (d >= BrushRadius) continue;
            // Back-facing points are touched only with «Anche dietro».
            if (!BrushBack && i < bNormals.Length && !Facing(bNormals[i], w, cam, fw)) continue;
            double f = Falloff(d / BrushRadius);
            // The mask protects: a fully masked point does not move.
            if (!maskOnly && bMask != null && i < bMask.Length) f *= 1 - bMask[i];
            if (f <= 0) continue;
            hit.Add(i); wt.Add(f);
        }
        if (hit.Count == 0) return;
        if (maskOnly)
        {
            float sg = Brush == BrushKind.Mask ? 1f : -1f;
            for (int k = 0; k < hit.Count; k++) bMask[hit[k]] = Math.Max(0f, Math.Min(1f, bMask[hit[k]] + sg * (float)(BrushStrength * wt[k])));
            return;
        }
        if (Brush == BrushKind.Detail) { BrushDetail(hit, sp); return; }
        double sign = CtrlDown() ? -1 : 1;
        double sc = Math.Max(1e-9, (Math.Abs(Selected.SX) + Math.Abs(Selected.SY) + Math.Abs(Selected.SZ)) / 3);
        // The strongest step is a tenth of the brush radius, in object units, at full strength.
        double amt = BrushStrength * bSize * BrushRadius / sc * 0.1;
        V3 cen = new V3(), an = new V3(); double ws = 0;
        for (int k = 0; k < hit.Count; k++) { cen += bMesh.V[hit[k]] * wt[k]; an += bNormals[hit[k]] * wt[k]; ws += wt[k]; }
        cen = cen * (1.0 / ws); an = an.Unit();
        V3[] before = bMesh.V.ToArray();
        V3 drag = Meshes.InverseLinear((ri * (c.X - from.X) - up * (c.Y - from.Y)) * bSize, Selected);
        for (int k = 0; k < hit.Count; k++)
        {
            int i = hit[k]; double f = wt[k]; V3 v = before[i];
            V3 toC = cen - v; toC = toC - an * toC.Dot(an);          // verso il centro, sulla superficie
            switch (Brush)
            {
                case BrushKind.Grab: v += drag * f; break;
                case BrushKind.Inflate: v += bNormals[i] * (amt * f * sign); break;
                case BrushKind.Draw: v += an * (amt * f * sign); break;
                case BrushKind.Pinch: v += toC * (BrushStrength * 0.3 * f * sign); break;
                case BrushKind.Spread: v -= toC * (BrushStrength * 0.3 * f * sign); break;
                case BrushKind.Flatten: v -= an * ((v - cen).Dot(an) * BrushStrength * f); break;
                case BrushKind.Crease: v += toC * (BrushStrength * 0.3 * f) - an * (amt * 0.5 * f * sign); break;
                case BrushKind.Smooth:
                    if (bNb[i].Count == 0) break;
                    V3 avg = new V3();
                    foreach (int j in bNb[i]) avg += before[j];
                    v += (avg * (1.0 / bNb[i].Count) - v) * Math.Min(1, BrushStrength * f);
                    break;
            }
            bMesh.V[i] = v;
        }
        BrushMirror(before);
        bMesh.ToPositions(Selected);
    }

    // Dettaglio: le facce sotto il cerchio piu' grandi della misura voluta si dividono in quattro.
    void BrushDetail(List<int> hit, PointF[] sp)
    {
        var set = new HashSet<int>(hit);
        // The wanted edge is 8 px at full strength, up to 32 px at zero.
        double want = 8 + 24 * (1 - BrushStrength);
        var faces = new HashSet<int>();
        for (int fi = 0; fi < bMesh.F.Count; fi++)
        {
            int[] f = bMesh.F[fi];
            if (!f.Any(set.Contains)) continue;
            for (int k = 0; k < f.Length; k++)
            {
                PointF a = sp[f[k]], b = sp[f[(k + 1) % f.Length]];
                if ((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y) > want * want) { faces.Add(fi); break; }
            }
        }
        if (faces.Count == 0) return;
        bMesh.Subdivide(faces);
        // New points are appended, so the old numbering stays; the mask grows with them.
        if (bMask != null) { var nm = new float[bMesh.V.Count]; Array.Copy(bMask, nm, bMask.Length); bMask = nm; masks[Selected.Id] = nm; }
        bMesh.To(Selected);
        bNormals = bMesh.VertexNormals();
        bNb = bMesh.Neighbors();
        BrushPrepareMirror();
    }

    // ---------- Pittura sulla texture ----------
    /// <summary>La texture dell'oggetto, creata del suo colore quando non ne ha.</summary>
    TexImg PaintTexture(SceneObject o)
    {
        TexImg ti = o.TexId != null ? Scene.TexById(o.TexId) : null;
        if (ti != null && !string.IsNullOrEmpty(ti.Data)) return ti;
        using (var bmp = new Bitmap(1024, 1024))
        {
            using (var g = Graphics.FromImage(bmp)) g.Clear(Color.FromArgb(255, Color.FromArgb(o.ColorArgb)));
            return StoreTexture(o, bmp);
        }
    }

    // Salva l'immagine come texture dell'oggetto; l'id viene dal contenuto, cosi' l'annulla torna a quella di prima.
    TexImg StoreTexture(SceneObject o, Bitmap bmp)
    {
        string enc;
        using (var ms = new MemoryStream()) { bmp.Save(ms, ImageFormat.Png); enc = Convert.ToBase64String(ms.ToArray()); }
        string id = Importers.Hash(enc);
        TexImg ti = Scene.TexById(id);
        if (ti == null) { ti = new TexImg { Id = id, Data = enc }; Scene.Textures.Add(ti); }
        o.TexId = id;
        return ti;
    }

    bool PaintReady()
    {
        if (!NeedEdit() || Scene == null) return false;
        if (Selected.MUV == null) { Say("Pittura: la figura non ha le coordinate UV: srotolala prima (scheda UV)."); return false; }
        return true;
    }

    /// <summary>Riempie tutta la texture con il colore della pittura.</summary>
    public void PaintFill()
    {
        if (!PaintReady()) return;
        Start();
        TexImg ti = PaintTexture(Selected);
        using (var bmp = DecodeRef(ti.Data))
        {
            using (var g = Graphics.FromImage(bmp)) g.Clear(PaintColor);
            StoreTexture(Selected, bmp);
        }
        Changed();
        Say("Texture riempita con il colore della pittura");
    }

    void PaintStart(Point p)
    {
        if (!PaintReady()) return;
        Start();
        paintBmp = DecodeRef(PaintTexture(Selected).Data);
        paintId = Selected.TexId;
        // While stroking, the GPU view shows the bitmap being painted.
        GlRender.TexOverride[paintId] = paintBmp;
        paintMesh = Meshes.For(Selected);
        paintW = new V3[paintMesh.V.Length];
        Meshes.Xf xf = Meshes.MakeXf(Selected);
        for (int i = 0; i < paintW.Length; i++) paintW[i] = xf.Apply(paintMesh.V[i]);
        painting = true; brushing = true;
        brushNow = paintLast = p;
        Capture = true;
        PaintDab(p);
        GlRender.InvalidateTexture(paintId);
        Invalidate();
    }

    void PaintMove(Point p)
    {
        // Dabs every 3 px along the path.
        double dx = p.X - paintLast.X, dy = p.Y - paintLast.Y, len = Math.Sqrt(dx * dx + dy * dy);
        int k = (int)(len / 3);
        for (int i = 1; i <= k; i++) PaintDab(new Point((int)(paintLast.X + dx * i / k), (int)(paintLast.Y + dy * i / k)));
        if (k > 0) paintLast = p;
        GlRender.InvalidateTexture(paintId);
        Invalidate(); Update();
    }

    void PaintEnd()
    {
        painting = false;
        GlRender.TexOverride.Remove(paintId);
        GlRender.InvalidateTexture(paintId);
        if (Selected != null) StoreTexture(Selected, paintBmp);
        paintBmp.Dispose();
        paintBmp = null; paintMesh = null; paintW = null;
        Changed();
        Say("Pittura fatta");
    }

    // Dipinge nella texture, attorno al punto UV della faccia piu' vicina sotto il mouse.
    void PaintDab(Point c)
    {
        Mesh m = paintMesh;
        if (m.UV == null || paintBmp == null) return;
        FastProj fp = MakeProj();
        var sx = new float[paintW.Length]; var sy = new float[paintW.Length]; var sz = new double[paintW.Length]; var ok = new bool[paintW.Length];
        for (int i = 0; i < paintW.Length; i++) ok[i] = fp.Project(paintW[i], out sx[i], out sy[i], out sz[i]);
        float[] mask = MaskOf(Selected);
        double bz = double.MaxValue, bu = 0, bv = 0, bm = 0;
        for (int fi = 0; fi < m.F.Length; fi++)
        {
            int[] f = m.F[fi].I; int s0 = m.Start[fi];
            for (int k = 1; k + 1 < f.Length; k++)
            {
                int a = f[0], b = f[k], d = f[k + 1];
                if (!ok[a] || !ok[b] || !ok[d]) continue;
                // Barycentric weights of the mouse in the screen triangle (fan of the face).
                double den = (sy[b] - sy[d]) * (sx[a] - sx[d]) + (sx[d] - sx[b]) * (sy[a] - sy[d]);
                if (Math.Abs(den) < 1e-9) continue;
                double l1 = ((sy[b] - sy[d]) * (c.X - sx[d]) + (sx[d] - sx[b]) * (c.Y - sy[d])) / den;
                double l2 = ((sy[d] - sy[a]) * (c.X - sx[d]) + (sx[a] - sx[d]) * (c.Y - sy[d])) / den;
                double l3 = 1 - l1 - l2;
                if (l1 < 0 || l2 < 0 || l3 < 0) continue;
                double z = l1 * sz[a] + l2 * sz[b] + l3 * sz[d];
                if (z >= bz) continue;
                bz = z;
                bu = l1 * m.UV[s0 * 2] + l2 * m.UV[(s0 + k) * 2] + l3 * m.UV[(s0 + k + 1) * 2];
                bv = l1 * m.UV[s0 * 2 + 1] + l2 * m.UV[(s0 + k) * 2 + 1] + l3 * m.UV[(s0 + k + 1) * 2 + 1];
                bm = mask == null ? 0 : l1 * mask[a] + l2 * mask[b] + l3 * mask[d];
            }
        }
        if (bz == double.MaxValue || bm >= 1) return;
        int W = paintBmp.Width, H = paintBmp.Height;
        // The UVs repeat, as the texture does in the view.
        double cx = (bu - Math.Floor(bu)) * W, cy = (bv - Math.Floor(bv)) * H, r = Math.Max(0.5, PaintSize);
        for (int y = (int)Math.Floor(cy - r); y <= (int)Math.Ceiling(cy + r); y++)
            for (int x = (int)Math.Floor(cx - r); x <= (int)Math.Ceiling(cx + r); x++)
            {
                double t = Math.Sqrt((x + 0.5 - cx) * (x + 0.5 - cx) + (y + 0.5 - cy) * (y + 0.5 - cy)) / r;
                if (t >= 1) continue;
                // Hardness is the part of the radius painted in full; the rest fades to the edge.
                double al = (t <= PaintHardness ? 1 : (1 - t) / (1 - PaintHardness)) * BrushStrength * (1 - bm);
                int px = ((x % W) + W) % W, py = ((y % H) + H) % H;
                Color o = paintBmp.GetPixel(px, py);
                paintBmp.SetPixel(px, py, Color.FromArgb(o.A, (int)(o.R + (PaintColor.R - o.R) * al),
                    (int)(o.G + (PaintColor.G - o.G) * al), (int)(o.B + (PaintColor.B - o.B) * al)));
            }
    }
}
