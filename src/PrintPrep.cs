/*
 * Prepares a scene for 3D printing. It gathers visible objects into pieces, either all together or
 * with every rigged object in one piece and each other object alone. It then places the pieces on
 * a virtual bed, checks their meshes, and writes binary STL or a 3MF package in millimetres. Each
 * piece caches its Min/Max bounds, which Pieces or Bounds compute and Translate keeps current, so
 * Arrange, MarkOutside, Check and the exporters rely on those bounds. Scene units become
 * millimetres through PrintSettings.UnitMm. The scene origin is the bed centre, scene Y is height,
 * and negated scene Z runs along the bed's Y axis.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

// ================================================================
//  STAMPA 3D - preparazione per lo slicer
//  Piano di lavoro, disposizione sul piano, controllo della maglia,
//  esportazione STL e 3MF.
//
//  Il progetto dell'utente resta in unita' di scena. A ogni
//  esportazione la forma si porta in millimetri e si appoggia al
//  piano, lasciando intatta la scena.
// ================================================================

public static class PrintPrep {
    /// <summary>
    /// Every number turned into text here uses this culture, so decimals always get a dot whatever
    /// the machine's locale; the 3MF XML and the weld keys in Analyze depend on that.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // Stampanti piu' diffuse: piano (X x Y) e altezza (Z) in millimetri.
    public const string CustomName = "Personalizzata";
    /// <summary>
    /// Each preset gives bed width (X), bed depth (Y) and build height (Z) in millimetres. The last
    /// entry, named CustomName, is a 200 mm cube default.
    /// </summary>
    public static readonly PrinterDef[] Printers = new PrinterDef[] {
        new PrinterDef("Bambu Lab A1 mini", 180, 180, 180),
        new PrinterDef("Bambu Lab A1", 256, 256, 256),
        new PrinterDef("Bambu Lab P1P", 256, 256, 256),
        new PrinterDef("Bambu Lab P1S", 256, 256, 256),
        new PrinterDef("Bambu Lab P2S", 256, 256, 256),
        new PrinterDef("Bambu Lab X1 Carbon", 256, 256, 256),
        new PrinterDef("Bambu Lab X1E", 256, 256, 256),
        new PrinterDef("Bambu Lab H2D", 350, 320, 325),
        new PrinterDef("Bambu Lab H2S", 340, 320, 340),
        new PrinterDef("Prusa MINI+", 180, 180, 180),
        new PrinterDef("Prusa MK3S+", 250, 210, 210),
        new PrinterDef("Prusa MK4S", 250, 210, 220),
        new PrinterDef("Prusa Core One", 250, 220, 270),
        new PrinterDef("Prusa XL", 360, 360, 360),
        new PrinterDef("Creality Ender-3 / V3 SE", 220, 220, 250),
        new PrinterDef("Creality K1 / K1C", 220, 220, 250),
        new PrinterDef("Creality K1 Max", 300, 300, 300),
        new PrinterDef("Creality K2 Plus", 350, 350, 350),
        new PrinterDef("Elegoo Neptune 4", 225, 225, 265),
        new PrinterDef("Elegoo Centauri Carbon", 256, 256, 256),
        new PrinterDef("Anycubic Kobra 3", 250, 250, 260),
        new PrinterDef("Voron 2.4 (300)", 300, 300, 300),
        new PrinterDef(CustomName, 200, 200, 200),
    };

    /// <summary>
    /// Matching is exact and case-sensitive, and the first entry wins. An unknown name returns
    /// null, so callers must handle a missing preset.
    /// </summary>
    public static PrinterDef Find(string name) {
        foreach (PrinterDef p in Printers) if (p.Name == name) return p;
        return null;
    }

    /// <summary>
    /// The settings are created on first use and stored on the scene, so every later call returns
    /// the same instance and edits to it persist with the scene.
    /// </summary>
    public static PrintSettings Of(SceneData sc) {
        if (sc.Print == null) sc.Print = new PrintSettings();
        return sc.Print;
    }

    // ----- geometria della scena: vertici posati nel mondo -----
    // Gli oggetti con scheletro hanno gia' i vertici nel mondo; gli altri
    // si trasformano con la loro posizione.
    // Restituisce anche la mesh corrispondente.
    private static V3[] World(SceneObject o, out Mesh m) {
        // Rigged vertices are taken as they are, and the others go through Meshes.Transform with
        // the object. The returned array is new but keeps m.V's length and order, so m.F's face
        // indices still address it.
        m = Meshes.For(o);
        bool rigged = Rig.IsRigged(o);
        V3[] w = new V3[m.V.Length];
        for (int i = 0; i < w.Length; i++) w[i] = rigged ? m.V[i] : Meshes.Transform(m.V[i], o);
        return w;
    }

    /// <summary>
    /// Computes the axis-aligned box of the world vertices of all the piece's objects. When the
    /// piece has no vertices at all, Min and Max are both left at the origin.
    /// </summary>
    public static void Bounds(PrintPiece pc) {
        bool seeded = false;
        V3 mn = new V3(0, 0, 0), mx = new V3(0, 0, 0);
        foreach (SceneObject o in pc.Objs) {
            Mesh m; V3[] w = World(o, out m);
            foreach (V3 v in w) {
                // The first vertex seeds both corners, so the box is not stretched toward the
                // origin by the zero starting values.
                if (!seeded) { mn = mx = v; seeded = true; }
                else {
                    mn = new V3(Math.Min(mn.X, v.X), Math.Min(mn.Y, v.Y), Math.Min(mn.Z, v.Z));
                    mx = new V3(Math.Max(mx.X, v.X), Math.Max(mx.Y, v.Y), Math.Max(mx.Z, v.Z));
                }
            }
        }
        pc.Min = mn; pc.Max = mx;
    }

    // Pezzi da stampare secondo le impostazioni.
    public static List<PrintPiece> Pieces(SceneData sc, ICollection<SceneObject> chosen, PrintSettings ps) {
        List<PrintPiece> pieces = new List<PrintPiece>();
        List<SceneObject> objs = new List<SceneObject>();
        // Hidden objects are always dropped. The selection only filters when OnlySelected is set
        // and a non-empty chosen collection is passed; otherwise every visible object is kept.
        foreach (SceneObject o in sc.Objects) {
            if (o.Hidden) continue;
            if (ps.OnlySelected && chosen != null && chosen.Count > 0 && !chosen.Contains(o)) continue;
            objs.Add(o);
        }
        // With nothing to print the empty list returns at once, and no bounds are computed.
        if (objs.Count == 0) return pieces;

        // In Together mode a single piece holds all kept objects. It takes the sole object's name,
        // or a name with the count, such as "Insieme (3 oggetti)".
        if (ps.Together) {
            PrintPiece pc = new PrintPiece();
            pc.Name = objs.Count == 1 ? objs[0].Name : "Insieme (" + objs.Count + " oggetti)";
            pc.Objs.AddRange(objs);
            pc.Rigged = objs.Any(Rig.IsRigged);
            pieces.Add(pc);
        } else {
            // Translate shifts every root bone of the scene whenever it moves a rigged object, so
            // all rigged objects are kept in this one piece and each other object becomes its own
            // piece.
            PrintPiece figure = new PrintPiece(); figure.Name = "Figura con scheletro"; figure.Rigged = true;
            foreach (SceneObject o in objs) {
                if (Rig.IsRigged(o)) figure.Objs.Add(o);
                else { PrintPiece p2 = new PrintPiece(); p2.Name = o.Name; p2.Objs = new List<SceneObject> { o }; pieces.Add(p2); }
            }
            // The rigged piece is added only if it has objects, and it goes first in the list.
            // With a single rigged object it takes that object's name.
            if (figure.Objs.Count > 0) {
                if (figure.Objs.Count == 1) figure.Name = figure.Objs[0].Name;
                pieces.Insert(0, figure);
            }
        }
        // Every piece leaves here with fresh bounds, which FitScale, Arrange and Check read.
        foreach (PrintPiece pc in pieces) Bounds(pc);
        return pieces;
    }

    // Sposta. Per la figura scheletrata si spostano i vertici a riposo e la
    // radice dello scheletro, poi si riapplica la pelle; per gli altri si
    // sposta l'oggetto.
    public static void Translate(SceneData sc, PrintPiece pc, V3 d) {
        bool any = false;
        foreach (SceneObject o in pc.Objs) {
            if (Rig.IsRigged(o)) {
                any = true;
                // RestMV is read as flat x,y,z triples. The k + 2 test stops at the last complete
                // triple, so any trailing partial values are left unchanged.
                for (int k = 0; k + 2 < o.RestMV.Length; k += 3) {
                    o.RestMV[k] += d.X; o.RestMV[k + 1] += d.Y; o.RestMV[k + 2] += d.Z;
                }
            } else {
                // Plain objects move by their position; their mesh data stays untouched.
                o.X += d.X; o.Y += d.Y; o.Z += d.Z;
            }
        }
        if (any) {
            // Root bones (Parent < 0) shift once per call, not once per rigged object. Skin then
            // rebuilds the deformed vertices from the moved rest data.
            foreach (Bone b in sc.Bones) if (b.Parent < 0) { b.RestT[0] += d.X; b.RestT[1] += d.Y; b.RestT[2] += d.Z; }
            Rig.Skin(sc);
        }
        // The bounds are shifted rather than recomputed, which matches the result only because the
        // move is a pure translation.
        pc.Min = pc.Min + d; pc.Max = pc.Max + d;
    }

    // Appoggia tutti i pezzi al piano.
    public static void DropToPlate(SceneData sc, List<PrintPiece> pieces) {
        // Each piece rises by minus its lowest Y. For example Min.Y = -3 gives d = (0, 3, 0), so
        // the piece rests at Y = 0.
        foreach (PrintPiece pc in pieces) Translate(sc, pc, new V3(0, -pc.Min.Y, 0));
    }

    // ----- disposizione sul piano (a mensole) -----
    private class Slot { public double X, Y; }

    private class Tri { public int A, B, C; public SceneObject O; }

    /// <summary>
    /// Results of Analyze. The counts are triangles or edges, VolumeMm3 is signed and in cubic
    /// millimetres, and OverhangPct runs from 0 to 100.
    /// </summary>
    public class MeshReport {
        public int Triangles, Boundary, NonManifold, Inconsistent, Degenerate, Shells;
        public double VolumeMm3, OverhangPct;
    }

    /// <summary>
    /// One exported piece, in printer millimetres. T holds index triples into V, and HasColor is
    /// set only when the piece came from a single object.
    /// </summary>
    private class OutMesh {
        public string Name;
        public int Color;
        public bool HasColor;
        public List<V3> V = new List<V3>();
        public List<int[]> T = new List<int[]>();
    }

    // Disposizione a mensole: riga per riga, una accanto all'altra, con la
    // scala f (mm per unita').
    // Ritorna quanti pezzi non entrano.
    private static int Pack(List<PrintPiece> order, double f, PrintSettings ps, Slot[] outSlots, double[] w, double[] d, out double usedW, out double usedD) {
        // The usable area is the bed minus a margin on every side. Slot positions are measured
        // from that inner corner, in millimetres.
        double availX = ps.BedX - 2 * ps.Margin, availY = ps.BedY - 2 * ps.Margin;
        double x = 0, y = 0, rowDepth = 0;
        int misfits = 0; usedW = 0; usedD = 0;
        for (int i = 0; i < order.Count; i++) {
            double ww = w[i] * f, dd = d[i] * f;
            // A new row starts only when the current row already holds something and the piece
            // would overflow it; the row advances by its deepest piece plus the gap. Example with
            // availX 200 and gap 5: widths 120 and 90 give x = 125 after the first, and 125 + 90 =
            // 215 > 200 moves the second to a new row.
            if (x > 0 && x + ww > availX + 1e-6) { x = 0; y += rowDepth + ps.Gap; rowDepth = 0; }
            // Slots are recorded only when the caller passes an array; FitScale passes null
            // because it only needs the misfit count.
            if (outSlots != null) outSlots[i] = new Slot { X = x, Y = y };
            // A piece wider than the whole row stays at x = 0 and is counted as a misfit, and so
            // is one that runs past the bed depth. The 1e-6 tolerance keeps exact fits from
            // counting.
            if (x + ww > availX + 1e-6 || y + dd > availY + 1e-6) misfits++;
            x += ww + ps.Gap;
            rowDepth = Math.Max(rowDepth, dd);
            // The trailing gap after the last piece of a row is not counted in the used width.
            usedW = Math.Max(usedW, x - ps.Gap);
            usedD = Math.Max(usedD, y + dd);
        }
        return misfits;
    }

    // Ordine per fila: dal piu' profondo al meno profondo. Usato sia per
    // cercare la scala sia per disporre i pezzi, cosi' i due risultati
    // coincidono.
    private static List<int> OrderByDepth(List<PrintPiece> pieces, double[] d) {
        // Indices are returned rather than pieces, so callers can reorder the widths and depths in
        // step. The comparison uses d[b] against d[a], which sorts deepest first.
        List<int> order = Enumerable.Range(0, pieces.Count).ToList();
        order.Sort((a, b) => d[b].CompareTo(d[a]));
        return order;
    }

    // Scala piu' grande (mm per unita') con cui tutti i pezzi entrano
    // ancora sul piano, altezza compresa.
    public static double FitScale(List<PrintPiece> pieces, PrintSettings ps) {
        // With no pieces the current scale is returned unchanged.
        if (pieces.Count == 0) return ps.UnitMm;
        // Width follows scene X and depth follows scene Z; both are floored at 1e-6 so flat pieces
        // still occupy a slot.
        double[] w = pieces.Select(p => Math.Max(1e-6, p.Max.X - p.Min.X)).ToArray();
        double[] d = pieces.Select(p => Math.Max(1e-6, p.Max.Z - p.Min.Z)).ToArray();
        double maxH = pieces.Max(p => p.Max.Y - p.Min.Y);
        List<int> order = OrderByDepth(pieces, d);
        List<PrintPiece> ord = order.Select(i => pieces[i]).ToList();
        double[] ww = order.Select(i => w[i]).ToArray();
        double[] dd = order.Select(i => d[i]).ToArray();
        // The bisection is geometric, since each step uses the square root of lo times hi. The
        // first trial is sqrt(0.001 * 5000) ≈ 2.236 mm per unit, and 50 steps shrink the 5,000,000
        // : 1 range far below 0.01.
        double lo = 0.001, hi = 5000;
        for (int i = 0; i < 50; i++) {
            double mid = Math.Sqrt(lo * hi);
            double ow, od;
            // A scale fits when the tallest piece is within the build height and Pack reports no
            // misfits, using the same depth order that Arrange will use.
            bool fit = maxH * mid <= ps.BedZ + 1e-6 && Pack(ord, mid, ps, null, ww, dd, out ow, out od) == 0;
            if (fit) lo = mid; else hi = mid;
        }
        // Rounding down keeps the result on the fitting side, for example 3.4789 becomes 3.47. If
        // nothing fits even at 0.001, lo stays 0.001 and the result rounds down to 0.
        return Math.Floor(lo * 100.0) / 100.0;
    }

    public static string Arrange(SceneData sc, List<PrintPiece> pieces, PrintSettings ps) {
        if (pieces.Count == 0) return "Nessun oggetto da disporre.";
        // Arranging uses the current scale; it never rescales the pieces.
        double f = ps.UnitMm;
        double[] w = pieces.Select(p => Math.Max(1e-6, p.Max.X - p.Min.X)).ToArray();
        double[] d = pieces.Select(p => Math.Max(1e-6, p.Max.Z - p.Min.Z)).ToArray();

        List<int> order = OrderByDepth(pieces, d);
        List<PrintPiece> ord = order.Select(i => pieces[i]).ToList();
        double[] ww = order.Select(i => w[i]).ToArray();
        double[] dd = order.Select(i => d[i]).ToArray();
        Slot[] slots = new Slot[ord.Count];
        double gw, gd;
        int misfits = Pack(ord, f, ps, slots, ww, dd, out gw, out gd);

        double availX = ps.BedX - 2 * ps.Margin, availY = ps.BedY - 2 * ps.Margin;
        // When everything fits, the block of pieces is centred inside the margins; otherwise
        // pieces start from the margin corner.
        double offX = misfits == 0 ? (availX - gw) / 2.0 : 0, offY = misfits == 0 ? (availY - gd) / 2.0 : 0;
        for (int i = 0; i < ord.Count; i++) {
            PrintPiece pc = ord[i];
            // cx and cy are bed millimetres measured from the bed corner.
            double cx = ps.Margin + offX + slots[i].X;
            double cy = ps.Margin + offY + slots[i].Y;
            // These convert bed millimetres to scene units, with the bed centre at the scene
            // origin. Bed Y grows toward negative scene Z, hence BedY/2 - cy. Example: BedX 256,
            // margin 5, offset 0, slot X 0 and f 10 give cx = 5 and tx = -12.3.
            double tx = (cx - ps.BedX / 2.0) / f;
            double tz = (ps.BedY / 2.0 - cy) / f;
            // The piece's min X goes to tx, its lowest point to Y = 0, and its max Z to tz. Max Z
            // is the edge nearest the slot's bed Y.
            V3 target = new V3(tx - pc.Min.X, -pc.Min.Y, tz - pc.Max.Z);
            Translate(sc, pc, target);
        }
        // Outside flags are refreshed for all pieces, including misfits, so the scene can show
        // them.
        MarkOutside(pieces, ps);
        return misfits == 0
            ? "Disposti " + pieces.Count + (pieces.Count == 1 ? " pezzo" : " pezzi") + " sul piano."
            : misfits + (misfits == 1 ? " pezzo non entra" : " pezzi non entrano") + " sul piano: riduci la scala (Adatta al piano) o cambia stampante.";
    }

    public static void MarkOutside(List<PrintPiece> pieces, PrintSettings ps) {
        double f = ps.UnitMm;
        foreach (PrintPiece pc in pieces) {
            // The bounds are projected with the same mapping as the exporters. Outside means past
            // any bed edge or taller than BedZ by more than 0.01 mm; a piece below the plate is
            // not flagged here.
            double x0 = pc.Min.X * f + ps.BedX / 2.0, x1 = pc.Max.X * f + ps.BedX / 2.0;
            double z0 = -pc.Max.Z * f + ps.BedY / 2.0, z1 = -pc.Min.Z * f + ps.BedY / 2.0;
            double h = (pc.Max.Y - pc.Min.Y) * f;
            pc.Outside = x0 < -0.01 || z0 < -0.01 || x1 > ps.BedX + 0.01 || z1 > ps.BedY + 0.01 || h > ps.BedZ + 0.01;
        }
    }

    // ----- controllo dei pezzi e della maglia, in millimetri -----
    public static string Check(SceneData sc, List<PrintPiece> pieces, PrintSettings ps) {
        StringBuilder sb = new StringBuilder();
        double f = ps.UnitMm;
        // The header shows the bed and the current scale, for example "1 unita' = 10.0 mm".
        sb.AppendLine("Piano: " + ps.Printer + " (" + N0(ps.BedX) + " x " + N0(ps.BedY) + " x " + N0(ps.BedZ) + " mm) - scala: 1 unita' = " + N1(f) + " mm");
        if (pieces.Count == 0) { sb.AppendLine("Nessun oggetto visibile."); return sb.ToString(); }

        // Outside is recomputed so the report matches the current positions and scale.
        MarkOutside(pieces, ps);
        int issues = 0;
        foreach (PrintPiece pc in pieces) {
            // Sizes are reported as width along X, depth from scene Z and height from scene Y.
            double sx = (pc.Max.X - pc.Min.X) * f, sy = (pc.Max.Z - pc.Min.Z) * f, sz = (pc.Max.Y - pc.Min.Y) * f;
            sb.AppendLine();
            sb.AppendLine(pc.Name + ": " + N1(sx) + " x " + N1(sy) + " x " + N1(sz) + " mm (L x P x A)");
            if (sz > ps.BedZ + 0.01) {
                sb.AppendLine("  ! Troppo alto: " + N1(sz) + " mm contro " + N0(ps.BedZ) + " mm. Riduci la scala.");
                issues++;
            }
            // A piece bigger than the bed is counted once. The off-bed message is given only for
            // pieces that fit in size and height, so one piece never counts twice for one cause.
            if (sx > ps.BedX + 0.01 || sy > ps.BedY + 0.01) {
                sb.AppendLine("  ! Piu' largo del piano. Riduci la scala o cambia stampante.");
                issues++;
            } else if (pc.Outside && sz <= ps.BedZ + 0.01) {
                sb.AppendLine("  ! Esce dal piano: premi Disponi sul piano.");
                issues++;
            }
            // Being off the plate by more than 0.05 mm is only a warning and does not add to
            // issues, since both exporters drop each piece.
            if (Math.Abs(pc.Min.Y * f) > 0.05) sb.AppendLine("  ! Non e' appoggiato al piano (" + N1(pc.Min.Y * f) + " mm): Appoggia al piano, oppure l'esportazione lo appoggia da sola.");
            MeshReport r = Analyze(pc, f);
            // Dividing by 1000 turns mm³ into cm³, and 1.24 is the grams-per-cm³ figure used for
            // solid PLA. For example 8000 mm³ reads as 8.0 cm³, about 9.9 g.
            sb.AppendLine("  Volume: " + N1(r.VolumeMm3 / 1000) + " cm3 (circa " + N1(r.VolumeMm3 / 1000 * 1.24) + " g di PLA se pieno), " + r.Triangles + " triangoli, " + r.Shells + (r.Shells == 1 ? " parte unica" : " parti separate"));
            if (r.Boundary > 0) {
                sb.AppendLine("  ! " + r.Boundary + " spigoli aperti (buchi): la maglia non e' chiusa, lo slicer potrebbe riempire male. Chiudi i buchi in modifica forma (Riempi).");
                issues++;
            }
            if (r.NonManifold > 0) {
                sb.AppendLine("  ! " + r.NonManifold + " spigoli condivisi da piu' di due facce: unisci o pulisci la maglia.");
                issues++;
            }
            // Flipped-face edges are reported only for meshes with no open edges.
            if (r.Inconsistent > 0 && r.Boundary == 0) {
                sb.AppendLine("  ! " + r.Inconsistent + " spigoli con facce orientate al contrario: usa Correggi normali.");
                issues++;
            }
            // Negative volume is reported only for closed, manifold meshes, where the signed
            // volume can be read as orientation.
            if (r.Boundary == 0 && r.NonManifold == 0 && r.VolumeMm3 < 0) {
                sb.AppendLine("  ! Il volume e' negativo: tutte le facce sono rivolte all'interno. Usa Correggi normali.");
                issues++;
            }
            // Degenerate triangles and separate shells are informational lines and never add to
            // issues.
            if (r.Degenerate > 0) sb.AppendLine("  - " + r.Degenerate + " triangoli senza area (innocui, lo slicer li ignora).");
            if (r.Shells > 1) sb.AppendLine("  - " + r.Shells + " parti non collegate tra loro: verranno stampate separate (corretto solo se e' voluto).");
            // Above 8% of the surface, the message says supports are needed.
            sb.AppendLine("  Sporgenze oltre 45 gradi: " + N0(r.OverhangPct) + "% della superficie" + (r.OverhangPct > 8 ? " - servono i supporti (li crea lo slicer) o una posa diversa." : " - si stampa quasi senza supporti."));
            // OK requires all four conditions together: no open edges, no non-manifold edges,
            // positive volume and consistent orientation.
            if (r.Boundary == 0 && r.NonManifold == 0 && r.VolumeMm3 > 0 && r.Inconsistent == 0) sb.AppendLine("  OK: maglia chiusa e pronta per lo slicer.");
        }
        sb.AppendLine();
        // The summary counts only the lines marked with "!" that incremented issues.
        sb.AppendLine(issues == 0 ? "Nessun problema bloccante." : issues + (issues == 1 ? " problema da risolvere prima di stampare." : " problemi da risolvere prima di stampare."));
        return sb.ToString();
    }

    /// <summary>
    /// Whole-number text with a dot-free invariant format, used for bed sizes and percentages.
    /// </summary>
    private static string N0(double v) { return v.ToString("0", Inv); }
    private static string N1(double v) { return v.ToString("0.0", Inv); }

    // ----- analisi della maglia di un pezzo -----
    // Vertici uniti per posizione anche tra oggetti diversi: oggetti a
    // contatto stampati insieme risultano una maglia sola.
    public static MeshReport Analyze(PrintPiece pc, double f) {
        // Vertices are welded into one shared list for the whole piece, and faces become index
        // triples into it.
        MeshReport R = new MeshReport();
        Dictionary<string, int> key = new Dictionary<string, int>();
        List<V3> V = new List<V3>();
        List<int[]> F = new List<int[]>();
        // The weld grid is one millionth of the piece's largest extent, at least 1e-9. An extent
        // of 100 units gives a step of 1e-4, and positions that round to the same cell on all
        // three axes share an index.
        double step = Math.Max(1e-9, Math.Max(pc.Max.X - pc.Min.X, Math.Max(pc.Max.Y - pc.Min.Y, pc.Max.Z - pc.Min.Z)) * 1e-6);
        foreach (SceneObject o in pc.Objs) {
            Mesh m; V3[] w = World(o, out m);
            int[] map = new int[w.Length];
            for (int i = 0; i < w.Length; i++) {
                string k = (Math.Round(w[i].X / step)).ToString(Inv) + "," + (Math.Round(w[i].Y / step)).ToString(Inv) + "," + (Math.Round(w[i].Z / step)).ToString(Inv);
                int id; if (!key.TryGetValue(k, out id)) { id = V.Count; V.Add(w[i]); key[k] = id; }
                map[i] = id;
            }
            // Faces are fan-triangulated from their first corner, so quad 0,1,2,3 gives (0,1,2)
            // and (0,2,3).
            foreach (Face fc in m.F)
                for (int t = 1; t + 1 < fc.I.Length; t++) F.Add(new int[] { map[fc.I[0]], map[fc.I[t]], map[fc.I[t + 1]] });
        }
        // edges counts faces per undirected edge. dir counts per directed edge, so a count above 1
        // means two faces run that edge the same way.
        Dictionary<long, int> edges = new Dictionary<long, int>();
        Dictionary<long, int> dir = new Dictionary<long, int>();
        int[] parent = Enumerable.Range(0, V.Count).ToArray();
        Func<int, int> find = null;
        // Union-find with path halving joins vertices that share an edge; the roots that remain
        // are the shells.
        find = a => { while (parent[a] != a) { parent[a] = parent[parent[a]]; a = parent[a]; } return a; };
        double vol = 0, area = 0, overhang = 0;
        // baseY is the piece's lowest Y. Faces whose centroid is within 0.2 mm of it rest on the
        // plate and are not counted as overhangs. 0.2/f turns millimetres into scene units: with f
        // = 10 the margin is 0.02 units.
        double baseY = pc.Min.Y;
        // Unit normals with Y below this value point more than 45 degrees downward from
        // horizontal.
        const double cos45 = -0.70710678;
        // Areas scale by f squared and volumes by f cubed to get millimetres.
        double f2 = f * f;
        double f3 = f * f * f;
        foreach (int[] t in F) {
            V3 a = V[t[0]], b = V[t[1]], c = V[t[2]];
            V3 n = (b - a).Cross(c - a);
            double ar = Math.Sqrt(n.Dot(n)) / 2;
            // Collapsed triangles, whether from repeated indices after welding or from less than
            // 1e-9 mm² of area, are skipped from volume, area, edges and shell links.
            if (t[0] == t[1] || t[1] == t[2] || t[0] == t[2] || ar * f2 < 1e-9) { R.Degenerate++; continue; }
            R.Triangles++;
            // Signed volume by summing tetrahedra from the origin. The total is positive for a
            // closed mesh whose (b - a) × (c - a) normals face outward.
            vol += a.Dot(b.Cross(c)) / 6;
            area += ar;
            // |n| equals twice the area, so cy is the Y component of the unit normal. my is the
            // centroid height.
            double cy = n.Y / (2 * ar); double my = (a.Y + b.Y + c.Y) / 3;
            bool offPlate = my - baseY > 0.2 / f;   // 0,2 mm di margine alla base
            if (cy < cos45 && offPlate) overhang += ar;
            for (int e = 0; e < 3; e++) {
                int p1 = t[e], p2 = t[(e + 1) % 3];
                // The smaller index goes in the high 32 bits, so both directions of an edge give
                // the same key.
                long k = p1 < p2 ? ((long)p1 << 32) | (uint)p2 : ((long)p2 << 32) | (uint)p1;
                int cnt; edges.TryGetValue(k, out cnt); edges[k] = cnt + 1;
                long dk = ((long)p1 << 32) | (uint)p2;
                int dc; dir.TryGetValue(dk, out dc); dir[dk] = dc + 1;
                int r1 = find(p1), r2 = find(p2); if (r1 != r2) parent[r1] = r2;
            }
        }
        // An edge seen once is a hole border, and one seen more than twice is non-manifold.
        foreach (var kv in edges) { if (kv.Value == 1) R.Boundary++; else if (kv.Value > 2) R.NonManifold++; }
        foreach (var kv in dir) if (kv.Value > 1) R.Inconsistent++;
        HashSet<int> comp = new HashSet<int>();
        HashSet<int> used = new HashSet<int>();
        // Only vertices referenced by some triangle count toward shells, so welded points used by
        // no face are ignored.
        foreach (int[] t in F) { used.Add(t[0]); used.Add(t[1]); used.Add(t[2]); }
        foreach (int i in used) comp.Add(find(i));
        // Shells is reported as at least 1 even when there are no triangles.
        R.Shells = Math.Max(1, comp.Count);
        R.VolumeMm3 = vol * f3;
        // The overhang share is taken over non-degenerate area, and is 0 when that area is zero.
        R.OverhangPct = area > 0 ? 100.0 * overhang / area : 0;
        return R;
    }

    // Gira le facce degli oggetti chiusi con volume negativo (normali
    // rivolte all'interno). Ritorna quanti oggetti sono stati corretti.
    public static int FixNormals(SceneData sc, List<PrintPiece> pieces, double f) {
        int fixedCount = 0;
        foreach (PrintPiece pc in pieces) {
            foreach (SceneObject o in pc.Objs) {
                // Each object is analysed alone but with the piece's bounds, which set the weld
                // step and base height.
                PrintPiece one = new PrintPiece { Name = o.Name, Min = pc.Min, Max = pc.Max };
                one.Objs.Add(o);
                MeshReport r = Analyze(one, f);
                // Only closed objects with negative volume are flipped; open meshes and ones with
                // positive or zero volume are left alone.
                if (r.VolumeMm3 >= 0 || r.Boundary > 0) continue;
                EMesh em = EMesh.From(o);
                // Reversing each face's index order flips its winding and so its normal.
                foreach (int[] fc in em.F) Array.Reverse(fc);
                // Per-face UV pairs are reversed in the same way, so each UV stays with its
                // corner: (u0,v0,u1,v1,u2,v2) becomes (u2,v2,u1,v1,u0,v0).
                if (em.FUV != null) {
                    for (int i = 0; i < em.FUV.Count; i++) {
                        double[] uv = em.FUV[i];
                        int n = uv.Length / 2;
                        double[] rev = new double[uv.Length];
                        for (int k = 0; k < n; k++) {
                            rev[k * 2] = uv[(n - 1 - k) * 2];
                            rev[k * 2 + 1] = uv[(n - 1 - k) * 2 + 1];
                        }
                        em.FUV[i] = rev;
                    }
                }
                em.To(o);
                // The count is of objects, not pieces, so one piece can add several.
                fixedCount++;
            }
        }
        return fixedCount;
    }

    // Maglie da esportare: in millimetri, nelle coordinate della stampante
    // (Z in alto, origine nell'angolo del piano). Con dropEach ogni pezzo
    // si appoggia al piano. Il colore e' quello dell'oggetto con piu'
    // triangoli, usato solo per i pezzi fatti di un oggetto.
    private static List<OutMesh> BuildOut(List<PrintPiece> pieces, PrintSettings ps, bool dropEach) {
        List<OutMesh> outs = new List<OutMesh>();
        double f = ps.UnitMm;
        foreach (PrintPiece pc in pieces) {
            OutMesh om = new OutMesh { Name = pc.Name };
            double best = -1;
            // With dropEach the piece's lowest point becomes z = 0; otherwise scene Y = 0 is the
            // plate.
            double floor = dropEach ? pc.Min.Y : 0;
            foreach (SceneObject o in pc.Objs) {
                Mesh m; V3[] w = World(o, out m);
                // Objects are appended without welding, so each object's face indices are offset
                // by the number of vertices already in the piece.
                int first = om.V.Count;
                // Example: v = (1, 2, -3), f = 10, a 256 × 256 bed and floor 0 give (138, 158,
                // 20).
                foreach (V3 v in w) om.V.Add(new V3(v.X * f + ps.BedX / 2, -v.Z * f + ps.BedY / 2, (v.Y - floor) * f));
                double tris = 0;
                foreach (Face fc in m.F)
                    for (int t = 1; t + 1 < fc.I.Length; t++) {
                        om.T.Add(new int[] { first + fc.I[0], first + fc.I[t], first + fc.I[t + 1] });
                        tris++;
                    }
                // The colour comes from the object with the most triangles, and a tie keeps the
                // earlier object.
                if (tris > best) {
                    best = tris;
                    om.Color = o.ColorArgb;
                    om.HasColor = pc.Objs.Count == 1;
                }
            }
            outs.Add(om);
        }
        return outs;
    }

    // ----- esportazione STL binaria, in millimetri -----
    public static string ExportStl(string path, List<PrintPiece> pieces, PrintSettings ps) {
        // Binary STL is an 80-byte header, a 4-byte triangle count, then 50 bytes per triangle, so
        // the file is 84 + 50·N bytes. The count is summed first because it precedes the data.
        List<OutMesh> outs = BuildOut(pieces, ps, true);
        int total = outs.Sum(m => m.T.Count);
        using (FileStream fs = new FileStream(path, FileMode.Create))
        using (BinaryWriter w = new BinaryWriter(fs)) {
            byte[] head = new byte[80];
            byte[] txt = Encoding.ASCII.GetBytes("Nice 3D Maker - unita: millimetri");
            // The text fills the start of the header, and the remaining bytes stay zero.
            Array.Copy(txt, head, txt.Length);
            w.Write(head); w.Write(total);
            foreach (OutMesh om in outs) {
                foreach (int[] t in om.T) {
                    V3 a = om.V[t[0]], b = om.V[t[1]], c = om.V[t[2]];
                    V3 n = (b - a).Cross(c - a); double len = Math.Sqrt(n.Dot(n));
                    // Triangles without area get (0, 0, 1) as normal instead of a division by
                    // zero.
                    if (len > 1e-12) n = n * (1 / len); else n = new V3(0, 0, 1);
                    w.Write((float)n.X); w.Write((float)n.Y); w.Write((float)n.Z);
                    foreach (V3 p in new V3[] { a, b, c }) {
                        w.Write((float)p.X); w.Write((float)p.Y); w.Write((float)p.Z);
                    }
                    // The 2-byte attribute field of each triangle is written as zero.
                    w.Write((ushort)0);
                }
            }
        }
        return total + " triangoli, " + outs.Count + (outs.Count == 1 ? " pezzo" : " pezzi") + ", in millimetri";
    }

    /// <summary>
    /// Writes up to four decimals with a dot and drops trailing zeros: 12.5 gives "12.5" and
    /// 0.123456 gives "0.1235".
    /// </summary>
    private static string F4(double v) { return v.ToString("0.####", Inv); }

    // ----- esportazione 3MF (pezzi separati, posizioni e colori inclusi) -----
    public static string Export3mf(string path, List<PrintPiece> pieces, PrintSettings ps) {
        List<OutMesh> outs = BuildOut(pieces, ps, true);
        StringBuilder model = new StringBuilder();
        int total = 0;
        model.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<model unit=\"millimeter\" xml:lang=\"it-IT\" xmlns=\"http://schemas.microsoft.com/3dmanufacturing/core/2015/02\">\n");
        model.Append(" <metadata name=\"Title\">" + Esc(Path.GetFileNameWithoutExtension(path)) + "</metadata>\n <metadata name=\"Designer\">Nice 3D Maker</metadata>\n <metadata name=\"Application\">Nice 3D Maker</metadata>\n <resources>\n");
        // Only coloured meshes get an entry in the material group, and the dictionary maps each to
        // its index in that group.
        Dictionary<OutMesh, int> bases = new Dictionary<OutMesh, int>();
        StringBuilder inner = new StringBuilder();
        foreach (OutMesh om in outs) {
            if (!om.HasColor) continue;
            Color c = Color.FromArgb(om.Color);
            bases[om] = bases.Count;
            // Only the RGB channels are kept, and alpha is always written as FF.
            inner.Append("   <base name=\"" + Esc(om.Name) + "\" displaycolor=\"#" + c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2") + "FF\"/>\n");
        }
        if (bases.Count > 0) model.Append("  <basematerials id=\"1\">\n" + inner + "  </basematerials>\n");
        for (int i = 0; i < outs.Count; i++) {
            OutMesh om = outs[i];
            // Object ids start at 2 because id 1 belongs to the material group. Triangle indices
            // are local to each object, matching BuildOut's per-piece vertex lists.
            model.Append("  <object id=\"" + (i + 2) + "\" type=\"model\" name=\"" + Esc(om.Name) + "\"" + (bases.ContainsKey(om) ? " pid=\"1\" pindex=\"" + bases[om] + "\"" : "") + ">\n   <mesh>\n    <vertices>\n");
            foreach (V3 v in om.V) model.Append("     <vertex x=\"" + F4(v.X) + "\" y=\"" + F4(v.Y) + "\" z=\"" + F4(v.Z) + "\"/>\n");
            model.Append("    </vertices>\n    <triangles>\n");
            foreach (int[] t in om.T) model.Append("     <triangle v1=\"" + t[0] + "\" v2=\"" + t[1] + "\" v3=\"" + t[2] + "\"/>\n");
            total += om.T.Count;
            model.Append("    </triangles>\n   </mesh>\n  </object>\n");
        }
        model.Append(" </resources>\n <build>\n");
        // Build items carry no transform, since positions are already in the vertices.
        for (int i = 0; i < outs.Count; i++) model.Append("  <item objectid=\"" + (i + 2) + "\"/>\n");
        model.Append(" </build>\n</model>\n");
        // These two parts make the zip a valid package: the content types, and the relationship
        // pointing at 3D/3dmodel.model.
        string ct = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">\n <Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>\n <Default Extension=\"model\" ContentType=\"application/vnd.ms-package.3dmanufacturing-3dmodel+xml\"/>\n</Types>";
        string rels = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">\n <Relationship Target=\"/3D/3dmodel.model\" Id=\"rel0\" Type=\"http://schemas.microsoft.com/3dmanufacturing/2013/01/3dmodel\"/>\n</Relationships>";
        // Any existing file is removed first, so the archive starts empty.
        if (File.Exists(path)) File.Delete(path);
        using (FileStream fs = new FileStream(path, FileMode.Create))
        using (ZipArchive zip = new ZipArchive(fs, ZipArchiveMode.Create)) {
            // Each entry is written as UTF-8 without a byte order mark, matching the declared
            // encoding.
            Action<string, string> add = (name, text) => {
                ZipArchiveEntry entry = zip.CreateEntry(name, CompressionLevel.Optimal);
                using (Stream s = entry.Open()) {
                    byte[] bytes = new UTF8Encoding(false).GetBytes(text);
                    s.Write(bytes, 0, bytes.Length);
                }
            };
            add("[Content_Types].xml", ct);
            add("_rels/.rels", rels);
            add("3D/3dmodel.model", model.ToString());
        }
        return total + " triangoli, " + outs.Count + (outs.Count == 1 ? " pezzo" : " pezzi") + ", posizioni sul piano e colori inclusi";
    }

    /// <summary>
    /// Ampersand is replaced first so the entities added afterwards are not escaped again; null
    /// becomes an empty string.
    /// </summary>
    private static string Esc(string s) { return (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;"); }

    // ----- slicer installati -----
    public static List<KeyValuePair<string, string>> Slicers() {
        // Each result pairs a display name with the first executable found for it, and a name is
        // listed once at most.
        var found = new List<KeyValuePair<string, string>>();
        string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        string pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // Each row holds the display name, then candidate paths in priority order; FirstMatch may
        // yield null, which is skipped.
        string[][] cand = new string[][] {
            new string[] { "Bambu Studio", pf + "\\Bambu Studio\\bambu-studio.exe", local + "\\Programs\\Bambu Studio\\bambu-studio.exe" },
            new string[] { "OrcaSlicer", pf + "\\OrcaSlicer\\orca-slicer.exe", local + "\\Programs\\OrcaSlicer\\orca-slicer.exe" },
            new string[] { "PrusaSlicer", pf + "\\Prusa3D\\PrusaSlicer\\prusa-slicer.exe", pf + "\\Prusa3D\\PrusaSlicer\\prusa-slicer-console.exe" },
            new string[] { "UltiMaker Cura", FirstMatch(pf, "UltiMaker Cura*", "UltiMaker-Cura.exe"), FirstMatch(pf, "Ultimaker Cura*", "Ultimaker-Cura.exe") },
            new string[] { "Creality Print", FirstMatch(pf, "Creality Print*", "CrealityPrint.exe"), FirstMatch(pf86, "Creality Print*", "CrealityPrint.exe") },
        };
        foreach (string[] c in cand) {
            for (int i = 1; i < c.Length; i++) {
                if (c[i] != null && File.Exists(c[i])) { found.Add(new KeyValuePair<string, string>(c[0], c[i])); break; }
            }
        }
        return found;
    }

    /// <summary>
    /// Searches only the direct subfolders of root that match the wildcard, and returns the first
    /// one holding exe. Any error, such as a missing root or denied access, yields null.
    /// </summary>
    private static string FirstMatch(string root, string dirPattern, string exe) {
        try {
            foreach (string d in Directory.GetDirectories(root, dirPattern)) {
                string f = Path.Combine(d, exe);
                if (File.Exists(f)) return f;
            }
        } catch {}
        return null;
    }

    public static void OpenWith(string exe, string file) {
        // The file is quoted as a single argument and the program is started directly, not through
        // the shell. Failures are swallowed, so the caller gets no signal.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe, "\"" + file + "\"") { UseShellExecute = false }); } catch {}
    }
}
