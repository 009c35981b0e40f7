/*
 * Builds the main window inside the test process and drives it like a user would, through its
 * private RunCommand, its bar controls, its key handler and, in one test, real keystrokes sent by
 * xdotool. Win owns one window per test and wraps command lines, mouse drags, key presses and the
 * projection of mesh points to screen pixels. Each test starts with "new" so it does not depend on
 * scene state left by another test. Mesh points are read straight from the object's flat MV array
 * and looked up by position, which keeps the tests independent of vertex numbering.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// Mesh editing, expressions and UV (jobs 9, 11, 12), with what primitives, object tools and the
/// sculpt bar (3, 4, 10) still lacked: the main window built in this process, driven by its remote
/// commands, its bar controls and its simulated mouse and keys.
/// </summary>
public class EditJobsTests
{
    /// <summary>
    /// Reads a private instance field by name through reflection; a wrong name makes GetField
    /// return null and the call fails with NullReferenceException.
    /// </summary>
    static T Get<T>(object x, string n) { return (T)x.GetType().GetField(n, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(x); }

    sealed class Win : IDisposable
    {
        public readonly MainForm F = ProgramRunner.Window();
        public readonly Viewport3D View;
        /// <summary>
        /// The form is shown and its messages pumped before the viewport field is read, so controls
        /// have handles and sizes when commands project points.
        /// </summary>
        public Win() { F.Show(); Application.DoEvents(); View = Get<Viewport3D>(F, "view"); }
        /// <summary>Runs the commands of a line as /cmd does; every one but the last must answer ok.</summary>
        public string Run(string line)
        {
            // Select is materialised with ToArray, so every command of the line runs before any
            // reply is checked; a failing early command does not stop the later ones.
            string[] r = line.Split(';').Select(c => (string)typeof(MainForm).GetMethod("RunCommand", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(F, new object[] { c.Trim() })).ToArray();
            for (int i = 0; i < r.Length - 1; i++) Assert.StartsWith("ok", r[i]);
            return r[r.Length - 1];
        }
        public Point Scr(SceneObject o, int i)
        {
            PointF q;
            // The vertex is moved into world space with the object's transform before projecting;
            // the assert fails if the point falls outside the view.
            Assert.True(View.ProjectPoint(Meshes.Transform(P(o, i), o), out q));
            return Point.Round(q);
        }
        /// <summary>
        /// Presses at a, moves to the integer midpoint, then to b, and releases there; for
        /// a=(100,50) and b=(160,50) the middle move goes to (130,50).
        /// </summary>
        public void Drag(Point a, Point b) { Run("mouse down " + a.X + " " + a.Y + "; mouse move " + (a.X + b.X) / 2 + " " + (a.Y + b.Y) / 2 + "; mouse move " + b.X + " " + b.Y + "; mouse up " + b.X + " " + b.Y); }
        /// <summary>
        /// Calls the form's private key handler with the form as sender after focusing the
        /// viewport, as a key pressed in the 3D view would arrive.
        /// </summary>
        public void Key(Keys k) { View.Focus(); typeof(MainForm).GetMethod("OnKeys", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(F, new object[] { F, new KeyEventArgs(k) }); }
        public void Dispose() { F.Dispose(); }
    }

    /// <summary>
    /// MV holds x, y and z of each point in turn, so point i starts at index 3i.
    /// </summary>
    static V3 P(SceneObject o, int i) { return new V3(o.MV[i * 3], o.MV[i * 3 + 1], o.MV[i * 3 + 2]); }
    /// <summary>
    /// Index of the first point within 1e-6 of the given position; First throws
    /// InvalidOperationException when no point is there.
    /// </summary>
    static int At(SceneObject o, double x, double y, double z) { return Enumerable.Range(0, o.MV.Length / 3).First(i => (P(o, i) - new V3(x, y, z)).Length < 1e-6); }

    // A plane of sub × sub faces (side 2) alone in the scene, in edit mode, seen from above.
    static SceneObject Plane(Win w, int sub)
    {
        // The default Cubo is deleted so only the plane is left; "Piano 1" is quoted because of
        // its space. With side 2 and sub 4 the points sit every 0.5 from -1 to 1 in x and z, with
        // y 0.
        w.Run("new; add piano; select Cubo; delete; select \"Piano 1\"; shape 3 1 " + sub + "; move 0 0 0; edit on; view alto; lookat 0 0 0 4");
        return w.View.Selected;
    }

    [Fact]
    public void EditBarOperationsChangeTheMeshAndUndoGivesItBack()
    {
        using (var w = new Win())
        {
            // The cube starts with 6 faces; deleting two leaves 4 and an open hole.
            w.Run("new; edit on; elem face; selfaces 0,1; delete");
            Assert.Equal(4, Meshes.For(w.View.Selected).F.Length);
            // Bridging the hole's two edge loops adds 4 faces, giving 8.
            Assert.Equal("ok Ponte creato (4 facce)", w.Run("elem vertex; selall; bridge"));
            Assert.Equal(8, Meshes.For(w.View.Selected).F.Length);
            Assert.StartsWith("ok Parte separata", w.Run("elem face; selfaces 0; separate"));
            // Separating face 0 moves it into a new object: 7 faces stay, 1 goes.
            Assert.Equal(new[] { 7, 1 }, w.View.Scene.Objects.Select(o => Meshes.For(o).F.Length).ToArray());
            w.Run("undo");
            Assert.Equal(new[] { 8 }, w.View.Scene.Objects.Select(o => Meshes.For(o).F.Length).ToArray());
            // senza facce scelte «Duplica» non incolla le facce copiate prima
            w.Run("elem face; selfaces 0; copy; elem vertex; selverts 0");
            Assert.Equal("ok Copia: scegli delle facce.", w.Run("duppart"));
            Assert.Equal(8, Meshes.For(w.View.Selected).F.Length);
        }
    }

    [Fact]
    public void DraggedPointMovesItsMirrorAndPullsItsNeighbours()
    {
        using (var w = new Win())
        {
            SceneObject o = Plane(w, 4);
            // Simmetria X, modifica proporzionale lineare con raggio 30% della diagonale (0.85)
            Get<CheckBox[]>(w.F, "symChk")[0].Checked = true;
            Get<CheckBox>(w.F, "propChk").Checked = true;
            Get<NumericUpDown>(w.F, "propNum").Value = 30;
            Get<ComboBox>(w.F, "propFall").SelectedIndex = 1;
            // With sub 4: a at x 0.5, its mirror m at -0.5, nb 0.5 from a, mid on the symmetry
            // plane, far at distance sqrt(0.25+1) ≈ 1.12 from a, beyond the 0.85 radius.
            int a = At(o, 0.5, 0, 0), m = At(o, -0.5, 0, 0), nb = At(o, 1, 0, 0), mid = At(o, 0, 0, 0), far = At(o, 1, 0, 1);
            V3[] before = Enumerable.Range(0, o.MV.Length / 3).Select(i => P(o, i)).ToArray();
            w.Run("selverts " + a);
            Point s = w.Scr(o, a);
            w.Drag(s, new Point(s.X + 60, s.Y));
            double d = P(o, a).X - 0.5;
            Assert.True(Math.Abs(d) > 0.1, "spostato di " + d);
            // The mirror point moves by exactly the opposite x offset.
            Assert.True((P(o, m) - new V3(-0.5 - d, 0, 0)).Length < 1e-9);
            // Ratio of the neighbour's move to a's; with the linear falloff it is 1 - 0.5/0.85 ≈
            // 0.41, inside the asserted 0.3 to 0.5.
            double f = (P(o, nb).X - 1) / d;
            Assert.InRange(f, 0.3, 0.5);
            // il punto sul piano di simmetria ci resta; quello oltre il raggio non si muove
            Assert.Equal(0, P(o, mid).X, 9);
            Assert.True((P(o, far) - before[far]).Length < 1e-12);
        }
    }

    [Fact]
    public void ExpressionIsSavedDosedRenamedResetAndDeleted()
    {
        using (var w = new Win())
        {
            w.Run("new; edit on");
            SceneObject o = w.View.Selected;
            // MV is changed in place, so the base positions are copied before any edit.
            double[] bas = (double[])o.MV.Clone();
            // Points above y 0, the cube's top face.
            int[] top = Enumerable.Range(0, bas.Length / 3).Where(i => bas[i * 3 + 1] > 0).ToArray();
            Assert.StartsWith("ok Forma «Su»", w.Run("morph new Su"));
            w.Run("selverts " + string.Join(",", top) + "; grow");
            double[] edited = (double[])o.MV.Clone();
            Assert.Equal("ok Forma «Su» salvata: la dosi con il valore (0-100%). · forme: Su 0%", w.Run("morph save"));
            // Saving returns the mesh to its base and stores the change as a shape dosed at 0%.
            Assert.Equal(bas, o.MV);
            Assert.EndsWith("forme: Su 50%", w.Run("morph value Su 50"));
            // At 50% each coordinate lies midway between base and edited; a coordinate going from
            // 1 to 1.5 reads 1.25.
            for (int i = 0; i < bas.Length; i++) Assert.Equal((bas[i] + edited[i]) / 2, o.MV[i], 5);
            Assert.EndsWith("forme: Giu 50%", w.Run("morph rename Su Giu"));
            // col nome nuovo la forma muove ancora la figura
            w.Run("morph value Giu 100");
            for (int i = 0; i < bas.Length; i++) Assert.Equal(edited[i], o.MV[i], 5);
            Assert.EndsWith("forme: Giu 0%", w.Run("morph reset"));
            Assert.Equal(bas, o.MV);
            Assert.EndsWith("forme: nessuna", w.Run("morph delete Giu"));
            Assert.Equal("ERRORE: forma non trovata: Giu", w.Run("morph value Giu 10"));
            // Undo brings back the deleted shape at 0%.
            Assert.EndsWith("forme: Giu 0%", w.Run("undo; morph"));
            // «Applica posa» con una forma dosata sulla figura con scheletro: la figura resta com'è,
            // anche dopo che la pelle si ricalcola
            w.Run("new; rig on"); w.Run("humanoid"); w.Run("autoweights");
            w.Run("rig off; edit on; morph new Su; selverts " + string.Join(",", top) + "; grow; morph save; morph value Su 100; edit off; rig on");
            // Positions with the shape at 100% under the rig, taken before the pose is applied.
            double[] dosed = (double[])w.View.Selected.MV.Clone();
            Get<FlowLayoutPanel>(w.F, "top").Controls.OfType<IconButton>().First(b => b.Text == "Applica posa").PerformClick();
            // Dosing the shape at 100% again after applying the pose must leave every point where
            // it was.
            w.Run("rig off; edit on; morph value Su 100");
            for (int i = 0; i < dosed.Length; i++) Assert.Equal(dosed[i], w.View.Selected.MV[i], 9);
        }
    }

    [Fact]
    public void ExpressionWithoutChangeOrWithOtherPointsIsNotSaved()
    {
        using (var w = new Win())
        {
            w.Run("new; edit on");
            SceneObject o = w.View.Selected;
            // Saving right after Nuova forma finds no difference, so no shape is kept.
            Assert.Equal("ok Nessuna differenza: la forma non e' stata salvata. · forme: nessuna", w.Run("morph new A; morph save"));
            // la forma in corso e' chiusa: un secondo salvataggio non ha niente da salvare
            Assert.StartsWith("ok Salva forma: prima premi «Nuova forma»", w.Run("morph save"));
            double[] bas = (double[])o.MV.Clone();
            // Cancelling drops the edit in progress and puts the points back.
            Assert.StartsWith("ok Forma annullata", w.Run("morph new B; selverts 0,1; grow; morph cancel"));
            Assert.Equal(bas, o.MV);
            // Subdividing changes the number of points, so the shape cannot be saved and
            // MorphNames stays null.
            Assert.StartsWith("ok Forma non salvata: durante la modifica sono cambiati i punti", w.Run("morph new C; subdivide; morph save"));
            Assert.Null(o.MorphNames);
        }
    }

    [Fact]
    public void UvProjectionsSeamsAndEditorWorkOnTheChosenObject()
    {
        using (var w = new Win())
        {
            w.Run("new; edit on; uveditor");
            var uv = Get<UvForm>(w.F, "uvForm");
            Label info = Get<Label>(uv, "info");
            Assert.Equal("L'oggetto non ha UV: usa uno srotolamento nella scheda UV.", info.Text);
            SceneObject o = w.View.Selected;
            Assert.Null(o.MUV);
            w.Run("uvbox");
            // l'editor aperto si ricarica da solo
            Assert.Equal("Cubo: 6 facce", info.Text);
            // A cube has 12 edges; all become seams.
            Assert.Equal("ok 12 spigoli segnati come cucitura (in rosso)", w.Run("elem edge; selall; seam"));
            // Cutting all 12 edges leaves each of the 6 faces as its own island.
            Assert.Equal("ok Srotolato in 6 isole (seguendo le cuciture): apri l'editor UV per vederle", w.Run("uvunwrap"));
            // FUV is flattened into u, v pairs of every face corner, u at even indices and v at
            // odd.
            double[] before = EMesh.From(o).FUV.SelectMany(a => a).ToArray();
            var mirror = uv.Controls.OfType<FlowLayoutPanel>().SelectMany(p => p.Controls.OfType<Button>()).First(b => b.Text == "Specchia U");
            mirror.PerformClick();
            double[] after = EMesh.From(o).FUV.SelectMany(a => a).ToArray();
            // specchiate attorno al loro centro: u + u' costante, v uguale
            double sum = before[0] + after[0];
            // Every u plus its mirrored u' must equal the sum of the first pair, while every v is
            // unchanged.
            for (int i = 0; i < before.Length; i += 2) { Assert.Equal(sum, before[i] + after[i], 9); Assert.Equal(before[i + 1], after[i + 1], 9); }
            w.Run("undo");
            // The selected object is read again after undo, because the scene may hold a restored
            // object rather than o.
            Assert.Equal(before, EMesh.From(w.View.Selected).FUV.SelectMany(a => a).ToArray());
            // l'editor aperto segue l'oggetto tornato indietro: la sua modifica resta nella scena
            mirror.PerformClick();
            Assert.Equal(after, EMesh.From(w.View.Selected).FUV.SelectMany(a => a).ToArray());
            Assert.Equal("ok Cuciture tolte", w.Run("clearseams"));
            Assert.Empty(w.View.SeamSet(w.View.Selected));
        }
    }

    [Fact]
    public void ShapeNumbersRebuildThePrimitiveAndResetGivesItBack()
    {
        using (var w = new Win())
        {
            // 6 segments × 2 rings give 12 side faces, plus 2 caps, 14 in all.
            Assert.Equal("ok segmenti 6 anelli 2 suddivisioni 1", w.Run("new; add cilindro; shape 6 2 1"));
            Assert.Equal(6 * 2 + 2, Meshes.For(w.View.Selected).F.Length);
            w.Run("add sfera; shape 8 4 1");
            // 8 segments × 4 rings give 32 faces.
            Assert.Equal(8 * 4, Meshes.For(w.View.Selected).F.Length);
            Assert.StartsWith("ERRORE: Questo oggetto ha ancora la forma originale", w.Run("resetshape"));
            // Subdividing changes the shape, so resetshape then rebuilds the 32-face sphere.
            w.Run("edit on; subdivide; edit off; resetshape");
            Assert.Equal(8 * 4, Meshes.For(w.View.Selected).F.Length);
        }
    }

    [Fact]
    public void ToolKeysHideIsolateShowAllAndFrame()
    {
        using (var w = new Win())
        {
            w.Run("new; add sfera; move 3 0 0");
            SceneObject cube = w.View.Scene.Objects[0], ball = w.View.Selected;
            // E, R and W pick Rotate, Scale and Move; Q is expected to leave the mode at Move.
            foreach (var kv in new[] { Keys.E, Keys.R, Keys.W, Keys.Q }.Zip(new[] { ToolMode.Rotate, ToolMode.Scale, ToolMode.Move, ToolMode.Move }, Tuple.Create))
            { w.Key(kv.Item1); Assert.Equal(kv.Item2, w.View.Mode); }
            // Shift+H hides everything but the selection, Alt+H shows all again, and H alone hides
            // the selection.
            w.Key(Keys.H | Keys.Shift);
            Assert.True(cube.Hidden); Assert.False(ball.Hidden);
            w.Key(Keys.H | Keys.Alt);
            Assert.False(cube.Hidden);
            w.Key(Keys.F);
            // The first word of the reply is dropped and the two numbers after it are screen x and
            // y; after F they must be within 1 pixel of the viewport centre.
            double[] c = w.Run("project").Split(' ').Skip(1).Select(double.Parse).ToArray();
            Assert.InRange(c[0], w.View.Width / 2 - 1, w.View.Width / 2 + 1); Assert.InRange(c[1], w.View.Height / 2 - 1, w.View.Height / 2 + 1);
            w.Key(Keys.H);
            Assert.True(ball.Hidden);
        }
    }

    [Fact]
    public void FalloffChoicesGiveSmoothLinearAndFlatBrushesInTheirOrder()
    {
        using (var w = new Win())
        {
            // With sub 8 the points are 0.25 apart, giving many samples across the brush.
            SceneObject o = Plane(w, 8);
            ComboBox fall = Get<ComboBox>(w.F, "fallCombo");
            Assert.Equal(new[] { "Morbida", "Lineare", "Piatta" }, fall.Items.Cast<string>().ToArray());
            // Smooth, linear and flat curves in the combo's order; at t 0.5 they give 0.5, 0.5 and
            // 1.
            Func<double, double>[] curve = { t => 1 - t * t * (3 - 2 * t), t => 1 - t, t => 1 };
            Point c = w.Scr(o, At(o, 0, 0, 0));
            for (int k = 0; k < 3; k++)
            {
                // una sola pennellata di maschera a metà forza: la maschera di ogni punto è metà della curva
                fall.SelectedIndex = k;
                // A single click at the centre point with the mask brush; the test reads 100 as a
                // radius in pixels and 50 as half strength.
                w.Run("maskclear; brush mask 100 50; mouse down " + c.X + " " + c.Y + "; mouse up " + c.X + " " + c.Y);
                // MaskOf is private, so it is called through reflection.
                float[] m = (float[])typeof(Viewport3D).GetMethod("MaskOf", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(w.View, new object[] { o });
                for (int i = 0; i < m.Length; i++)
                {
                    Point s = w.Scr(o, i);
                    // Screen distance from the click, divided by 100, so 1 means the brush's edge.
                    double d = Math.Sqrt((s.X - c.X) * (s.X - c.X) + (s.Y - c.Y) * (s.Y - c.Y)) / 100;
                    // Points within 0.02 of the edge are skipped, since whole-pixel rounding can
                    // put them either side; inside, the mask must be half the curve, outside, 0.
                    if (Math.Abs(d - 1) > 0.02) Assert.True(Math.Abs(m[i] - (d < 1 ? curve[k](d) / 2 : 0)) < 0.02, fall.Text + ": punto " + i + " a " + d + " ha " + m[i]);
                }
            }
        }
    }

    [Fact]
    public void KeysTypedInNumberFieldsAndOnTheKeyStripStayThere()
    {
        using (var w = new Win())
        {
            // tasti veri sullo schermo (xdotool): un clic sul campo, poi i tasti; prima li vede la finestra (KeyPreview)
            w.F.Location = Point.Empty; Application.DoEvents();
            Action<string> xdo = a => ProgramRunner.Xdo(w.F, a);
            Action<Control, string> type = (c, keys) =>
            {
                // The click lands left of centre, away from the spin buttons at a NumericUpDown's
                // right edge.
                Point q = c.PointToScreen(new Point(c.Width / 3, c.Height / 2));
                // After the click the script waits 0.3 s and then sends the keys 100 ms apart;
                // with null keys only the click is sent.
                xdo("mousemove " + q.X + " " + q.Y + " click 1 sleep 0.3" + (keys == null ? "" : " key --delay 100 " + keys));
            };
            w.Run("new; add sfera");
            type(Get<NumericUpDown>(w.F, "segBox"), "ctrl+a Delete 8 Tab");
            // Delete and 8 stayed in the field: both objects remain, edit mode is off, and the
            // sphere has 8 segments.
            Assert.Equal(2, w.View.Scene.Objects.Count);
            Assert.False(w.View.EditMode);
            Assert.Equal(8, w.View.Selected.Seg);
            // Raggio % (Seleziona > Proporzionale) in modifica forma: 1 2 Canc Tab restano nel campo
            w.Run("new; add cubo; edit on; elem face; selfaces 0");
            type(Get<NumericUpDown>(w.F, "propNum"), "ctrl+a 1 2 Delete Tab");
            // Delete in the radius field neither removed the chosen face nor left edit mode, and
            // 12 went into the value.
            Assert.True(w.View.EditMode);
            Assert.Equal("1 faccia", w.View.SelSummary());
            Assert.Equal(12, w.View.PropPct);
            w.Run("new; rig on; humanoid");
            w.Run("anim on; aframe 1; akey; aframe 5; akey; aframe 9; akey");
            foreach (Control c in new Control[] { Get<NumericUpDown[]>(w.F, "rigNums")[3], Get<NumericUpDown>(w.F, "animFps"), Get<NumericUpDown>(w.F, "animLen") })
                type(c, "Delete Tab");
            // Delete in the three rig and animation fields removed no object and kept rig mode on.
            Assert.Single(w.View.Scene.Objects);
            Assert.True(w.View.RigMode);
            // la striscia delle chiavi scelta con un clic, poi Canc nel fotogramma 5
            type(Get<Control>(w.F, "animStrip"), null);
            w.Run("aframe 5"); xdo("key Delete");
            // The click gave the key strip focus, so Delete removed the key at frame 5, leaving 1
            // and 9.
            Assert.EndsWith("chiavi: 1 9 | pose salvate: 0", w.Run("animstate"));
            w.Run("anim off; rig off; edit on; elem face; selfaces 0");
            w.View.Focus(); xdo("key ctrl+i");
            Assert.Equal("5 facce", w.View.SelSummary());
        }
    }
}
