/*
 * Builds small scenes and meshes in memory, runs editing, rigging, animation, UV, CSG, print and
 * file round-trip operations on them, and compares counts, volumes, weights and positions with
 * expected values. Each assertion goes through Check, which throws on failure. Most public tests
 * catch that exception, print a message and return 1, and return 0 when everything passes. Run
 * chains most of the tests in a fixed order, stops at the first nonzero code, then does its own
 * save-and-reload check and ends with MeshEditTest. Profile, Shot, MocapTest and CsgTest are
 * separate entry points that Run does not call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

/// <summary>Piccole prove automatiche del programma.</summary>
internal static class SelfTests
{
    /// <summary>
    /// Every assertion fails the same way: a false condition becomes an exception whose message is
    /// a fixed prefix plus the label. The caller's catch then prints which check broke. On success
    /// nothing happens.
    /// </summary>
    private static void Check(bool ok, string what)
    {
        if (!ok) throw new Exception("Test fallito: " + what);
    }

    /// <summary>Le forme geometriche e la modifica della mesh.</summary>
    public static int MeshEditTest()
    {
        // Sfera 8x4 e cubo suddiviso 3x3: numero di facce.
        SceneObject sm = new SceneObject { Kind = PrimitiveKind.Sfera, Seg = 8, Rings = 4 };
        // With 8 segments and 4 rings the render mesh is expected to have 8 × 4 = 32 faces, one
        // per segment in each ring band.
        Check(Meshes.For(sm).F.Length == 32, "sfera 8x4");
        SceneObject bx = new SceneObject { Kind = PrimitiveKind.Cubo, Sub = 3 };
        // Sub = 3 splits each of the six sides into a 3 × 3 grid, so the expected count is 6 × 9 =
        // 54 faces.
        Check(Meshes.For(bx).F.Length == 54, "cubo 3x3");

        // Il cubo della modifica ha otto punti e sei facce, tutte verso l'esterno.
        SceneObject cube = new SceneObject { Kind = PrimitiveKind.Cubo };
        // From welds the primitive into shared vertices, so a plain cube must come back with 8
        // corners and not one copy per face. The loop below asks that each face normal point the
        // same way as the vector to its first vertex. That test relies on the cube surrounding the
        // origin.
        EMesh em = EMesh.From(cube);
        Check(em.V.Count == 8 && em.F.Count == 6, "cubo saldato");
        foreach (int[] f in em.F)
            Check(em.Normal(f).Dot(em.V[f[0]]) > 0, "facce verso l'esterno");

        // Suddivisione di tutte le facce: sei diventano ventiquattro.
        em.Subdivide(null);
        // Passing null subdivides every face. Each quad becomes four, giving 6 × 4 = 24 faces. The
        // vertices are 8 corners + 12 edge midpoints + 6 face centres = 26.
        Check(em.F.Count == 24 && em.V.Count == 26, "suddividi tutto");

        // Suddivisione di una faccia sola: le altre restano come sono.
        em = EMesh.From(cube);
        // em is rebuilt from the primitive before each operation, so every check starts from the
        // same 8-vertex, 6-face cube. Splitting only face 0 gives its 4 pieces + 5 untouched faces
        // = 9.
        HashSet<int> one = new HashSet<int> { 0 };
        em.Subdivide(one);
        Check(em.F.Count == 9, "suddividi una faccia");

        // Taglio ad anello partendo da uno spigolo della prima faccia.
        em = EMesh.From(cube);
        // ea and eb are consecutive corners of face 0, so they form an edge. EK turns the pair
        // into the long key that LoopCut expects in its set.
        int ea = em.F[0][0];
        int eb = em.F[0][1];
        HashSet<long> ring = new HashSet<long> { EMesh.EK(ea, eb) };
        Check(em.LoopCut(ring), "taglio anello");
        // The cut runs around the four faces that circle the cube through that edge. Each of them
        // splits in two, so 4 × 2 + 2 = 10 faces, and 4 new vertices give 12.
        Check(em.F.Count == 10 && em.V.Count == 12, "cubo tagliato: 10 facce, 12 vertici");

        // Estrusione di una faccia: quattro facce laterali in piu'.
        em = EMesh.From(cube);
        // Extruding face 0 by 0.5 adds a copy of its 4 corners and 4 side walls: 8 + 4 = 12
        // vertices and 6 + 4 = 10 faces.
        em.Extrude(new HashSet<int> { 0 }, 0.5);
        Check(em.F.Count == 10 && em.V.Count == 12, "estrusione");

        // Elimina la faccia: il buco resta (non e' piu' una figura chiusa).
        em = EMesh.From(cube);
        // Deleting a face keeps its vertices, because the neighbouring faces still use them. That
        // leaves 5 faces and 8 vertices.
        em.DeleteFaces(new HashSet<int> { 0 });
        Check(em.F.Count == 5 && em.V.Count == 8, "elimina faccia");

        // Cilindro a 12 segmenti: 12 lati e due basi.
        SceneObject cyl = new SceneObject { Kind = PrimitiveKind.Cilindro, Seg = 12 };
        em = EMesh.From(cyl);
        // The expected count is 12 side quads plus two caps. A total of 14 means each cap stays a
        // single polygon.
        Check(em.F.Count == 14, "cilindro");

        // Una sfera non deve rompersi in piu' parti.
        SceneObject ball = new SceneObject { Kind = PrimitiveKind.Sfera };
        em = EMesh.From(ball);
        // 182 is the vertex count the test expects once each pole of the default sphere is welded
        // into one shared vertex.
        Check(em.V.Count == 182, "sfera: poli saldati");

        // L'immagine di sfondo viaggia insieme alla mesh nel file.
        SceneData sd = new SceneData();
        // Il cubo diventa una mesh modificata, con un punto spostato.
        EMesh.From(cube).To(cube);
        // cube was turned into an edited mesh by To just above, so the primitive-based checks
        // earlier in the method had to run first. MV holds flat x,y,z triples. Adding 0.25 shifts
        // the x of vertex 0, so the reload can show that edited coordinates were stored.
        cube.MV[0] += 0.25;
        sd.Objects.Add(cube);
        using (Bitmap tmp = new Bitmap(40, 20))
        {
            // RefFor with true creates the slot-1 reference image when needed. The later RefFor(0,
            // false) == null check shows that only the requested slot is created. The 40 × 20
            // bitmap is encoded into Image and disposed when the using block ends.
            RefImg r = sd.RefFor(1, true);
            r.Image = Viewport3D.EncodeRef(tmp);
            r.Size = 7;
        }

        // A GUID in the name keeps repeated or parallel runs from sharing the temporary file.
        string path = Path.Combine(Path.GetTempPath(), "n3d-" + Guid.NewGuid().ToString("N") + ".n3d");
        string snapshot;
        try
        {
            SceneIO.Save(path, sd);
            SceneData g = SceneIO.Load(path);
            // Custom marks the object as an edited mesh. Six render faces show the stored mesh is
            // used, not a regenerated primitive. The x of vertex 0 must match to 1e-9.
            Check(g.Objects[0].Custom
                && Math.Abs(g.Objects[0].MV[0] - cube.MV[0]) < 1e-9
                && Meshes.For(g.Objects[0]).F.Length == 6, "mesh nel file");
            Check(g.RefFor(1, false) != null && g.RefFor(1, false).Size == 7 && g.RefFor(0, false) == null, "immagine nel file");
            // The decoded bitmap is disposed right after its width is read. A width of 40 shows
            // the image survived encoding, the file and decoding.
            Bitmap t2 = Viewport3D.DecodeRef(g.RefFor(1, false).Image);
            using (t2) Check(t2.Width == 40, "immagine decodificata");

            // Lo snapshot testuale della scena non deve contenere l'immagine.
            snapshot = SceneIO.Snapshot(sd);
            // The snapshot text must stay under 5000 characters, and the live scene must still
            // hold its image afterwards. Snapshot therefore leaves the image out of its text
            // without removing it from sd.
            Check(snapshot.Length < 5000 && sd.RefFor(1, false).Image != null, "snapshot senza immagine");
        }
        finally
        {
            // Delete failures are swallowed, so a locked or already missing file cannot hide the
            // result of the checks above.
            try { File.Delete(path); } catch { }
        }

        // UV: una coppia di coordinate per ogni angolo di ogni faccia.
        Func<EMesh, bool> allUV = m =>
        {
            // A mesh passes only if FUV has one entry per face and each entry holds two numbers
            // per corner. For example, a quad needs 8 values.
            if (m.FUV == null || m.FUV.Count != m.F.Count) return false;
            for (int i = 0; i < m.F.Count; i++)
                if (m.FUV[i].Length != m.F[i].Length * 2) return false;
            return true;
        };
        Func<EMesh> cube6 = () =>
        {
            // Builds a fresh welded cube and gives every face corner a UV pair. Later operations
            // can then be checked for keeping FUV in step with F.
            EMesh m = EMesh.From(new SceneObject { Kind = PrimitiveKind.Cubo });
            m.FUV = new List<double[]>();
            foreach (int[] f in m.F)
            {
                double[] q = new double[f.Length * 2];
                for (int j = 0; j < f.Length; j++)
                {
                    // Corner j gets u = j % 2 and v = j / 2 (integer division). So j = 0, 1, 2, 3
                    // give (0,0), (1,0), (0,1), (1,1).
                    q[j * 2] = j % 2;
                    q[j * 2 + 1] = j / 2;
                }
                m.FUV.Add(q);
            }
            return m;
        };

        // Le UV seguono la suddivisione.
        EMesh u = cube6();
        // Same counts as the plain subdivision. allUV also requires that each of the 24 resulting
        // faces has its own UV array of the right length.
        u.Subdivide(null);
        Check(allUV(u) && u.F.Count == 24, "UV dopo suddividi");

        // Anche suddividendo una faccia sola, le altre si adattano.
        u = cube6();
        u.Subdivide(new HashSet<int> { 0 });
        Check(allUV(u) && u.F.Count == 9, "UV dopo suddividi una faccia");

        // Le UV seguono il taglio ad anello.
        u = cube6();
        HashSet<long> ring2 = new HashSet<long>();
        // Same starting edge as in the plain loop cut: the first two corners of face 0.
        ring2.Add(EMesh.EK(u.F[0][0], u.F[0][1]));
        Check(u.LoopCut(ring2) && allUV(u), "UV dopo taglio");

        // Lo stesso dopo estrudere e dopo eliminare.
        u = cube6();
        u.Extrude(new HashSet<int> { 0 }, 0.5);
        Check(allUV(u) && u.F.Count == 10, "UV dopo estrusione");
        u = cube6();
        // Deleting must also drop the UV array of the removed face, leaving 5 arrays for 5 faces.
        u.DeleteFaces(new HashSet<int> { 0 });
        Check(allUV(u) && u.F.Count == 5, "UV dopo elimina");

        // Le UV finiscono nell'oggetto e si rileggono.
        SceneObject cb = new SceneObject { Kind = PrimitiveKind.Cubo };
        EMesh uv6 = cube6();
        // To copies the UVs into the object's MUV as one flat array: 6 faces × 4 corners × 2 = 48
        // values.
        uv6.To(cb);
        Check(cb.MUV != null && cb.MUV.Length == 48, "UV salvate nell'oggetto");
        // Reading the object back must rebuild per-face UV arrays from that flat array with the
        // same lengths.
        EMesh back = EMesh.From(cb);
        Check(allUV(back), "UV rilette dall'oggetto");

        // La mesh per il disegno deve avere le UV e l'inizio di ogni faccia.
        Mesh render = Meshes.For(cb);
        // Start is expected to hold one entry per face, 6 for the cube, marking where each face
        // begins in the render mesh.
        Check(render.UV != null && render.Start != null && render.Start.Length == 6, "UV nella mesh per il disegno");

        // Uniforma: i vertici si avvicinano al centro.
        u = cube6();
        HashSet<int> all = new HashSet<int>();
        // Every vertex index goes into the set, so Relax acts on the whole mesh.
        for (int i = 0; i < u.V.Count; i++) all.Add(i);
        double ox = u.V[0].X;
        // Three passes with a factor of 0.5. On a closed cube each corner is pulled toward its
        // neighbours, so the check only asks that the absolute x of vertex 0 shrinks.
        u.Relax(all, 3, 0.5);
        Check(Math.Abs(u.V[0].X) < Math.Abs(ox), "uniforma avvicina i vertici");

        // Le texture sono immagini registrate nella scena; nel file vanno solo quelle usate.
        SceneData td = new SceneData();
        td.Objects.Add(cb);
        // cb already carries the UVs written by uv6.To(cb). TexId links it to the registered
        // texture that has the same Id.
        cb.TexId = "abc";
        td.Textures.Add(new TexImg { Id = "abc", Data = "QUJD" });
        // No object references this second texture. After the reload only the referenced texture
        // is expected to remain.
        td.Textures.Add(new TexImg { Id = "inutile", Data = "QUJD" });
        string tp = Path.Combine(Path.GetTempPath(), "n3d-" + Guid.NewGuid().ToString("N") + ".n3d");
        try
        {
            SceneIO.Save(tp, td);
            SceneData tl = SceneIO.Load(tp);
            // Besides the texture count, the reload must keep TexId and MUV on the object, and
            // TexById must find the kept texture by its Id.
            Check(tl.Textures.Count == 1 && tl.TexById("abc") != null
                && tl.Objects[0].TexId == "abc" && tl.Objects[0].MUV != null, "texture nel file (solo quelle usate)");

            // Lo snapshot non contiene i dati delle texture.
            Check(SceneIO.Snapshot(td).IndexOf("QUJD") < 0 && td.Textures[0].Data == "QUJD", "snapshot senza immagini delle texture");
        }
        finally
        {
            try { File.Delete(tp); } catch { }
        }
        Console.WriteLine("OK: segmenti, modifica mesh, UV, texture, salvataggio.");
        return 0;
    }

    /// <summary>Misura i tempi del trascinamento nella finestra.</summary>
    public static int Profile()
    {
        MainForm form = new MainForm();
        // Manual start position is needed for WinForms to honour the Location set next instead of
        // choosing its own placement.
        form.StartPosition = FormStartPosition.Manual;
        // Finestra fuori dallo schermo ma visibile.
        form.Location = new Point(-5000, 0);
        form.Show();
        // DoEvents lets the new window process its creation and paint messages before the clock
        // starts, so that work is not counted in the drag time.
        Application.DoEvents();
        Stopwatch sw = Stopwatch.StartNew();
        form.ProfileDrag();
        // Only ProfileDrag is timed and printed here. ProfileObjectDrag runs after the print and
        // reports on its own, if at all.
        Console.WriteLine("drag: " + sw.ElapsedMilliseconds + " ms");
        form.ProfileObjectDrag();
        return 0;
    }

    /// <summary>
    /// Builds a primitive with position, per-axis scale and a rotation about Y only. Spheres get 24
    /// segments by 12 rings. By the Seg × Rings face count checked in MeshEditTest, that is 288
    /// faces.
    /// </summary>
    private static SceneObject Obj(PrimitiveKind k, double x, double y, double z, double sx, double sy, double sz, double ry)
    {
        SceneObject o = new SceneObject { Kind = k, X = x, Y = y, Z = z, SX = sx, SY = sy, SZ = sz, RY = ry };
        if (k == PrimitiveKind.Sfera) { o.Seg = 24; o.Rings = 12; }
        return o;
    }

    /// <summary>Confronta le tre operazioni con i volumi attesi: A+B = (A-B) + (B-A) + intersezione.</summary>
    public static int CsgTest()
    {
        // fail counts the cases whose volumes break the identities below. The method returns 1
        // when it is above zero.
        int fail = 0;
        List<KeyValuePair<string, SceneObject[]>> cases = new List<KeyValuePair<string, SceneObject[]>>();
        // Each case pairs a name with two objects, A and B. Between them they cover partial
        // overlap, one sphere fully inside another (the intersection equals B) and fully separated
        // cubes (the intersection is empty).
        cases.Add(new KeyValuePair<string, SceneObject[]>("cubo + sfera", new[] {
            Obj(PrimitiveKind.Cubo, -0.5, 1, 0, 1, 1, 1, 0),
            Obj(PrimitiveKind.Sfera, 0.6, 1, 0, 1.3, 1.3, 1.3, 0) }));
        cases.Add(new KeyValuePair<string, SceneObject[]>("sfera + sfera", new[] {
            Obj(PrimitiveKind.Sfera, 0, 0, 0, 1, 1, 1, 0),
            Obj(PrimitiveKind.Sfera, 0.9, 0.2, 0, 1, 1, 1, 0) }));
        cases.Add(new KeyValuePair<string, SceneObject[]>("cilindro + cubo ruotato", new[] {
            Obj(PrimitiveKind.Cilindro, 0, 0, 0, 0.8, 1.5, 0.8, 0),
            Obj(PrimitiveKind.Cubo, 0.5, 0.3, 0.2, 0.9, 0.9, 0.9, 0.5) }));
        cases.Add(new KeyValuePair<string, SceneObject[]>("cubo + cubo scalato", new[] {
            Obj(PrimitiveKind.Cubo, 0, 0, 0, 1, 1, 1, 0),
            Obj(PrimitiveKind.Cubo, 0.7, 0.4, -0.3, 0.6, 1.4, 0.8, 0.3) }));
        cases.Add(new KeyValuePair<string, SceneObject[]>("sfera dentro sfera", new[] {
            Obj(PrimitiveKind.Sfera, 0, 0, 0, 2, 2, 2, 0),
            Obj(PrimitiveKind.Sfera, 0.2, 0, 0, 0.7, 0.7, 0.7, 0) }));
        cases.Add(new KeyValuePair<string, SceneObject[]>("separati", new[] {
            Obj(PrimitiveKind.Cubo, 0, 0, 0, 1, 1, 1, 0),
            Obj(PrimitiveKind.Cubo, 5, 0, 0, 1, 1, 1, 0) }));

        // Mesh con le facce in senso opposto: le operazioni devono funzionare comunque.
        SceneObject bx = Obj(PrimitiveKind.Cubo, 0.6, 0, 0, 1, 1, 1, 0);
        // Every face of this cube has its vertex order reversed and the result is written back
        // with To, so its faces wind the opposite way. The Boolean results must still pass the
        // same volume checks.
        EMesh bm = EMesh.From(bx);
        for (int f = 0; f < bm.F.Count; f++) Array.Reverse(bm.F[f]);
        bm.To(bx);
        cases.Add(new KeyValuePair<string, SceneObject[]>("cubo + cubo con facce rovesciate", new[] {
            Obj(PrimitiveKind.Cubo, 0, 0, 0, 1, 1, 1, 0), bx }));

        foreach (KeyValuePair<string, SceneObject[]> c in cases)
        {
            SceneObject a = c.Value[0], b = c.Value[1];
            // The volumes of the two inputs are measured before any operation runs.
            double va = Csg.Volume(a), vb = Csg.Volume(b);
            string err;
            // The third argument picks the operation: 0 union, 1 A minus B, 2 intersection. d2
            // swaps the operands to get B minus A.
            SceneObject u = Csg.Boolean(a, new List<SceneObject> { b }, 0, out err);
            SceneObject d = Csg.Boolean(a, new List<SceneObject> { b }, 1, out err);
            SceneObject i = Csg.Boolean(a, new List<SceneObject> { b }, 2, out err);
            SceneObject d2 = Csg.Boolean(b, new List<SceneObject> { a }, 1, out err);

            // A null result counts as volume 0, as for an empty intersection. For the separated
            // cubes, vi = 0 and the first check reduces to vu = va + vb.
            double vu = u != null ? Csg.Volume(u) : 0, vd = d != null ? Csg.Volume(d) : 0;
            double vi = i != null ? Csg.Volume(i) : 0, vd2 = d2 != null ? Csg.Volume(d2) : 0;
            // The tolerance is 2% of the total input volume. For two cubes of volume 8 each, tol =
            // 0.02 × 16 = 0.32.
            double tol = 0.02 * (va + vb);
            // By inclusion-exclusion, union + intersection = A + B, A − B = A − intersection and B
            // − A = B − intersection. The last two bounds reject a union smaller than either input
            // or an intersection larger than either.
            bool ok = Math.Abs(vu + vi - (va + vb)) < tol
                && Math.Abs(vd - (va - vi)) < tol
                && Math.Abs(vd2 - (vb - vi)) < tol
                && vu >= Math.Max(va, vb) - tol
                && vi <= Math.Min(va, vb) + tol;
            // Prints one line per case with all six volumes, whether it passed or not, so a
            // failure shows which identity drifted.
            Console.WriteLine((ok ? "ok     " : "ERRORE ") + c.Key + ": A=" + va.ToString("0.00") + " B=" + vb.ToString("0.00")
                + " unione=" + vu.ToString("0.00") + " A-B=" + vd.ToString("0.00") + " B-A=" + vd2.ToString("0.00")
                + " intersezione=" + vi.ToString("0.00"));
            if (!ok) fail++;
        }
        Console.WriteLine(fail == 0 ? "TUTTO OK" : "FALLITE: " + fail);
        return fail == 0 ? 0 : 1;
    }

    /// <summary>Legge un JPG o un PNG in un frame, a piena risoluzione.</summary>
    public static Frame LoadFrame(string path)
    {
        // The decoded file image is disposed once its pixels have been copied into the Frame,
        // which is kept and returned.
        using (Bitmap src = new Bitmap(path))
        {
            Frame f = new Frame(src.Width, src.Height);
            // LockBits with Format24bppRgb asks GDI+ for three bytes per pixel whatever the file's
            // own format. In memory these bytes are in blue, green, red order.
            BitmapData bd = src.LockBits(new Rectangle(0, 0, src.Width, src.Height),
                ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            try
            {
                for (int y = 0; y < src.Height; y++)
                {
                    // Rows are copied one at a time because Stride can exceed Width × 3 (rows are
                    // padded to four bytes). Scan0 + y × Stride always gives the start of row y,
                    // and the long cast keeps large offsets from overflowing.
                    byte[] line = new byte[src.Width * 3];
                    Marshal.Copy(new IntPtr(bd.Scan0.ToInt64() + (long)y * bd.Stride), line, 0, line.Length);
                    for (int x = 0; x < src.Width; x++)
                    {
                        // o is the row-major offset of the pixel in Frame.Rgb, three bytes each.
                        // For x = 2, y = 1 in a 4-pixel-wide image, o = (1 × 4 + 2) × 3 = 18.
                        int o = (y * src.Width + x) * 3;
                        // The locked B, G, R bytes are reordered into R, G, B.
                        f.Rgb[o] = line[x * 3 + 2];
                        f.Rgb[o + 1] = line[x * 3 + 1];
                        f.Rgb[o + 2] = line[x * 3];
                    }
                }
            }
            finally
            {
                // UnlockBits sits in finally, so the bitmap is unlocked even if a copy throws.
                src.UnlockBits(bd);
            }
            return f;
        }
    }

    /// <summary>
    /// Prova la cattura del movimento su un'immagine, senza telecamera e senza finestra:
    /// volto, corpo e, se c'e' il modello, mani.
    /// </summary>
    public static int MocapTest(string image)
    {
        try
        {
            // Models are looked up in models/mocap under the program's base directory, and the
            // same folder is passed to every tracker.
            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "models", "mocap");
            Frame f = LoadFrame(image);
            Console.WriteLine("immagine " + f.W + "x" + f.H);

            // Each tracker is disposed at the end of its own block, so face, body and hands run
            // one after another on the same Frame.
            using (FaceTracker face = new FaceTracker(dir, 4))
            {
                Stopwatch sw = Stopwatch.StartNew();
                FaceResult r = face.Process(f);
                Console.WriteLine("volto: ok=" + r.Ok + " presenza=" + r.Presence.ToString("0.000")
                    + "  (" + sw.ElapsedMilliseconds + " ms)");
                if (r.Ok)
                {
                    List<int> order = new List<int>();
                    for (int i = 0; i < Mocap.BlendNames.Length; i++) order.Add(i);
                    // Blendshape indices are sorted by descending weight (b is compared with a),
                    // and the eight largest are printed with their names.
                    order.Sort(delegate(int a, int b) { return r.Blend[b].CompareTo(r.Blend[a]); });
                    StringBuilder sb = new StringBuilder();
                    for (int i = 0; i < 8; i++) sb.Append(Mocap.BlendNames[order[i]] + "=" + r.Blend[order[i]].ToString("0.000") + "  ");
                    Console.WriteLine("  espressioni: " + sb);
                    // Pts holds three numbers per landmark, so landmark 1 starts at index 3 and
                    // landmark 152 at 152 × 3 = 456.
                    Console.WriteLine("  punto 1 (naso): " + r.Pts[3].ToString("0.0") + " " + r.Pts[4].ToString("0.0") + " " + r.Pts[5].ToString("0.0")
                        + "   punto 152 (mento): " + r.Pts[456].ToString("0.0") + " " + r.Pts[457].ToString("0.0"));

                    sw.Restart();
                    // Ten more runs on the same image are timed together. The label calls this
                    // tracking mode, and the average printed is the integer quotient elapsed / 10.
                    for (int i = 0; i < 10; i++) face.Process(f);
                    Console.WriteLine("  tempo medio in tracciamento: " + sw.ElapsedMilliseconds / 10 + " ms");
                }
            }

            using (PoseTracker body = new PoseTracker(dir, 4))
            {
                Stopwatch sw = Stopwatch.StartNew();
                PoseResult p = body.Process(f);
                Console.WriteLine("corpo: ok=" + p.Ok + " presenza=" + p.Presence.ToString("0.000")
                    + "  (" + sw.ElapsedMilliseconds + " ms)");
                if (p.Ok)
                {
                    // Landmark indices to print. Screen holds two numbers per landmark and World
                    // three, so landmark i is read at i × 2 and at i × 3.
                    int[] test = { 0, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20, 21, 22, 23, 24, 25, 26, 27, 28 };
                    foreach (int i in test)
                        Console.WriteLine("  " + i + ": schermo " + p.Screen[i * 2].ToString("0.0") + " " + p.Screen[i * 2 + 1].ToString("0.0")
                            + "  mondo " + p.World[i * 3].ToString("0.000") + " " + p.World[i * 3 + 1].ToString("0.000") + " " + p.World[i * 3 + 2].ToString("0.000"));

                    sw.Restart();
                    for (int i = 0; i < 10; i++) body.Process(f);
                    Console.WriteLine("  tempo medio in tracciamento: " + sw.ElapsedMilliseconds / 10 + " ms");

                    // Hands are tried only when the hand landmark model file exists. Without it,
                    // the test still returns 0 after face and body.
                    string hm = Path.Combine(dir, "hand_landmarks.onnx");
                    if (File.Exists(hm))
                    {
                        using (HandTracker hands = new HandTracker(dir, 4))
                        {
                            // Palm detections are printed with their score and the four Box values
                            // before the full hand pass runs.
                            foreach (Vision.Det d in hands.Palms(f))
                                Console.WriteLine("  palmo: punteggio " + d.Score.ToString("0.00")
                                    + " scatola " + d.Box[0].ToString("0") + " " + d.Box[1].ToString("0") + " " + d.Box[2].ToString("0") + " " + d.Box[3].ToString("0"));
                            sw.Restart();
                            // The hand pass gets the body result p as well as the frame. The
                            // returned array is read as left in [0] and right in [1], as the
                            // printed labels say.
                            HandResult[] hr = hands.Process(f, p);
                            Console.WriteLine("  mani: sx ok=" + hr[0].Ok + " conf " + hr[0].Conf.ToString("0.00")
                                + "  dx ok=" + hr[1].Ok + " conf " + hr[1].Conf.ToString("0.00") + "  (" + sw.ElapsedMilliseconds + " ms)");
                        }
                    }
                }
            }
            return 0;
        }
        catch (Exception ex)
        {
            // Any exception, including a missing image or model file, is printed in full and
            // turned into exit code 1.
            Console.WriteLine("ERRORE: " + ex);
            return 1;
        }
    }

    /// <summary>
    /// Mostra la finestra fuori dallo schermo (sotto Mono sullo schermo, da cui si prende la foto),
    /// la prepara e ne salva un'immagine nel file indicato.
    /// </summary>
    public static int Shot(string outFile)
    {
        MainForm form = new MainForm();
        form.StartPosition = FormStartPosition.Manual;
        // Type.GetType("Mono.Runtime") is non-null only when running on Mono. There the window
        // sits at x = 0 on the screen; elsewhere it goes off-screen at x = -5000.
        form.Location = new Point(Type.GetType("Mono.Runtime") != null ? 0 : -5000, 0);
        form.Show();
        // Pumping messages after Show, and again after ShotPrepare, lets the window handle the
        // resulting layout and paint work before Screenshot reads it.
        Application.DoEvents();
        form.ShotPrepare();
        Application.DoEvents();
        // The bytes returned by Screenshot are written to outFile unchanged, overwriting any
        // existing file.
        File.WriteAllBytes(outFile, form.Screenshot(false, true));
        return 0;
    }

    /// <summary>
    /// Rotation angle between two unit quaternions stored as four numbers. The absolute dot product
    /// treats q and -q as the same rotation, and Min clamps rounding above 1 so Acos stays defined.
    /// Identity against a 1-radian turn gives dot = cos(0.5) and angle 2 × 0.5 = 1.0.
    /// </summary>
    private static double AngleBetween(double[] a, double[] b)
    {
        double dot = Math.Abs(a[0] * b[0] + a[1] * b[1] + a[2] * b[2] + a[3] * b[3]);
        return 2 * Math.Acos(Math.Min(1.0, dot));
    }

    /// <summary>
    /// Distance between two quaternions that ignores sign. Both a − b and a + b are measured, and
    /// the smaller length is kept, so q and -q give 0.
    /// </summary>
    private static double QDist(double[] a, double[] b)
    {
        double s = 0, alt = 0;
        for (int i = 0; i < 4; i++) { s += (a[i] - b[i]) * (a[i] - b[i]); alt += (a[i] + b[i]) * (a[i] + b[i]); }
        return Math.Sqrt(Math.Min(s, alt));
    }

    // Scena di prova: scheletro a tre ossa e un cubo legato alla deformazione.
    private static SceneData RigScene()
    {
        // Three bones in a chain, Root → Upper → Fore, each child with a rest offset of 1 along Y
        // from its parent.
        SceneData s = new SceneData();
        s.Bones.Add(new Bone { Name = "Root" });
        s.Bones.Add(new Bone { Name = "Upper", Parent = 0, RestT = new double[] { 0, 1, 0 } });
        s.Bones.Add(new Bone { Name = "Fore", Parent = 1, RestT = new double[] { 0, 1, 0 } });
        SceneObject cube = new SceneObject
        {
            Name = "Cubo", Kind = PrimitiveKind.Cubo,
            Y = 1.0
        };
        // Il cubo diventa una mesh con i punti gia' nello spazio della scena.
        EMesh.From(cube).To(cube);
        // n is the vertex count, since MV is a flat x,y,z array.
        int n = cube.MV.Length / 3;
        double[] pts = new double[cube.MV.Length];
        for (int i = 0; i < n; i++)
        {
            // Each point is moved through the object's own transform, here the lift of Y = 1, into
            // scene space.
            V3 p = Meshes.Transform(new V3(cube.MV[i * 3], cube.MV[i * 3 + 1], cube.MV[i * 3 + 2]), cube);
            pts[i * 3] = p.X; pts[i * 3 + 1] = p.Y; pts[i * 3 + 2] = p.Z;
        }
        // The points are now in scene space, so the object position is zeroed to keep the lift
        // from being applied twice. RestMV keeps its own copy of these rest points for skinning.
        cube.MV = pts; cube.X = cube.Y = cube.Z = 0;
        cube.RestMV = (double[])pts.Clone();
        // Four influence slots per vertex: bone index in SkJ and weight in SkW. New arrays start
        // at zero.
        cube.SkJ = new int[n * 4];
        cube.SkW = new double[n * 4];
        for (int i = 0; i < n; i++)
        {
            // Base sull'osso 0, punta sull'osso 2, al centro l'osso 1
            cube.SkJ[i * 4] = pts[i * 3 + 1] < 0.5 ? 0 : pts[i * 3 + 1] < 1.2 ? 1 : 2;
            cube.SkW[i * 4] = 1;
        }
        s.Objects.Add(cube);
        return s;
    }

    /// <summary>Prova scheletro, pelle, animazioni, file e annulla senza disegnare nulla.</summary>
    public static int AnimRigTest()
    {
        try
        {
            SceneData s = RigScene();
            SceneObject obj = s.Objects[0];
            // IsRigged must already be true, because RigScene filled SkJ, SkW and RestMV.
            Check(Rig.IsRigged(obj), "oggetto con pelle");
            double[] rest = (double[])obj.MV.Clone();
            // A quarter turn of the middle bone about Z. After Skin, at least one coordinate of MV
            // must move away from the rest copy.
            s.Bones[1].PoseR = Rig.QAxis(new V3(0, 0, 1), Math.PI / 2);
            Rig.Skin(s);
            bool changed = false;
            for (int i = 0; i < obj.MV.Length; i++) if (Math.Abs(obj.MV[i] - rest[i]) > 1e-6) changed = true;
            Check(changed, "la posa muove la pelle");
            // ResetPose followed by the check must bring every coordinate back to rest within
            // 1e-9.
            Rig.ResetPose(s);
            for (int i = 0; i < obj.MV.Length; i++) Check(Math.Abs(obj.MV[i] - rest[i]) < 1e-9, "azzera posa");

            // Animazione: due chiavi, ruota l'osso a meta'
            Anim a1 = new Anim { Name = "prova", Fps = 10, Length = 11 };
            // Fps 10 and Length 11 cover frames 0 to 10, and the two keys sit at the two ends.
            s.Anims.Add(a1);
            // Capture stores the current pose of all bones. Key 0 therefore holds the rest pose,
            // because ResetPose ran just before.
            a1.Keys.Add(new AnimKey { Frame = 0, P = AnimUtil.Capture(s) });
            // Between the two keys, bone 1 turns 1 radian about Z, and bone 2 turns 0.6 about X
            // and moves 0.1 along Y.
            s.Bones[1].PoseR = Rig.QAxis(new V3(0, 0, 1), 1.0);
            s.Bones[2].PoseR = Rig.QAxis(new V3(1, 0, 0), 0.6);
            s.Bones[2].PoseT = new double[] { 0, 0.1, 0 };
            a1.Keys.Add(new AnimKey { Frame = 10, P = AnimUtil.Capture(s) });
            // Copia della posa
            s.Poses.Add(new PoseSnap { Name = "posa1", P = AnimUtil.Capture(s) });

            double[] g;
            List<MorphW> mw;
            // Evaluate fills g with Stride numbers per bone. Indices 3 to 6 of a bone's block are
            // read as its rotation quaternion, and index 1 of bone 2's block as its Y offset. At
            // frame 5, halfway, the checks expect 0.5 radians and 0.05.
            Check(AnimUtil.Evaluate(a1, 5, true, out g, out mw), "valutazione");
            double[] q = new double[] { g[1 * AnimUtil.Stride + 3], g[1 * AnimUtil.Stride + 4], g[1 * AnimUtil.Stride + 5], g[1 * AnimUtil.Stride + 6] };
            Check(Math.Abs(AngleBetween(q, Rig.QId) - 0.5) < 1e-6, "rotazione a meta'");
            Check(Math.Abs(g[2 * AnimUtil.Stride + 1] - 0.05) < 1e-9, "spostamento a meta'");
            // At frame 3 the expected angle is 0.3, three tenths of the 1-radian turn.
            AnimUtil.Evaluate(a1, 3, false, out g, out mw);
            q = new double[] { g[1 * AnimUtil.Stride + 3], g[1 * AnimUtil.Stride + 4], g[1 * AnimUtil.Stride + 5], g[1 * AnimUtil.Stride + 6] };
            Check(Math.Abs(AngleBetween(q, Rig.QId) - 0.3) < 1e-6, "rotazione a 30%");

            // File: tutto si conserva
            string tmp = Path.Combine(Path.GetTempPath(), "nice3d-anim-" + Guid.NewGuid().ToString("N") + ".n3d");
            try
            {
                SceneIO.Save(tmp, s);
                SceneData t = SceneIO.Load(tmp);
                // After a file round trip, the counts of animations, keys, poses and bones, and
                // the clip length, must all match.
                Check(t.Anims.Count == 1 && t.Anims[0].Keys.Count == 2 && t.Anims[0].Length == 11 && t.Poses.Count == 1
                      && t.Bones.Count == 3, "salvataggio di animazioni e pose");
                // One rotation component of the second key is compared to 1e-12, so stored numbers
                // must come back without visible rounding.
                Check(Math.Abs(t.Anims[0].Keys[1].P[1 * AnimUtil.Stride + 3] - a1.Keys[1].P[1 * AnimUtil.Stride + 3]) < 1e-12, "valori delle chiavi");
            }
            finally
            {
                try { File.Delete(tmp); } catch { }
            }

            // Annulla: tolgo una chiave e l'annulla la rimette
            double[] key1 = (double[])a1.Keys[1].P.Clone();
            // History receives the scene before the key is removed. key1, copied just above, keeps
            // that key so a1 can be restored for the export tests.
            History hist = new History();
            hist.Push(s);
            s.Anims[0].Keys.RemoveAt(1);
            // Undo must return a scene whose clip again has both keys. The code afterwards re-adds
            // the key to a1 itself.
            SceneData back = hist.Undo(s);
            Check(back != null && back.Anims.Count == 1 && back.Anims[0].Keys.Count == 2, "annulla ripristina le chiavi");

            // Esportazione GLB e lettura di nuovo
            string glb = Path.Combine(Path.GetTempPath(), "nice3d-anim-" + Guid.NewGuid().ToString("N") + ".glb");
            try
            {
                // La chiave tolta torna al suo posto
                a1.Keys.Add(new AnimKey { Frame = 10, P = key1 });
                // The restored key was added at the end of the list, so sorting by Frame puts the
                // keys back in time order.
                a1.Keys.Sort(delegate(AnimKey x, AnimKey y) { return x.Frame.CompareTo(y.Frame); });
                // The check only asks that the GLB file exists and is larger than 200 bytes.
                string rep = GlbExport.Export(glb, s, s.Anims);
                Check(File.Exists(glb) && new FileInfo(glb).Length > 200, "file GLB scritto");
                // A freshly built RigScene receives the imported animation, so nothing from s is
                // reused.
                SceneData s2 = RigScene();
                string warn;
                List<Anim> rd = Importers.ReadGltfAnimations(glb, s2, out warn);
                Check(rd.Count == 1, "animazione GLB riletta: " + warn);
                // Valori a meta' animazione: le rotazioni devono coincidere
                double[] g1, g3;
                List<MorphW> mw1, mw2;
                // Frame 15 of the reimported clip is paired with frame 5 of the source. The
                // pairing implies that the GLB clip counts three frames for each source frame.
                AnimUtil.Evaluate(rd[0], 15, true, out g1, out mw1);
                AnimUtil.Evaluate(a1, 5, true, out g3, out mw2);
                for (int bi = 1; bi < 3; bi++)
                {
                    double[] qa = new double[] { g1[bi * AnimUtil.Stride + 3], g1[bi * AnimUtil.Stride + 4], g1[bi * AnimUtil.Stride + 5], g1[bi * AnimUtil.Stride + 6] };
                    double[] qb = new double[] { g3[bi * AnimUtil.Stride + 3], g3[bi * AnimUtil.Stride + 4], g3[bi * AnimUtil.Stride + 5], g3[bi * AnimUtil.Stride + 6] };
                    // QDist ignores quaternion sign, because a rotation can come back with all
                    // four numbers negated.
                    double d = QDist(qa, qb);
                    Check(d < 0.002, "rotazione GLB osso " + bi);
                }
                Check(Math.Abs(g1[17] - g3[17]) < 1e-3, "spostamento GLB");
            }
            finally
            {
                try { File.Delete(glb); } catch { }
            }

            // BVH: scrivo e rileggo
            string bvh = Path.Combine(Path.GetTempPath(), "nice3d-anim-" + Guid.NewGuid().ToString("N") + ".bvh");
            try
            {
                // Before the BVH export, bone 2's translation is zeroed and key 1 is recaptured.
                // Key 0 is taken from a freshly built rig at rest. The comparison below covers
                // rotations only.
                s.Bones[2].PoseT = new double[3];
                a1.Keys[1].P = AnimUtil.Capture(s);
                a1.Keys[0].P = AnimUtil.Capture(new SceneData { Bones = RigScene().Bones });
                AnimIO.ExportBvh(bvh, s, a1);
                SceneData s3 = RigScene();
                string warn2;
                List<Anim> rd = AnimIO.ImportBvh(bvh, s3, out warn2);
                // The reimported clip must keep the 11-frame length. Here frame 5 is compared with
                // frame 5, unlike the GLB pairing.
                Check(rd.Count == 1 && rd[0].Length == 11, "animazione BVH riletta: " + warn2);
                double[] g1, g3;
                List<MorphW> mw1, mw2;
                AnimUtil.Evaluate(rd[0], 5, true, out g1, out mw1);
                AnimUtil.Evaluate(a1, 5, true, out g3, out mw2);
                for (int bi = 1; bi < 3; bi++)
                {
                    double[] qa = new double[] { g1[bi * AnimUtil.Stride + 3], g1[bi * AnimUtil.Stride + 4], g1[bi * AnimUtil.Stride + 5], g1[bi * AnimUtil.Stride + 6] };
                    double[] qb = new double[] { g3[bi * AnimUtil.Stride + 3], g3[bi * AnimUtil.Stride + 4], g3[bi * AnimUtil.Stride + 5], g3[bi * AnimUtil.Stride + 6] };
                    Check(QDist(qa, qb) < 0.002, "rotazione BVH osso " + bi);
                }
            }
            finally
            {
                try { File.Delete(bvh); } catch { }
            }
            Console.WriteLine("OK: scheletro, pelle, animazioni, salvataggio, annulla, esportazione e importazione GLB/BVH.");
            return 0;
        }
        catch (Exception e)
        {
            Console.WriteLine("ERRORE prova animazioni: " + e.Message);
            return 1;
        }
    }

    /// <summary>
    /// Builds a welded editable cube with sub as the primitive's subdivision. Cube(1) is the plain
    /// 8-vertex cube, and Cube(2) splits every side.
    /// </summary>
    private static EMesh Cube(int sub)
    {
        return EMesh.From(new SceneObject { Kind = PrimitiveKind.Cubo, Sub = sub });
    }

    /// <summary>Prove degli strumenti: specchia, unisci, salda, riempi, dissolvi, anello, collegati.</summary>
    public static int EditOpsTest()
    {
        try
        {
            // Cube(2) is symmetric on all three axes, so every vertex should have a mirror
            // partner.
            EMesh m = Cube(2);

            // Ogni punto ha il suo simmetrico e il simmetrico del simmetrico e' lo stesso punto.
            for (int axis = 0; axis < 3; axis++)
            {
                // MirrorMap gives, for each vertex, the index of its mirror across the chosen
                // axis. Applying it twice must return the start, so the map pairs vertices one to
                // one.
                int[] map = m.MirrorMap(axis);
                for (int i = 0; i < m.V.Count; i++)
                {
                    Check(map[i] >= 0, "ogni punto ha il suo speculare (asse " + axis + ")");
                    Check(map[map[i]] == i, "lo speculare dello speculare e' il punto stesso");
                }
            }

            // Unisci: due punti diventano uno, gli spigoli degeneri spariscono.
            EMesh um = Cube(1);
            int n0 = um.V.Count;
            // pa and pb are adjacent corners of face 0. Merging them at their midpoint leaves 7
            // vertices. The two faces that held the edge each lose a corner but remain, so there
            // are still 6 faces.
            int pa = um.F[0][0], pb = um.F[0][1];
            V3 mid = (um.V[pa] + um.V[pb]) * 0.5;
            um.MergeAt(new HashSet<int> { pa, pb }, mid);
            Check(um.V.Count == n0 - 1 && um.F.Count == 6, "unisci due punti: " + um.V.Count + " punti, " + um.F.Count + " facce");

            // Salda: una nuvola di faccette si salda per contatto.
            EMesh soup = Cube(1), ec = new EMesh();
            foreach (int[] f in soup.F)
            {
                int[] q = new int[f.Length];
                for (int j = 0; j < f.Length; j++) { q[j] = ec.V.Count; ec.V.Add(soup.V[f[j]]); }
                ec.F.Add(q);
            }
            Check(ec.V.Count == 24, "cubo non saldato");
            // Welding at a distance of 0.0001 joins the three copies of each corner, removing 24 −
            // 8 = 16 vertices.
            int merged = ec.WeldByDistance(null, 0.0001);
            Check(merged == 16 && ec.V.Count == 8 && ec.F.Count == 6, "salda per distanza: " + ec.V.Count + " punti");

            // Riempi: si cancella una faccia e si riempie il buco.
            EMesh hole = Cube(1);
            // The vertices of face 0 are saved before the delete, because Fill is given the ring
            // of vertices around the hole.
            HashSet<int> faceV = new HashSet<int>(hole.F[0]);
            hole.DeleteFaces(new HashSet<int> { 0 });
            // A four-vertex hole is closed with one face, bringing the count back to 6. The loop
            // after it checks that the new face winds outward like the others.
            int added = hole.Fill(faceV);
            Check(added == 1 && hole.F.Count == 6, "riempi un buco di quattro punti");
            foreach (int[] f in hole.F)
                Check(hole.Normal(f).Dot(hole.V[f[0]]) > 0, "la faccia riempita guarda fuori");

            // Con piu' di quattro punti il buco va in triangoli.
            EMesh hole2 = EMesh.From(new SceneObject { Kind = PrimitiveKind.Cilindro, Seg = 12 });
            int big = -1;
            // Finds a cap as the first face with more than four corners. big stays -1, and the
            // block is skipped, if there is none.
            for (int i = 0; i < hole2.F.Count; i++) if (hole2.F[i].Length > 4) { big = i; break; }
            if (big >= 0)
            {
                HashSet<int> v = new HashSet<int>(hole2.F[big]);
                int faces0 = hole2.F.Count;
                hole2.DeleteFaces(new HashSet<int> { big });
                // For a cap with v.Count corners the check expects exactly v.Count triangles. With
                // 12 segments that is 12, and the face count goes from 14 to 13 + 12 = 25.
                int filled = hole2.Fill(v);
                Check(filled == v.Count && hole2.F.Count == faces0 - 1 + filled, "riempi un buco grande con triangoli: " + filled);
            }

            // Dissolvi spigolo: le due facce che lo condividono diventano una.
            EMesh de = Cube(1);
            // This is an edge of face 0. Dissolving it merges face 0 with its neighbour across
            // that edge, giving 5 faces and keeping all 8 vertices.
            long edge = EMesh.EK(de.F[0][0], de.F[0][1]);
            int gone = de.DissolveEdges(new HashSet<long> { edge });
            Check(gone == 1 && de.F.Count == 5 && de.V.Count == 8, "dissolvi uno spigolo: " + de.F.Count + " facce");

            // Dissolvi punto: il centro di una faccia suddivisa, toccato da quattro facce.
            EMesh dv = Cube(1);
            // Subdividing face 0 adds a centre vertex used by four faces and linked to four
            // neighbours. The cube corners and the new edge midpoints are each used by three
            // faces, so only the centre matches.
            dv.Subdivide(new HashSet<int> { 0 });
            int pivot = -1;
            for (int i = 0; i < dv.V.Count; i++)
            {
                int cnt = 0;
                foreach (int[] f in dv.F) if (Array.IndexOf(f, i) >= 0) cnt++;
                if (cnt == 4 && dv.Neighbors()[i].Count == 4) pivot = i;
            }
            Check(pivot >= 0, "punto al centro della faccia suddivisa");
            int before = dv.F.Count;
            // Dissolving that centre joins its four faces into one, removing three: before − 3.
            int gone2 = dv.DissolveVertices(new HashSet<int> { pivot });
            Check(gone2 == 1 && dv.F.Count == before - 3, "dissolvi un punto: " + dv.F.Count + " facce");

            // Anello: parte da uno spigolo tra due punti con quattro spigoli ciascuno e deve chiudersi.
            EMesh ew = Cube(2);
            // Neighbors gives each vertex its adjacent vertices. The search takes the first edge
            // whose two ends both have four.
            List<int>[] nb = ew.Neighbors();
            long sk = -1;
            foreach (long k in ew.AllEdges())
                if (nb[EMesh.EA(k)].Count == 4 && nb[EMesh.EB(k)].Count == 4) { sk = k; break; }
            Check(sk >= 0, "spigolo tra punti a quattro spigoli");
            HashSet<long> loop = ew.EdgeLoop(sk);
            // A loop on Cube(2) must have at least four edges. The count below then requires each
            // vertex on it to appear in exactly two loop edges, which is what a closed loop means.
            Check(loop.Count >= 4, "anello di spigoli: " + loop.Count);
            Dictionary<int, int> cnt2 = new Dictionary<int, int>();
            foreach (long k in loop)
            {
                // EA and EB recover the two vertex indices from an edge key. TryGetValue starts a
                // vertex at 1 or adds 1 to its count.
                cnt2[EMesh.EA(k)] = cnt2.TryGetValue(EMesh.EA(k), out int a) ? a + 1 : 1;
                cnt2[EMesh.EB(k)] = cnt2.TryGetValue(EMesh.EB(k), out int b) ? b + 1 : 1;
            }
            foreach (KeyValuePair<int, int> kv in cnt2) Check(kv.Value == 2, "l'anello e' chiuso (ogni punto ha due spigoli)");

            // Spigoli paralleli: il gruppo contiene lo spigolo di partenza e almeno un altro.
            HashSet<long> rg = ew.EdgeRing(new HashSet<long> { sk });
            // The ring must contain the starting edge plus at least one other edge parallel to it.
            Check(rg.Count >= 2 && rg.Contains(sk), "spigoli paralleli: " + rg.Count);

            // Collegati: due cubi non legati.
            EMesh two = Cube(1);
            int first = two.V.Count;
            EMesh c2 = Cube(1);
            // The second cube's vertices are shifted 5 along X, and its face indices are offset by
            // first (the vertex count before the append), so the two cubes share no vertex.
            foreach (V3 p in c2.V) two.V.Add(p + new V3(5, 0, 0));
            foreach (int[] f in c2.F)
            {
                int[] q = new int[f.Length];
                for (int j = 0; j < f.Length; j++) q[j] = f[j] + first;
                two.F.Add(q);
            }
            // Starting from vertex 0, only the first cube is reachable, so 8 vertices.
            HashSet<int> comp = two.LinkedVerts(new HashSet<int> { 0 });
            Check(comp.Count == 8, "collegati: " + comp.Count);

            Console.WriteLine("OK: simmetria, unisci, salda, riempi, dissolvi, anelli e collegati.");
            return 0;
        }
        catch (Exception e)
        {
            Console.WriteLine("ERRORE prova strumenti mesh: " + e.Message);
            return 1;
        }
    }

    /// <summary>
    /// V − E + F, counted over the set of unique edges. A closed mesh with no holes or handles
    /// gives 2, for example the cube: 8 − 12 + 6.
    /// </summary>
    private static int EulerChar(EMesh m)
    {
        HashSet<long> ed = m.AllEdges();
        return m.V.Count - ed.Count + m.F.Count;
    }

    private static bool Closed(EMesh m)
    {
        // Un bordo aperto e' uno spigolo che compare in una faccia sola.
        Dictionary<long, int> seen = new Dictionary<long, int>();
        foreach (int[] f in m.F)
            for (int i = 0; i < f.Length; i++)
            {
                // Each face edge is counted under its EK key. The two faces sharing an edge walk
                // it in opposite directions, so a count of 2 relies on EK giving both directions
                // the same key.
                long k = EMesh.EK(f[i], f[(i + 1) % f.Length]);
                seen[k] = seen.TryGetValue(k, out int c) ? c + 1 : 1;
            }
        // An edge seen once is an open border, and an edge seen three or more times is shared by
        // too many faces. Either makes the mesh fail.
        foreach (KeyValuePair<long, int> kv in seen)
            if (kv.Value != 2) return false;
        return true;
    }

    /// <summary>
    /// The centroid c is the plain average of the vertices. Max(1, …) avoids a division by zero on
    /// an empty mesh.
    /// </summary>
    private static bool Outward(EMesh m)
    {
        V3 c = new V3(0, 0, 0);
        foreach (V3 p in m.V) c += p;
        c *= 1.0 / Math.Max(1, m.V.Count);
        foreach (int[] f in m.F)
        {
            V3 fc = new V3(0, 0, 0);
            foreach (int i in f) fc += m.V[i];
            fc *= 1.0 / f.Length;
            // A face fails when its normal points back toward the centroid beyond a small
            // tolerance. This test fits shapes that surround their own centroid, such as the cubes
            // here.
            if (m.Normal(f).Dot(fc - c) < -1e-9) return false;
        }
        return true;
    }

    /// <summary>
    /// Somma i punti del pezzo collegato al primo punto; il risultato e' sempre vero.
    /// </summary>
    private static bool SumLinkedPoints(EMesh m)
    {
        // Runs LinkedVerts from vertex 0 and adds up the points it returns. The check that calls
        // this depends only on neither step throwing.
        var comp = m.LinkedVerts(new HashSet<int> { 0 });
        V3 c = new V3(0, 0, 0);
        foreach (int a in comp) c += m.V[a];
        return true;
    }

    /// <summary>
    /// Inset, smussatura, ponte, coltello, suddivisione liscia, estrai e incolla:
    /// ogni operazione lascia la mesh chiusa con carattere di Eulero due.
    /// </summary>
    public static int ModelOpsTest()
    {
        try
        {
            // Inset di una faccia: quattro facce in piu', il cubo resta chiuso
            EMesh m = Cube(1);
            // Inset by 0.1 adds an inner copy of face 0's four corners and four ring faces. That
            // gives 12 vertices, 10 faces and 20 edges: 12 − 20 + 10 = 2.
            int inset = m.Inset(new HashSet<int> { 0 }, 0.1);
            bool ok1 = inset == 4 && m.F.Count == 10 && m.V.Count == 12 && Closed(m) && EulerChar(m) == 2;
            Check(ok1, "inset di una faccia: " + m.F.Count + " facce, " + m.V.Count + " punti");

            // Smussatura di uno spigolo: il cubo resta chiuso
            m = Cube(1);
            // Bevel returns the number of beveled edges and reports a second count through nend.
            // The checks use only the return value, Closed and EulerChar.
            int beveled = m.Bevel(new HashSet<long> { EMesh.EK(m.F[0][0], m.F[0][1]) }, 0.1, out int nend);
            bool ok2 = beveled == 1 && Closed(m) && EulerChar(m) == 2;
            Check(ok2, "smussa uno spigolo del cubo: " + m.F.Count + " facce, " + m.V.Count + " punti, chiuso="
                + Closed(m) + " eulero=" + EulerChar(m));

            // Smussatura dei quattro spigoli di una faccia
            m = Cube(1);
            HashSet<long> four = new HashSet<long>();
            // The four edges of face 0, taken from consecutive corners with wrap-around via (i +
            // 1) % 4.
            for (int i = 0; i < 4; i++) four.Add(EMesh.EK(m.F[0][i], m.F[0][(i + 1) % 4]));
            beveled = m.Bevel(four, 0.08, out nend);
            bool ok3 = beveled == 4 && Closed(m) && EulerChar(m) == 2;
            Check(ok3, "smussa i quattro spigoli di una faccia: chiuso=" + Closed(m) + " eulero=" + EulerChar(m)
                + " facce " + m.F.Count);

            // Smussa tutto: sei facce, dodici faccine sugli spigoli e otto sugli angoli
            m = Cube(1);
            // Beveling all 12 edges is expected to give 6 shrunk sides + 12 edge strips + 8 corner
            // patches = 26 faces, and 24 vertices, three per corner. That implies 48 edges: 24 −
            // 48 + 26 = 2.
            beveled = m.Bevel(m.AllEdges(), 0.08, out nend);
            bool ok4 = beveled == 12 && m.F.Count == 26 && m.V.Count == 24 && Closed(m) && EulerChar(m) == 2;
            Check(ok4, "smussa tutti gli spigoli: " + m.F.Count + " facce, " + m.V.Count + " punti, chiuso="
                + Closed(m));
            Check(Outward(m), "facce smussate verso l'esterno");

            // Ponte: due cubi, due facce si guardano, un ponte le collega
            m = Cube(1);
            EMesh two = Cube(1);
            int first = m.V.Count;
            // A second cube is appended 3 units along +X, with its face indices shifted by first,
            // as in EditOpsTest.
            foreach (V3 p in two.V) m.V.Add(p + new V3(3, 0, 0));
            foreach (int[] f in two.F)
            {
                int[] g = new int[f.Length];
                for (int i = 0; i < f.Length; i++) g[i] = f[i] + first;
                m.F.Add(g);
            }
            int left = -1, right = -1;
            // left is the +X face of the first cube (face index below 6), and right is the −X face
            // of the second cube. These two faces face each other across the gap.
            for (int i = 0; i < m.F.Count; i++)
            {
                V3 n = m.Normal(m.F[i]);
                if (n.X > 0.9 && i < 6) left = i;
                if (n.X < -0.9 && i >= 6) right = i;
            }
            Check(left >= 0 && right >= 0, "facce che si guardano");
            HashSet<int> bv = new HashSet<int>(m.F[left]);
            foreach (int i in m.F[right]) bv.Add(i);
            // Both facing faces are removed, and their eight vertices go to Bridge, which is
            // expected to add 4 connecting faces. That gives 16 vertices, 10 + 4 = 14 faces and 24
            // + 4 = 28 edges: 16 − 28 + 14 = 2, one closed shape.
            m.DeleteFaces(new HashSet<int> { left, right });
            int bridged = m.Bridge(bv, out string berr);
            bool ok5 = bridged == 4 && Closed(m) && EulerChar(m) == 2 && SumLinkedPoints(m);
            Check(ok5, "ponte tra due cubi: " + bridged + " " + berr + " chiuso=" + Closed(m) + " eulero=" + EulerChar(m));

            // Coltello: taglia il cubo a destra del suo centro
            m = Cube(1);
            double[] scr = new double[m.V.Count];
            // scr gives each vertex a signed value, x − 0.1. The cut falls where that value
            // changes sign, on the plane x = 0.1 just right of the centre.
            for (int i = 0; i < scr.Length; i++) scr[i] = m.V[i].X - 0.1;
            int cut = m.Knife(scr, null);
            // The plane crosses the four faces around the X axis. Each splits in two, giving 8 + 2
            // = 10 faces, and 4 new vertices give 12.
            bool ok6 = cut == 4 && m.F.Count == 10 && m.V.Count == 12 && Closed(m) && EulerChar(m) == 2;
            Check(ok6, "coltello su un cubo: " + cut + " facce tagliate, " + m.F.Count + " facce");

            // Suddivisione liscia del cubo: ventisei punti e ventiquattro quadri, la forma si arrotonda
            m = Cube(1);
            // sm holds the smoothed result. The radius comparison below reads the cube's own
            // vertices from m.
            EMesh sm = m.CatmullClark();
            // One smoothing step on a cube gives 8 corners + 12 edge points + 6 face points = 26
            // vertices, and each quad split in four gives 24 faces.
            bool ok7 = sm.V.Count == 26 && sm.F.Count == 24 && Closed(sm) && EulerChar(sm) == 2 && Outward(sm);
            Check(ok7, "suddivisione liscia del cubo: " + sm.V.Count + " punti, " + sm.F.Count + " facce");
            double roundR = 0, cubeR = 0;
            foreach (V3 p in sm.V) roundR = Math.Max(roundR, Math.Sqrt(p.Dot(p)));
            foreach (V3 p in m.V) cubeR = Math.Max(cubeR, Math.Sqrt(p.Dot(p)));
            // The largest distance from the origin must drop below 80% of the cube's, showing that
            // the corners were pulled in.
            bool ok8 = roundR < cubeR * 0.8;
            Check(ok8, "il cubo liscio si arrotonda: " + roundR + " contro " + cubeR);

            // Estrai e incolla: due facce vicine si estraggono e si incollano spostate
            m = Cube(1);
            // adj starts at 1 and is replaced by the first face that shares exactly two vertices,
            // one edge, with face 0.
            int adj = 1;
            for (int i = 1; i < m.F.Count; i++)
            {
                int shared = 0;
                foreach (int q in m.F[i]) if (Array.IndexOf(m.F[0], q) >= 0) shared++;
                if (shared == 2) { adj = i; break; }
            }
            // Two faces sharing an edge have 4 + 4 − 2 = 6 distinct vertices, so the extracted
            // part must be re-indexed to just those 6.
            EMesh part = m.ExtractFaces(new HashSet<int> { 0, adj });
            Check(part.F.Count == 2 && part.V.Count == 6, "estrai due facce: " + part.V.Count + " punti");
            // Append copies the part shifted 2 along X and returns the indices of the new faces.
            // That makes 2 new faces and 6 + 2 = 8 in total.
            HashSet<int> pasted = m.Append(part, new V3(2, 0, 0));
            Check(pasted.Count == 2 && m.F.Count == 8, "incolla la parte");

            Console.WriteLine("OK: inset, smussatura, ponte, coltello, suddivisione liscia, copia di parti.");
            return 0;
        }
        catch (Exception e)
        {
            Console.WriteLine("ERRORE prova strumenti di modellazione: " + e.Message);
            return 1;
        }
    }

    /// <summary>
    /// Ossa in piu' (estrudi, specchia, elimina), pesi generati da solo dal corpo, pesi
    /// copiati su un oggetto nuovo e raddrizzamento della catena verso un bersaglio.
    /// </summary>
    public static int RigToolsTest()
    {
        try
        {
            // Scheletro umanoide alto 1.8: testa a 1.557, mano sinistra a 0.783 di lato.
            SceneData h = new SceneData();
            // Humanoid builds the skeleton at the origin with height 1.8. The checks fix its
            // layout: 55 bones, the head at y = 1.557 and the left hand at x = 0.783.
            int hn = RigTools.Humanoid(h, new V3(0, 0, 0), 0, 1.8);
            Check(hn == 55, "scheletro umanoide: " + hn + " ossa");
            // Linear search by bone name, returning -1 when the name is absent.
            int BoneIndex(string name)
            {
                for (int i = 0; i < h.Bones.Count; i++) if (h.Bones[i].Name == name) return i;
                return -1;
            }
            foreach (string nm in new[] { "Pelvis", "Head", "L_Upperarm", "R_Thigh", "L_Mid1", "R_Pinky3",
                                          "L_Thumb2", "L_ToeBase" })
                Check(BoneIndex(nm) >= 0, "osso " + nm);
            // Worlds gives one 16-number matrix per bone. Throughout this file, entries 12, 13 and
            // 14 are read as the bone's world x, y, z.
            double[][] hw = Rig.Worlds(h.Bones, false);
            int head = BoneIndex("Head"), lh = BoneIndex("L_Hand");
            Check(Math.Abs(hw[head][13] - 1.557) < 1e-6, "altezza della testa");
            Check(Math.Abs(hw[lh][12] - 0.783) < 1e-6, "posizione della mano");
            Retargeter hrt = new Retargeter();
            // Bind must recognise the skeleton. Info is added to the failure message.
            Check(hrt.Bind(h, null), "la cattura riconosce lo scheletro umanoide: " + hrt.Info);
            // A three-bone column with Root at the origin, Mid at 0.9 and Top at 1.8, matching a
            // pillar centred at y = 0.9 with Y scale 0.9.
            SceneData sc = new SceneData();
            sc.Bones.Add(new Bone { Name = "Root" });
            sc.Bones.Add(new Bone { Name = "Mid", Parent = 0, RestT = new double[] { 0, 0.9, 0 } });
            sc.Bones.Add(new Bone { Name = "Top", Parent = 1, RestT = new double[] { 0, 0.9, 0 } });
            SceneObject pillar = new SceneObject
            {
                Name = "Colonna", Kind = PrimitiveKind.Cubo,
                SX = 0.15, SY = 0.9, SZ = 0.15, Y = 0.9, Sub = 6
            };
            sc.Objects.Add(pillar);

            // AutoWeights returns the number of weighted points and leaves four weights per point
            // in SkW. Each group of four must add up to 1.
            int n = RigTools.AutoWeights(sc, pillar, 2);
            Check(n > 0 && Rig.IsRigged(pillar), "pesi automatici assegnati a " + n + " punti");
            for (int i = 0; i < n; i++)
            {
                double s = 0;
                for (int k = 0; k < 4; k++) s += pillar.SkW[i * 4 + k];
                Check(Math.Abs(s - 1.0) < 1e-6, "i pesi sommano a uno");
            }
            // Piu' basso e piu' alto devono seguire ossi diversi
            int low = 0, high = 0;
            // low and high become the points with the smallest and largest rest Y.
            for (int i = 0; i < n; i++)
            {
                if (pillar.RestMV[i * 3 + 1] < pillar.RestMV[low * 3 + 1]) low = i;
                if (pillar.RestMV[i * 3 + 1] > pillar.RestMV[high * 3 + 1]) high = i;
            }
            // WeightOf(object, point, bone) reads that bone's weight on that point. The base point
            // must follow Root, and the top point must follow Mid and Top together.
            Check(RigTools.WeightOf(pillar, low, 0) > 0.8, "il punto in basso segue l'osso di base");
            Check(RigTools.WeightOf(pillar, high, 1) + RigTools.WeightOf(pillar, high, 2) > 0.8
                  && RigTools.WeightOf(pillar, high, 0) < 0.2, "il punto in alto segue le ossa alte");

            // Ruotando l'osso di mezzo, il punto piu' basso non deve muoversi
            double[] before = (double[])pillar.MV.Clone();
            // A quarter turn of Mid about Z. The base point bound to Root must stay put, and the
            // top point must swing more than 0.5 along X.
            sc.Bones[1].PoseR = Rig.QAxis(new V3(0, 0, 1), Math.PI / 2);
            Rig.Skin(sc);
            Check(Math.Abs(pillar.MV[low * 3] - before[low * 3]) < 1e-6
                  && Math.Abs(pillar.MV[low * 3 + 1] - before[low * 3 + 1]) < 1e-6,
                  "il punto in basso non si muove");
            Check(Math.Abs(pillar.MV[high * 3] - before[high * 3]) > 0.5,
                  "il punto in alto si sposta con la rotazione");
            Rig.ResetPose(sc);

            // Estrudi osso: parte dalla punta di quello scelto
            int made = RigTools.Extrude(sc, 2);
            // Extrude returns the new bone's index, 3, and the new bone hangs from bone 2.
            Check(made == 3 && sc.Bones[3].Parent == 2, "estrudi un osso");

            // Elimina osso: i figli passano a quello sopra, i pesi restano su ossa esistenti
            int count = sc.Bones.Count;
            // Deleting bone 1 shifts the later indices down, so the old bone 2 becomes bone 1 with
            // Root as its parent. Weights must be re-pointed so that no SkJ entry stays at or past
            // the new bone count.
            RigTools.DeleteBone(sc, 1);
            Check(sc.Bones.Count == count - 1 && sc.Bones[1].Parent == 0, "elimina un osso: i figli passano al padre");
            for (int i = 0; i < n; i++)
                for (int k = 0; k < 4; k++)
                    Check(pillar.SkJ[i * 4 + k] < sc.Bones.Count, "i pesi puntano a ossa esistenti");
            Check(Rig.IsRigged(pillar), "l'oggetto resta con la pelle");

            // Specchio: copia gli ossi dalla parte di X positivo
            SceneData sd = new SceneData();
            sd.Bones.Add(new Bone { Name = "Root" });
            // AddBone takes a parent index, a name and a position. The mirror check below reads
            // back world x values of ±0.3 and ±0.5.
            int a = RigTools.AddBone(sd, 0, "L_Test", new V3(0.3, 1, 0));
            RigTools.AddBone(sd, a, "L_Test2", new V3(0.5, 1, 0));
            // MirrorChain copies the two-bone chain that starts at a. The copies become bones 3
            // and 4 with x negated, the first renamed R_Test, and bone 4 hangs from bone 3.
            int mi = RigTools.MirrorChain(sd, a);
            Check(mi == 2, "specchia due ossa");
            hw = Rig.Worlds(sd.Bones, false);
            Check(sd.Bones[3].Name == "R_Test" && Math.Abs(hw[3][12] + 0.3) < 1e-9
                  && Math.Abs(hw[4][12] + 0.5) < 1e-9 && sd.Bones[4].Parent == 3,
                  "copia speculare in X negativo");

            // Raddrizza: la punta della catena va verso il bersaglio
            SceneData ik = new SceneData();
            // A straight chain R → A → B → E, each bone offset 1 along Y, so at rest A is at y = 1
            // and E is at y = 3.
            ik.Bones.Add(new Bone { Name = "R" });
            ik.Bones.Add(new Bone { Name = "A", Parent = 0, RestT = new double[] { 0, 1, 0 } });
            ik.Bones.Add(new Bone { Name = "B", Parent = 1, RestT = new double[] { 0, 1, 0 } });
            ik.Bones.Add(new Bone { Name = "E", Parent = 2, RestT = new double[] { 0, 1, 0 } });
            V3 target = new V3(1.2, 1.5, 0);
            // The checks expect the tip E to reach the target while A's joint stays at (0, 1, 0).
            // The target is √(1.2² + 0.5²) = 1.3 from A, within the 2 units of reach.
            Check(RigTools.SolveIk(ik, 3, 2, target), "IK risolta");
            hw = Rig.Worlds(ik.Bones, true);
            V3 tip = new V3(hw[3][12], hw[3][13], hw[3][14]);
            Check(Math.Sqrt((tip - target).Dot(tip - target)) < 0.002, "l'estremo raggiunge il bersaglio: errore " + Math.Sqrt((tip - target).Dot(tip - target)));
            Check(Math.Abs(hw[1][12]) < 1e-9 && Math.Abs(hw[1][13] - 1) < 1e-9, "la radice della catena resta ferma");

            // Bersaglio lontano: la catena si tende verso di lui
            V3 far = new V3(0, 9, 0);
            // (0, 9, 0) is 8 units from A, beyond the reach of the chain, so the chain must
            // stretch straight up and put E at y = 3.
            RigTools.SolveIk(ik, 3, 2, far);
            hw = Rig.Worlds(ik.Bones, true);
            Check(Math.Abs(hw[3][13] - 3) < 1e-3, "bersaglio lontano: catena tesa verso di lui");

            // Pesi copiati dal corpo su un oggetto che lo veste
            SceneData bs = new SceneData();
            bs.Bones.Add(new Bone { Name = "Root" });
            bs.Bones.Add(new Bone { Name = "Mid", Parent = 0, RestT = new double[] { 0, 0.9, 0 } });
            bs.Bones.Add(new Bone { Name = "Top", Parent = 1, RestT = new double[] { 0, 0.9, 0 } });
            SceneObject corp = new SceneObject {
                Name = "Corpo", Kind = PrimitiveKind.Cubo, SX = 0.15, SY = 0.9, SZ = 0.15, Y = 0.9, Sub = 6 };
            bs.Objects.Add(corp);
            RigTools.AutoWeights(bs, corp, 2);
            SceneObject maglia = new SceneObject {
                Name = "Maglia", Kind = PrimitiveKind.Cubo, SX = 0.2, SY = 0.9, SZ = 0.2, Y = 0.9, Sub = 4 };
            bs.Objects.Add(maglia);
            // TransferWeights copies weights from the already weighted corp onto the wider maglia
            // around it and returns how many points received weights.
            int wn = RigTools.TransferWeights(corp, maglia);
            Check(wn > 0 && Rig.IsRigged(maglia), "pesi trasferiti a " + wn + " punti");
            int lo = 0, hi = 0;
            for (int i = 0; i < wn; i++)
            {
                if (maglia.RestMV[i * 3 + 1] < maglia.RestMV[lo * 3 + 1]) lo = i;
                if (maglia.RestMV[i * 3 + 1] > maglia.RestMV[hi * 3 + 1]) hi = i;
            }
            Check(RigTools.WeightOf(maglia, lo, 0) > 0.7, "il punto in basso della maglia segue la base");
            Check(RigTools.WeightOf(maglia, hi, 0) < 0.3, "il punto in alto della maglia segue le ossa alte");

            // Oggetto rigido: legato tutto a un osso, si muove soltanto con quello
            SceneObject cranio = new SceneObject { Name = "Cranio", Kind = PrimitiveKind.Sfera,
                SX = 0.1, SY = 0.1, SZ = 0.1, Y = 1.7 };
            bs.Objects.Add(cranio);
            // AttachRigid binds the object's points to one bone with weight 1 and returns that
            // bone. For the small sphere at y = 1.7 the check expects bone 1, Mid.
            int bone = RigTools.AttachRigid(bs, cranio);
            Check(bone == 1 && Rig.IsRigged(cranio) && RigTools.WeightOf(cranio, 0, 1) == 1.0,
                  "oggetto rigido legato all'osso piu' vicino: " + bone);

            Console.WriteLine("OK: scheletro umanoide, pesi automatici, ossa (estrudi, specchia, elimina), pesi dal corpo e oggetti rigidi, IK.");
            return 0;
        }
        catch (Exception e)
        {
            Console.WriteLine("ERRORE prova strumenti scheletro: " + e.Message);
            return 1;
        }
    }

    /// <summary>
    /// Forme espressive: una forma creata su un cubo, al 50% e a zero, nel file e nel GLB,
    /// rinomina ed elimina; poi nomi Mixamo, materiale, OBJ e nomi VRoid.
    /// </summary>
    public static int ShapeTest()
    {
        try
        {
            SceneData sc = new SceneData();
            SceneObject body = new SceneObject { Name = "Blocco", Kind = PrimitiveKind.Cubo, Sub = 2 };
            // Turning the cube into an edited mesh gives MV a flat point array to build the shape
            // from.
            EMesh.From(body).To(body);
            sc.Objects.Add(body);
            double[] basePts = (double[])body.MV.Clone();
            // I punti in alto si spostano in su di 0.5
            double[] shapePts = (double[])basePts.Clone();
            int picked = 0;
            // Points above y = 0.9 are the top of the cube. They are raised by 0.5 in the shape
            // copy and counted.
            for (int i = 0; i < shapePts.Length / 3; i++)
                if (shapePts[i * 3 + 1] > 0.9) { shapePts[i * 3 + 1] += 0.5; picked++; }
            Check(picked > 0, "punti in alto");
            // AddMorph receives the base and shape point arrays under the name alto.
            Check(Rig.AddMorph(body, "alto", basePts, shapePts), "forma creata");

            // L'oggetto torna ai punti di base
            body.MV = (double[])basePts.Clone();
            // MV and RestMV go back to the base points, so Skin starts from the unshaped cube. The
            // object has morphs but no skinning arrays.
            body.RestMV = (double[])basePts.Clone();
            Check(Rig.HasMorphs(body) && !Rig.IsRigged(body), "oggetto con forma ma senza scheletro");

            // Al 50% sta a mezza strada, a zero torna di base
            sc.SetMorph("alto", 0.5);
            // At weight 0.5 the raised points should sit at base + 0.25 after Skin. At weight 0
            // they must return to base within 1e-9.
            Rig.Skin(sc);
            int hit = -1;
            for (int i = 0; i < basePts.Length / 3; i++) if (basePts[i * 3 + 1] > 0.9) { hit = i; break; }
            Check(Math.Abs(body.MV[hit * 3 + 1] - (basePts[hit * 3 + 1] + 0.25)) < 1e-5, "la forma al 50% sposta di mezzo spostamento");
            sc.SetMorph("alto", 0.0);
            Rig.Skin(sc);
            Check(Math.Abs(body.MV[hit * 3 + 1] - basePts[hit * 3 + 1]) < 1e-9, "valore zero = punti di base");

            // Viaggia dentro il file, e cosi' nella conversione a GLB
            string n3d = Path.Combine(Path.GetTempPath(), "nice3d-shape-" + Guid.NewGuid().ToString("N") + ".n3d");
            string glb = Path.Combine(Path.GetTempPath(), "nice3d-shape-" + Guid.NewGuid().ToString("N") + ".glb");
            try
            {
                // The scene is saved with the shape at full weight. Reloading and running Skin
                // must give the +0.5 position again.
                sc.SetMorph("alto", 1.0);
                Rig.Skin(sc);
                SceneIO.Save(n3d, sc);
                SceneData r = SceneIO.Load(n3d);
                Check(r.Objects[0].MorphNames != null && r.Objects[0].MorphNames[0] == "alto"
                      && r.Objects[0].RestMV != null, "le forme restano nel file");
                // Salvata al 100%, riletta deve tornare alla forma
                Rig.Skin(r);
                Check(Math.Abs(r.Objects[0].MV[hit * 3 + 1] - (basePts[hit * 3 + 1] + 0.5)) < 1e-5, "forma ricaricata al 100%");

                GlbExport.Export(glb, sc, sc.Anims);
                byte[] data = File.ReadAllBytes(glb);
                // A GLB starts with a 12-byte header. The first chunk's byte length is at offset
                // 12 and its type at 16, and its JSON text from offset 20 is decoded as UTF-8 and
                // searched for the morph target entries and the name.
                int jl = BitConverter.ToInt32(data, 12);
                string json = Encoding.UTF8.GetString(data, 20, jl);
                Check(json.Contains("\"targets\"") && json.Contains("targetNames") && json.Contains("alto"), "il GLB contiene la forma");
            }
            finally
            {
                try { File.Delete(n3d); } catch { }
                try { File.Delete(glb); } catch { }
            }
            // Rename, then remove. After the only shape is removed, HasMorphs must be false.
            Check(Rig.RenameMorph(body, "alto", "su") && body.MorphNames[0] == "su", "rinomina");
            Check(Rig.RemoveMorph(body, "su") && !Rig.HasMorphs(body), "elimina la forma");

            // Lo scheletro umanoide con i nomi di Mixamo deve essere riconosciuto dalla cattura
            SceneData humanoid = new SceneData();
            RigTools.Humanoid(humanoid, new V3(), 0, 1.8);
            // A partial map from the humanoid's bone names to another naming scheme. Bones missing
            // from the map keep their names, and Bind must still succeed.
            Dictionary<string, string> mixamo = new Dictionary<string, string>
            {
                { "Hip", "mixamorig:Hips" }, { "Pelvis", "mixamorig:HipsExtra" }, { "Waist", "mixamorig:Spine" },
                { "Spine01", "mixamorig:Spine1" }, { "Spine02", "mixamorig:Spine2" }, { "NeckTwist01", "mixamorig:Neck" },
                { "Head", "mixamorig:Head" }
            };
            // Each side adds the same nine bones: the L_ or R_ name is mapped to a name carrying
            // Left or Right.
            foreach (string side in new[] { "Left", "Right" })
            {
                string p = side == "Left" ? "L_" : "R_";
                mixamo[p + "Clavicle"] = "mixamorig:" + side + "Shoulder";
                mixamo[p + "Upperarm"] = "mixamorig:" + side + "Arm";
                mixamo[p + "Forearm"] = "mixamorig:" + side + "ForeArm";
                mixamo[p + "Hand"] = "mixamorig:" + side + "Hand";
                mixamo[p + "Thigh"] = "mixamorig:" + side + "UpLeg";
                mixamo[p + "Calf"] = "mixamorig:" + side + "Leg";
                mixamo[p + "Foot"] = "mixamorig:" + side + "Foot";
                mixamo[p + "ToeBase"] = "mixamorig:" + side + "ToeBase";
                mixamo[p + "Mid1"] = "mixamorig:" + side + "HandMiddle1";
            }
            foreach (Bone b in humanoid.Bones)
            {
                string m;
                if (mixamo.TryGetValue(b.Name, out m)) b.Name = m;
            }
            Retargeter ret = new Retargeter();
            Check(ret.Bind(humanoid, null), "la cattura riconosce uno scheletro con nomi Mixamo: " + ret.Info);

            // Materiale: metallico, rugosita' ed emissione passano dal GLB
            SceneData sm = new SceneData();
            // Metallic, roughness and emissive values set on the sphere must come back after a GLB
            // export and the general Load.
            SceneObject ball = new SceneObject { Name = "Metallo", Kind = PrimitiveKind.Sfera,
                Metallic = 0.7, Roughness = 0.2, EmissiveArgb = Color.FromArgb(255, 200, 100, 50).ToArgb(), EmissiveStrength = 1.5 };
            sm.Objects.Add(ball);
            string gpath = Path.Combine(Path.GetTempPath(), "nice3d-mat-" + Guid.NewGuid().ToString("N") + ".glb");
            try
            {
                GlbExport.Export(gpath, sm, sm.Anims);
                string warn;
                List<TexImg> tex;
                // Load returns the imported objects and hands back warnings and any textures
                // through out parameters.
                List<SceneObject> back = Importers.Load(gpath, out warn, out tex);
                Check(back.Count == 1 && Math.Abs(back[0].Metallic - 0.7) < 1e-6 && Math.Abs(back[0].Roughness - 0.2) < 1e-6
                      && back[0].EmissiveArgb != 0, "metallico, rugosita' ed emissione nel GLB: " +
                      (back.Count > 0 ? back[0].Metallic + " " + back[0].Roughness + " " + back[0].EmissiveArgb : "nessun oggetto"));
            }
            finally { try { File.Delete(gpath); } catch { } }

            // OBJ: esporta e rileggi
            SceneData so = new SceneData();
            SceneObject sphere = new SceneObject { Name = "Palla", Kind = PrimitiveKind.Sfera, Seg = 12, Rings = 6, X = 1 };
            so.Objects.Add(sphere);
            string opath = Path.Combine(Path.GetTempPath(), "nice3d-obj-" + Guid.NewGuid().ToString("N") + ".obj");
            try
            {
                ObjExport.Export(opath, so);
                string warn;
                List<TexImg> tex;
                List<SceneObject> back = Importers.Load(opath, out warn, out tex);
                // A 12 × 6 sphere exported to OBJ must come back as one object with the same
                // render face count as the original.
                Check(back.Count == 1 && Meshes.For(back[0]).F.Length == Meshes.For(sphere).F.Length,
                      "OBJ riletto: " + (back.Count > 0 ? Meshes.For(back[0]).F.Length + " facce" : "nessun oggetto"));
            }
            finally { try { File.Delete(opath); File.Delete(Path.ChangeExtension(opath, ".mtl")); } catch { } }

            // Nomi VRoid: tradotti nei nomi dello scheletro umanoide
            Check(AnimIO.CanonicalName("J_Bip_L_UpperArm") == "L_Upperarm" && AnimIO.CanonicalName("J_Bip_R_Little2") == "R_Pinky2"
                  && AnimIO.CanonicalName("J_Bip_C_Head") == "Head", "nomi VRoid riconosciuti");

            Console.WriteLine("OK: forme espressive senza scheletro, nel file e nel GLB; materiale; OBJ; nomi Mixamo e VRoid nella cattura.");
            return 0;
        }
        catch (Exception e)
        {
            Console.WriteLine("ERRORE prova forme: " + e.Message);
            return 1;
        }
    }

    /// <summary>Proiezioni UV, srotolamento a isole e cuciture.</summary>
    public static int UvToolsTest()
    {
        try
        {
            // Proiezione a scatola: sei facce, ognuna nel suo quadro
            EMesh box = Cube(1);
            // Box projection with null applies to every face. Every UV number must lie within
            // 0..1, allowing 1e-9.
            UvTools.Box(box, null);
            foreach (double[] uv in box.FUV)
                for (int j = 0; j < uv.Length; j++)
                    Check(uv[j] >= -1e-9 && uv[j] <= 1 + 1e-9, "proiezione a scatola dentro 0..1");

            // Srotolamento: sei isole ben separate dentro il quadro, senza sovrapposizioni
            EMesh sm = Cube(2);
            // Smart unwrap with an angle of 66. The cube's 90-degree corners split it into one
            // island per side, so 6.
            int n = UvTools.Smart(sm, null, 66);
            Check(n == 6, "srotolamento: sei isole per il cubo (" + n + ")");
            Dictionary<int, double[]> bounds = new Dictionary<int, double[]>();
            int k = 0;
            foreach (double[] uv in sm.FUV)
            {
                for (int j = 0; j < uv.Length; j += 2)
                {
                    double u = uv[j], v = uv[j + 1];
                    Check(u >= -1e-9 && u <= 1 + 1e-9 && v >= -1e-9 && v <= 1 + 1e-9, "isole dentro 0..1");
                }
                k++;
            }
            // Due isole non possono occupare lo stesso spazio
            List<double[]> bs = EMeshIslands(sm);
            // EMeshIslands gives one UV bounding box per island. Boxes may touch, but they must
            // not overlap by more than 1e-9.
            for (int i = 0; i < bs.Count; i++)
                for (int j = i + 1; j < bs.Count; j++)
                {
                    double[] a = bs[i], b = bs[j];
                    // Boxes are [minU, minV, maxU, maxV]. Two boxes overlap only when they overlap
                    // in U and in V at the same time.
                    bool overlap = a[0] < b[2] - 1e-9 && b[0] < a[2] - 1e-9 && a[1] < b[3] - 1e-9 && b[1] < a[3] - 1e-9;
                    Check(!overlap, "isole sovrapposte");
                }

            // Cuciture piene: il cubo si srotola comunque a sei, ogni faccia sulla sua
            sm = Cube(1);
            // With every edge marked as a seam there are still 6 islands, because each flat face
            // forms its own island.
            foreach (long e in sm.AllEdges()) sm.Seams.Add(e);
            n = UvTools.Smart(sm, null, 66);
            Check(n == 6, "con tutte le cuciture: sei isole");
            // Senza cuciture e con angolo largo il cubo resta un'isola sola
            sm = Cube(1);
            sm.Seams.Clear();
            // With no seams and an angle of 180, no cube edge splits the surface, so there is one
            // island.
            n = UvTools.Smart(sm, null, 180);
            Check(n == 1, "con angolo largo: un'unica isola (" + n + ")");

            // Cilindro: nessuna faccia salta da un lato all'altro delle UV
            EMesh cyl = EMesh.From(new SceneObject { Kind = PrimitiveKind.Cilindro, Seg = 12 });
            // Within any face of the cylinder, the U values of any two corners must differ by less
            // than 0.6. A face spanning the wrap-around would have U near 0 at one corner and near
            // 1 at another.
            UvTools.Cylinder(cyl, null);
            foreach (double[] uv in cyl.FUV)
                for (int i = 0; i < uv.Length / 2; i++)
                    for (int j = i + 1; j < uv.Length / 2; j++)
                        Check(Math.Abs(uv[i * 2] - uv[j * 2]) < 0.6, "nessun salto nelle UV del cilindro");

            // Le cuciture finiscono nell'oggetto e si riprendono
            SceneObject so = new SceneObject { Kind = PrimitiveKind.Cubo };
            EMesh em = EMesh.From(so);
            // One seam, the edge between vertices 0 and 1. To stores it in the object as two
            // numbers, and From must rebuild the same key.
            em.Seams.Add(EMesh.EK(0, 1));
            em.To(so);
            Check(so.Seams != null && so.Seams.Length == 2, "cuciture nell'oggetto");
            EMesh back = EMesh.From(so);
            Check(back.Seams.Contains(EMesh.EK(0, 1)), "cuciture rilette");

            Console.WriteLine("OK: proiezioni UV, srotolamento a isole, cuciture.");
            return 0;
        }
        catch (Exception e)
        {
            Console.WriteLine("ERRORE prova UV: " + e.Message);
            return 1;
        }
    }

    private static List<double[]> EMeshIslands(EMesh e)
    {
        // Union-find over face indices, where every face starts as its own root.
        int[] parent = new int[e.F.Count];
        for (int i = 0; i < parent.Length; i++) parent[i] = i;
        Func<int, int> find = null;
        // find walks to the root and halves the path on the way, pointing each visited node at its
        // grandparent.
        find = delegate(int x) { while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; } return x; };
        Dictionary<string, int> seen = new Dictionary<string, int>();
        for (int fi = 0; fi < e.F.Count; fi++)
        {
            double[] uv = e.FUV[fi];
            for (int i = 0; i < e.F[fi].Length; i++)
            {
                // A corner key is the vertex index plus the UV rounded to 6 decimals. Faces that
                // give a vertex the same UV are joined, and faces that give it different UVs,
                // across a seam, are not. For example, faces 2 and 5 both using vertex 7 at (0.5,
                // 0.25) get merged.
                string key = e.F[fi][i] + "|" + Math.Round(uv[i * 2], 6) + "|" + Math.Round(uv[i * 2 + 1], 6);
                int first;
                if (seen.TryGetValue(key, out first))
                {
                    int a = find(fi), b = find(first);
                    // Roots are linked only when they differ, and parent[a] = b hangs one tree
                    // under the other.
                    if (a != b) parent[a] = b;
                }
                else seen[key] = fi;
            }
        }
        Dictionary<int, double[]> bounds = new Dictionary<int, double[]>();
        for (int fi = 0; fi < e.F.Count; fi++)
        {
            int r = find(fi);
            double[] b;
            // Boxes start at 9 and −9, so the first UV of a face replaces these values. The layout
            // is [minU, minV, maxU, maxV].
            if (!bounds.TryGetValue(r, out b)) { b = new[] { 9.0, 9.0, -9.0, -9.0 }; bounds[r] = b; }
            double[] uv = e.FUV[fi];
            for (int i = 0; i < uv.Length / 2; i++)
            {
                b[0] = Math.Min(b[0], uv[i * 2]);
                b[1] = Math.Min(b[1], uv[i * 2 + 1]);
                b[2] = Math.Max(b[2], uv[i * 2]);
                b[3] = Math.Max(b[3], uv[i * 2 + 1]);
            }
        }
        // One box per root, in the dictionary's enumeration order.
        return new List<double[]>(bounds.Values);
    }

    /// <summary>Interpolazione per chiave e animazione specchiata.</summary>
    public static int AnimAdvTest()
    {
        try
        {
            // Two keys on the rig scene: rest at frame 0 and bone 1 turned 1 radian about Z at
            // frame 10. The angle read back therefore equals the fraction of the way covered.
            SceneData s = RigScene();
            Anim a = new Anim { Name = "i", Fps = 10, Length = 11 };
            s.Anims.Add(a);
            a.Keys.Add(new AnimKey { Frame = 0, P = AnimUtil.Capture(s) });
            s.Bones[1].PoseR = Rig.QAxis(new V3(0, 0, 1), 1.0);
            a.Keys.Add(new AnimKey { Frame = 10, P = AnimUtil.Capture(s) });
            double[] g; List<MorphW> mw;

            // A gradini: resta ferma sulla prima posa fino alla seconda
            a.Keys[0].Interp = 1;
            // Interp on the first key sets how the span to the next key is filled. Mode 1 holds
            // the first pose until the next key, so the angle at frame 5 is still 0.
            AnimUtil.Evaluate(a, 5, true, out g, out mw);
            double[] q = new double[] { g[AnimUtil.Stride + 3], g[AnimUtil.Stride + 4], g[AnimUtil.Stride + 5], g[AnimUtil.Stride + 6] };
            Check(Math.Abs(AngleBetween(q, Rig.QId)) < 1e-9, "a gradini: resta sulla prima chiave");
            // Morbida: al 20% segue la curva di Ease
            a.Keys[0].Interp = 2;
            AnimUtil.Evaluate(a, 2, true, out g, out mw);
            // With mode 2, the expected angle at frame 2 (t = 0.2) is Ease(0.2, 2) times the
            // 1-radian turn.
            double e2 = AnimUtil.Ease(0.2, 2);
            q = new double[] { g[AnimUtil.Stride + 3], g[AnimUtil.Stride + 4], g[AnimUtil.Stride + 5], g[AnimUtil.Stride + 6] };
            Check(Math.Abs(AngleBetween(q, Rig.QId) - e2) < 1e-6, "morbida: " + e2);
            // Entrata lenta: a meta' vale un quarto
            a.Keys[0].Interp = 3;
            // Mode 3 at t = 0.5 must give 0.25, the value t² would give.
            AnimUtil.Evaluate(a, 5, true, out g, out mw);
            q = new double[] { g[AnimUtil.Stride + 3], g[AnimUtil.Stride + 4], g[AnimUtil.Stride + 5], g[AnimUtil.Stride + 6] };
            Check(Math.Abs(AngleBetween(q, Rig.QId) - 0.25) < 1e-6, "entrata lenta a meta' = un quarto");

            // Animazione specchiata: il braccio sinistro si specchia su quello destro
            SceneData sc = new SceneData();
            // Humanoid rig for the mirror test. Poses are set only on the left upper arm and
            // forearm.
            RigTools.Humanoid(sc, new V3(), 0, 1.8);
            int la = sc.Bones.FindIndex(b => b.Name == "L_Upperarm");
            int lf = sc.Bones.FindIndex(b => b.Name == "L_Forearm");
            int lhand = sc.Bones.FindIndex(b => b.Name == "L_Hand");
            int rhand = sc.Bones.FindIndex(b => b.Name == "R_Hand");
            Anim an = new Anim { Name = "saluto", Fps = 12, Length = 6 };
            an.Keys.Add(new AnimKey { Frame = 0, P = AnimUtil.Capture(sc) });
            sc.Bones[la].PoseR = Rig.QAxis(new V3(0, 0, 1), 0.7);
            sc.Bones[lf].PoseR = Rig.QAxis(new V3(0, 1, 0), 0.5);
            an.Keys.Add(new AnimKey { Frame = 5, P = AnimUtil.Capture(sc) });
            // lpos is the posed left-hand position, taken before the pose is reset.
            double[][] posedW = Rig.Worlds(sc.Bones, true);
            V3 lpos = new V3(posedW[lhand][12], posedW[lhand][13], posedW[lhand][14]);
            Rig.ResetPose(sc);
            // Mirror is built from the rest scene and the clip. Its second key must drive the
            // right side so the right hand lands at (−x, y, z) of the left one, and it must leave
            // the left arm at rest.
            Anim mir = AnimIO.Mirror(sc, an);
            Check(mir.Keys.Count == 2, "animazione specchiata");
            AnimUtil.Apply(sc, mir.Keys[1].P);
            double[][] mirroredW = Rig.Worlds(sc.Bones, true);
            V3 rpos = new V3(mirroredW[rhand][12], mirroredW[rhand][13], mirroredW[rhand][14]);
            V3 lpos2 = new V3(mirroredW[lhand][12], mirroredW[lhand][13], mirroredW[lhand][14]);
            Check(Math.Abs(rpos.X + lpos.X) < 1e-4 && Math.Abs(rpos.Y - lpos.Y) < 1e-4 && Math.Abs(rpos.Z - lpos.Z) < 1e-4,
                  "la mano destra specchiata: " + rpos.X + "," + rpos.Y + "," + rpos.Z + " contro " + lpos.X + "," + lpos.Y + "," + lpos.Z);
            Rig.ResetPose(sc);
            double[][] restW = Rig.Worlds(sc.Bones, true);
            Check(Math.Abs(lpos2.X - restW[lhand][12]) < 1e-4 && Math.Abs(lpos2.Y - restW[lhand][13]) < 1e-4,
                  "la mano sinistra torna a riposo");
            Console.WriteLine("OK: interpolazioni per chiave e animazione specchiata.");
            return 0;
        }
        catch (Exception e)
        {
            Console.WriteLine("ERRORE prova animazioni avanzate: " + e.Message);
            return 1;
        }
    }

    /// <summary>Le mesh da stampare: prima i controlli, poi scala e disposizione sul piano.</summary>
    public static int PrintTest()
    {
        try
        {
            SceneData sc = new SceneData();
            // Three objects with different kinds, heights and X scales, each spaced 0.5 along X,
            // to be laid out on one bed.
            PrimitiveKind[] kinds = { PrimitiveKind.Cubo, PrimitiveKind.Sfera, PrimitiveKind.Cilindro };
            for (int i = 0; i < 3; i++)
                sc.Objects.Add(new SceneObject { Name = "P" + i, Kind = kinds[i], X = i * 0.5, Y = 3 + i, SX = 1 + i * 0.3 });

            // Print settings start from the scene, then take the name and bed size of a printer
            // picked by name from PrintPrep's list.
            PrintSettings ps = PrintPrep.Of(sc);
            PrinterDef a1 = PrintPrep.Find("Bambu Lab A1 mini");
            ps.Printer = a1.Name;
            ps.BedX = a1.X; ps.BedY = a1.Y; ps.BedZ = a1.Z;

            List<PrintPiece> pieces = PrintPrep.Pieces(sc, null, ps);
            Check(pieces.Count == 3, "pezzi: " + pieces.Count);

            // Le primitive di fabbrica sono chiuse e con le facce verso l'esterno.
            foreach (PrintPiece pc in pieces)
            {
                // At 1 mm per unit each piece must report no open edges, no overused edges, no
                // inconsistently wound faces and a positive volume.
                PrintPrep.MeshReport r = PrintPrep.Analyze(pc, 1);
                Check(r.Boundary == 0 && r.NonManifold == 0 && r.Inconsistent == 0 && r.VolumeMm3 > 0,
                      "primitiva chiusa e verso l'esterno: " + pc.Name + " b=" + r.Boundary + " inc=" + r.Inconsistent + " v=" + r.VolumeMm3);
            }

            // Il cubo 2x2x2 a 10 mm per unita' vale 8000 mm3
            double volume = 8.0; // due per due per due
            // At 10 mm per unit the 2 × 2 × 2 cube is 20 × 20 × 20 mm = 8000 mm³, and the check
            // allows 1 mm³ of error.
            PrintPrep.MeshReport rc = PrintPrep.Analyze(pieces[0], 10);
            Check(Math.Abs(rc.VolumeMm3 - volume * 1000.0) < 1.0,
                  "volume del cubo a 10 mm/unita': " + rc.VolumeMm3);

            // Scala perche' stiano: ogni pezzo deve stare sul piano
            ps.UnitMm = PrintPrep.FitScale(pieces, ps);
            // FitScale picks the millimetres per unit, which must exceed 1 here. Arrange then
            // places the pieces, and MarkOutside flags any piece that is off the bed.
            Check(ps.UnitMm > 1, "scala adattata: " + ps.UnitMm);
            string msg = PrintPrep.Arrange(sc, pieces, ps);
            PrintPrep.MarkOutside(pieces, ps);
            Check(!pieces.Any(x => x.Outside), "tutti sul piano: " + msg);
            // Every piece must rest on the bed, with its lowest Y at 0.
            foreach (PrintPiece pc in pieces)
                Check(Math.Abs(pc.Min.Y) < 1e-6, "appoggiato: " + pc.Min.Y);

            // Pezzi separati tra loro: nessun rettangolo si sovrappone all'altro
            for (int i = 0; i < 3; i++)
                for (int j = i + 1; j < 3; j++)
                {
                    // Two pieces are apart when their X or Z extents do not overlap. The strict <
                    // means touching pieces fail.
                    bool apart = pieces[i].Max.X < pieces[j].Min.X || pieces[j].Max.X < pieces[i].Min.X
                                 || pieces[i].Max.Z < pieces[j].Min.Z || pieces[j].Max.Z < pieces[i].Min.Z;
                    Check(apart, "pezzi separati " + i + "," + j);
                }

            // Le due uscite: 3MF e STL binario
            string p3 = Path.Combine(Path.GetTempPath(), "nice3d-print-" + Guid.NewGuid().ToString("N") + ".3mf");
            string pst = Path.ChangeExtension(p3, ".stl");
            PrintPrep.Export3mf(p3, pieces, ps);
            PrintPrep.ExportStl(pst, pieces, ps);
            // A 3MF file is a ZIP package. The model part, the content types list and the root
            // relationships are the entries the check requires.
            using (System.IO.Compression.ZipArchive z = new System.IO.Compression.ZipArchive(File.OpenRead(p3)))
            {
                Check(z.GetEntry("3D/3dmodel.model") != null && z.GetEntry("[Content_Types].xml") != null
                      && z.GetEntry("_rels/.rels") != null, "3MF completo");
            }
            long size = new FileInfo(pst).Length;
            // A binary STL is an 80-byte header, a 4-byte triangle count, then 50 bytes per
            // triangle. So size − 84 must be a multiple of 50, for example 12 triangles give 84 +
            // 600 = 684.
            Check((size - 84) % 50 == 0 && size > 84, "STL binario: " + size);
            File.Delete(p3); File.Delete(pst);

            Console.WriteLine("OK: stampa 3D: primitive chiuse e con facce verso l'esterno, scala, disposizione sul piano, controlli, 3MF e STL.");
            return 0;
        }
        catch (Exception e)
        {
            Console.WriteLine(e.Message);
            return 1;
        }
    }

    /// <summary>
    /// Ritargeting su uno scheletro con posa di riposo diversa: il braccio della
    /// destinazione, diagonale a riposo, deve seguire la direzione della sorgente.
    /// </summary>
    public static int RetargetPoseTest()
    {
        try
        {
            SceneData s = new SceneData();
            s.Bones.Add(new Bone { Name = "Hips" });
            // Destination arm: Shoulder at (0, 1, 0), Elbow at (0.5, 0.5, 0) and Hand at (1, 0,
            // 0), so at rest the upper arm points down at 45 degrees.
            int sh = RigTools.AddBone(s, 0, "Shoulder", new V3(0, 1, 0));
            int el = RigTools.AddBone(s, sh, "Elbow", new V3(0.5, 0.5, 0));
            RigTools.AddBone(s, el, "Hand", new V3(1, 0, 0));
            // Source skeleton with the same four names, identity rest rotations and the arm lying
            // along +X at y = 1.
            AnimIO.SrcSkel src = new AnimIO.SrcSkel {
                Name = new[] { "Hips", "Shoulder", "Elbow", "Hand" },
                Parent = new[] { -1, 0, 1, 2 },
                RestQ = new double[4][],
                RestPos = new[] { new V3(0, 0, 0), new V3(0, 1, 0), new V3(1, 1, 0), new V3(2, 1, 0) }
            };
            for (int i = 0; i < 4; i++) src.RestQ[i] = Rig.QId;
            // Fills world rotations and positions for a frame. Frame 0 is the rest arm, and any
            // other frame turns it −90° about Z, which maps +X to −Y, so each joint sits 1 below
            // the previous one.
            AnimIO.SrcPoseAt pose = delegate(int f, double[][] wq, V3[] wp)
            {
                // Prima chiave: braccio orizzontale; poi ruotato in giu' di un quarto di giro
                double ang = f == 0 ? 0 : -Math.PI / 2;
                double[] q = Rig.QAxis(new V3(0, 0, 1), ang);
                wq[0] = Rig.QId;
                wp[0] = new V3(0, 0, 0);
                wq[1] = q;
                wp[1] = new V3(0, 1, 0);
                wq[2] = q;
                wp[2] = wp[1] + Rig.QRot(q, new V3(1, 0, 0));
                wq[3] = q;
                wp[3] = wp[2] + Rig.QRot(q, new V3(1, 0, 0));
            };
            int named;
            // named reports how many source bones matched the destination, and all four names must
            // match.
            Anim a = AnimIO.RetargetDelta(s, src, pose, 2, 10, "t", out named);
            Check(named == 4, "ossa riconosciute");
            // Applying key 1 must turn the diagonal upper arm so that Shoulder → Elbow points
            // straight down, (0, −1, 0), as in the source.
            AnimUtil.Apply(s, a.Keys[1].P); // un quarto di giro
            // Il braccio deve scendere in verticale come nella sorgente
            double[][] w = Rig.Worlds(s.Bones, true);
            V3 sp = new V3(w[sh][12], w[sh][13], w[sh][14]);
            V3 ep = new V3(w[el][12], w[el][13], w[el][14]);
            V3 dir = (ep - sp).Unit();
            Check(Math.Abs(dir.X) < 1e-3 && dir.Y < -0.999,
                  "il braccio a riposo diagonale scende in verticale come nella sorgente: " + dir.X + "," + dir.Y + "," + dir.Z);

            Console.WriteLine("OK: ritargeting con posa di riposo diversa.");
            return 0;
        }
        catch (Exception e)
        {
            Console.WriteLine("ERRORE prova ritargeting: " + e.Message);
            return 1;
        }
    }

    /// <summary>Lancia tutte le prove in fila e si ferma alla prima che fallisce.</summary>
    public static int Run()
    {
        // The order is fixed, and the first nonzero code is returned at once, so no later test
        // runs after a failure.
        int ar = AnimRigTest();
        if (ar != 0) return ar;
        int rp = RetargetPoseTest();
        if (rp != 0) return rp;
        int pt = PrintTest();
        if (pt != 0) return pt;
        int ad = AnimAdvTest();
        if (ad != 0) return ad;
        int uv = UvToolsTest();
        if (uv != 0) return uv;
        int shp = ShapeTest();
        if (shp != 0) return shp;
        int rt = RigToolsTest();
        if (rt != 0) return rt;
        int mo = ModelOpsTest();
        if (mo != 0) return mo;
        int eo = EditOpsTest();
        if (eo != 0) return eo;
        string path = Path.Combine(Path.GetTempPath(), "nice3d-selftest-" + Guid.NewGuid().ToString("N") + ".n3d");
        try
        {
            SceneData s = new SceneData();
            // A single sphere with position, rotation and scale. After save and reload, its name,
            // X and SX must match within 0.001.
            s.Objects.Add(new SceneObject { Name = "Test", Kind = PrimitiveKind.Sfera, X = 2.5, Y = 1.25, RZ = 0.4, SX = 1.5 });
            SceneIO.Save(path, s);
            SceneData g = SceneIO.Load(path);
            if (g.Objects.Count != 1 || g.Objects[0].Name != "Test" || Math.Abs(g.Objects[0].X - 2.5) > 0.001 || Math.Abs(g.Objects[0].SX - 1.5) > 0.001)
                throw new Exception("Dati non conservati");
            Console.WriteLine("OK: scena creata, salvata e riaperta correttamente.");
            // MeshEditTest has no catch of its own. A failed Check in it reaches the catch below and gives
            // exit code 1, and the temp file is still deleted.
            return MeshEditTest();
        }
        catch (Exception ex)
        {
            // This failure goes to the error stream, while the tests above print to standard
            // output.
            Console.Error.WriteLine("ERRORE: " + ex);
            return 1;
        }
        finally
        {
            try { File.Delete(path); } catch { }
        }
    }
}
