/*
 * Builds a Viewport3D in memory around one object, enters edit mode and drives it with simulated
 * mouse drags. Results are checked on the object's MV coordinate array or on the view's private
 * point selection, read by reflection. Edit fixes the view at 800×600 looking at the origin from
 * distance 4. Drag points come from the view's own projection through Scr, not from fixed pixels.
 * Expected point sets are computed from the coordinates with Where, so the tests follow whatever
 * point order the mesh has. The last test instead builds the main window and calls its private
 * command and state methods.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// Selection areas, sculpt and paint brushes of the viewport, driven with its simulated mouse.
/// </summary>
public class ViewportTests
{
    // A figure in edit mode, seen in an 800×600 orthographic view of the given name.
    static Viewport3D Edit(SceneObject o, string viewName)
    {
        // The object goes through EMesh and back before the view opens it for editing.
        EMesh.From(o).To(o);
        var sc = new SceneData();
        sc.Objects.Add(o);
        var v = new Viewport3D { Dock = DockStyle.None, Size = new Size(800, 600), Scene = sc };
        v.Selected = o;
        // If BeginEdit returns false, the drags would act in object mode, so the test stops here.
        Assert.True(v.BeginEdit());
        // The view name is set before LookAt, and LookAt centres on the origin at distance 4.
        v.SetView(viewName);
        v.LookAt(new V3(0, 0, 0), 4);
        return v;
    }

    /// <summary>
    /// MV is a flat x,y,z array: point i sits at indices 3i, 3i+1 and 3i+2.
    /// </summary>
    static V3 P(SceneObject o, int i) { return new V3(o.MV[i * 3], o.MV[i * 3 + 1], o.MV[i * 3 + 2]); }

    static Point Scr(Viewport3D v, SceneObject o, V3 local)
    {
        PointF q;
        // The local point is moved to world space by the object's transform before projection. A
        // failed projection stops the test rather than dragging to a meaningless pixel.
        Assert.True(v.ProjectPoint(Meshes.Transform(local, o), out q));
        return Point.Round(q);
    }

    /// <summary>
    /// The first point is the press, the rest are moves, and the release repeats the last point. A
    /// one-point path is a click, or a single dab for brushes.
    /// </summary>
    static void Drag(Viewport3D v, params Point[] path)
    {
        v.SimMouse("down", path[0].X, path[0].Y, MouseButtons.Left, 0);
        foreach (Point p in path.Skip(1)) v.SimMouse("move", p.X, p.Y, MouseButtons.Left, 0);
        Point e = path[path.Length - 1];
        v.SimMouse("up", e.X, e.Y, MouseButtons.Left, 0);
    }

    static HashSet<int> Chosen(Viewport3D v)
    {
        // The private field is looked up by the name "selV", so renaming it breaks every selection
        // test.
        return (HashSet<int>)typeof(Viewport3D).GetField("selV", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(v);
    }

    static SceneObject Plane() { return new SceneObject { Kind = PrimitiveKind.Piano, Sub = 4 }; }

    // The points whose coordinates pass the test.
    static HashSet<int> Where(SceneObject o, Func<V3, bool> inside)
    {
        return new HashSet<int>(Enumerable.Range(0, o.MV.Length / 3).Where(i => inside(P(o, i))));
    }

    [Fact]
    public void RectangleSelectsJustThePointsInside()
    {
        SceneObject o = Plane();
        Viewport3D v = Edit(o, "Alto");
        // In the "Alto" view X and Z map to the screen. The rectangle runs from the first to the
        // last drag point, and the first point lies outside the plane.
        Drag(v, Scr(v, o, new V3(-1.3, 0, -1.3)), Scr(v, o, new V3(-0.4, 0, -0.4)), Scr(v, o, new V3(0.25, 0, 0.25)));
        HashSet<int> want = Where(o, p => p.X < 0.1 && p.Z < 0.1);
        // Pinning the count keeps the equality below from passing on a wrong expected set.
        Assert.Equal(9, want.Count);
        Assert.Equal(want, Chosen(v));
    }

    [Fact]
    public void LassoSelectsJustThePointsInside()
    {
        SceneObject o = Plane();
        Viewport3D v = Edit(o, "Alto");
        v.SelectStyle = SelStyle.Lasso;
        // The path visits the diamond's four tips and ends near the first one, closing the loop.
        Drag(v, Scr(v, o, new V3(0.75, 0, 0)), Scr(v, o, new V3(0, 0, 0.75)), Scr(v, o, new V3(-0.75, 0, 0)),
             Scr(v, o, new V3(0, 0, -0.75)), Scr(v, o, new V3(0.7, 0, -0.05)));
        // A diamond: the centre and its four neighbours, not the diagonal ones.
        HashSet<int> want = Where(o, p => Math.Abs(p.X) + Math.Abs(p.Z) < 0.6);
        Assert.Equal(5, want.Count);
        Assert.Equal(want, Chosen(v));
    }

    [Fact]
    public void ScaleByMovesChosenPointsAwayFromTheirCentre()
    {
        var o = new SceneObject { Kind = PrimitiveKind.Cubo };
        Viewport3D v = Edit(o, "Fronte");
        int n = o.MV.Length / 3;
        var chosen = new[] { 0, 1, 2 };
        V3[] before = Enumerable.Range(0, n).Select(i => P(o, i)).ToArray();
        // Scaling is about the mean of the three chosen points: each chosen point goes to c + (p −
        // c)·1.1, and all others stay put.
        V3 c = (before[0] + before[1] + before[2]) / 3;
        v.SelectVertices(chosen);
        v.EditScaleBy(1.1);
        for (int i = 0; i < n; i++)
        {
            V3 want = chosen.Contains(i) ? c + (before[i] - c) * 1.1 : before[i];
            Assert.True((P(o, i) - want).Length < 1e-9, "punto " + i);
        }
    }

    [Fact]
    public void InflatePushesOutThePointsUnderTheBrushButNotMaskedOnes()
    {
        var o = new SceneObject { Kind = PrimitiveKind.Sfera, Seg = 16, Rings = 8 };
        Viewport3D v = Edit(o, "Fronte");
        int n = o.MV.Length / 3;
        V3[] before = Enumerable.Range(0, n).Select(i => P(o, i)).ToArray();
        // The front point nearest the view's centre gets a full mask with a small flat brush.
        int masked = Enumerable.Range(0, n).OrderBy(i => (before[i] - new V3(0, 0, 1)).Length).First();
        Point c = Scr(v, o, before[masked]);
        // A flat, strong, 8-pixel mask brush covers only the point under it.
        v.BrushFalloff = 2; v.BrushStrength = 1; v.BrushRadius = 8;
        v.SetBrush(BrushKind.Mask);
        Drag(v, c);
        v.SetBrush(BrushKind.Inflate);
        // With a 100-pixel radius, the checks below leave a band from 98 to 102 pixels unchecked,
        // to allow for rounding to whole pixels. Back-facing points (Z < −0.1) must not move, and
        // points near Z = 0 are not checked.
        v.BrushStrength = 0.5; v.BrushRadius = 100;
        Drag(v, c);
        int grown = 0;
        for (int i = 0; i < n; i++)
        {
            Point s = Scr(v, o, before[i]);
            double d = Math.Sqrt((s.X - c.X) * (s.X - c.X) + (s.Y - c.Y) * (s.Y - c.Y));
            double moved = (P(o, i) - before[i]).Length;
            if (i == masked || d > 102 || before[i].Z < -0.1) Assert.True(moved < 1e-12, "punto " + i + " mosso");
            else if (d < 98 && before[i].Z > 0.1) { Assert.True(P(o, i).Length > before[i].Length + 1e-4, "punto " + i + " non gonfiato"); grown++; }
        }
        Assert.True(grown >= 4);
    }

    [Fact]
    public void SmoothLowersASpike()
    {
        SceneObject o = Plane();
        Viewport3D v = Edit(o, "Alto");
        // The plane's centre point is raised to Y = 1 to make a spike.
        int mid = Enumerable.Range(0, o.MV.Length / 3).First(i => P(o, i).Length < 1e-9);
        o.MV[mid * 3 + 1] = 1;
        v.SetBrush(BrushKind.Smooth);
        v.BrushRadius = 60;
        Point c = Scr(v, o, P(o, mid));
        // A short back-and-forth drag of 4 pixels keeps the smooth brush on the spike for several
        // steps.
        Drag(v, c, new Point(c.X + 4, c.Y), c);
        Assert.True(o.MV[mid * 3 + 1] < 0.9, "punta a " + o.MV[mid * 3 + 1]);
    }

    [Fact]
    public void PaintColoursTheTextureUnderTheBrush()
    {
        var o = new SceneObject { Kind = PrimitiveKind.Piano, Sub = 2 };
        Viewport3D v = Edit(o, "Alto");
        // Painting needs UVs, so a box projection comes first. No texture exists yet.
        v.UvBox();
        Assert.Null(o.TexId);
        v.SetBrush(BrushKind.Paint);
        v.PaintColor = Color.FromArgb(0, 255, 0); v.PaintSize = 10; v.BrushStrength = 1;
        Drag(v, Scr(v, o, new V3(0.3, 0, 0.3)));
        // A texture of the figure's colour was made, and only the dab took the paint colour.
        Assert.NotNull(o.TexId);
        using (Bitmap b = Viewport3D.DecodeRef(v.Scene.TexById(o.TexId).Data))
        {
            int green = 0, other = 0;
            for (int y = 0; y < b.Height; y++)
                for (int x = 0; x < b.Width; x++)
                {
                    // Pixels are compared as ARGB integers. Any pixel that is neither pure green
                    // nor the object's colour made opaque counts as "other", such as blended
                    // pixels at the edge of the dab.
                    int c = b.GetPixel(x, y).ToArgb();
                    if (c == Color.FromArgb(0, 255, 0).ToArgb()) green++;
                    else if (c != Color.FromArgb(255, Color.FromArgb(o.ColorArgb)).ToArgb()) other++;
                }
            // The core is within hardness 0.5 of the 10 px radius: about 78 pixels.
            Assert.InRange(green, 50, 120);
            // Some blended edge pixels must exist, but no more than 400, so that no paint spreads
            // beyond the dab.
            Assert.InRange(other, 1, 400);
        }
    }

    [Fact]
    public void StateCountsTheEditSelection()
    {
        // The main window is built in this process. It is shown and its events pumped so the
        // controls get real sizes before commands run.
        var f = ProgramRunner.Window();
        try
        {
            f.Show(); Application.DoEvents();
            // RunCommand and StateJson are private and are reached by reflection.
            Func<string, string> run = s => (string)typeof(MainForm).GetMethod("RunCommand", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(f, new object[] { s });
            Func<string> state = () => (string)new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(
                (string)typeof(MainForm).GetMethod("StateJson", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(f, null))["selezione_modifica"];
            Assert.StartsWith("ok", run("add cubo"));
            Assert.StartsWith("ok", run("edit on"));
            Assert.Equal("0 punti", state());
            Assert.StartsWith("ok", run("selverts 0,1,2"));
            Assert.Equal("3 punti", state());
            // A rectangle dragged over the whole view with the remote mouse takes all eight corners.
            var view = (Control)typeof(MainForm).GetField("view", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(f);
            // A 4-pixel inset keeps the drag corners inside the view.
            string end = (view.Width - 4) + " " + (view.Height - 4);
            run("mouse down 4 4"); run("mouse move 200 200"); run("mouse move " + end); run("mouse up " + end);
            Assert.Equal("8 punti", state());
        }
        finally { f.Dispose(); }
    }
}
