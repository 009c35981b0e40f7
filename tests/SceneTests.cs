using System;
using System.IO;
using Xunit;

public class SceneTests
{
    [Fact]
    public void ProjectKeepsObjectsTexturesReferencesAndLights()
    {
        var sc = new SceneData();
        var cube = new SceneObject { Name = "Cubo", Kind = PrimitiveKind.Cubo, X = 1.5, RY = 0.3, SZ = 2, ColorArgb = -123456, TexId = "t1", Metallic = 0.7 };
        var ball = new SceneObject { Name = "Palla", Kind = PrimitiveKind.Sfera, Seg = 12, Rings = 6, Smooth = 2, Hidden = true };
        EMesh.From(ball).To(ball);
        sc.Objects.Add(cube); sc.Objects.Add(ball);
        sc.Textures.Add(new TexImg { Id = "t1", Data = "QUJD" });
        sc.Textures.Add(new TexImg { Id = "unused", Data = "QUJD" });
        RefImg r = sc.RefFor(2, true); r.Image = "QUJD"; r.Size = 4; r.X = -1; r.Opacity = 0.25;
        sc.Env.Lights[1].Yaw = 77; sc.Env.Lights[2].On = false; sc.Env.BgArgb = -16777216 + 5;
        sc.SetMorph("Sorriso", 0.4);
        string path = Path.Combine(Path.GetTempPath(), "n3d-" + Guid.NewGuid().ToString("N") + ".n3d");
        try
        {
            SceneIO.Save(path, sc);
            SceneData g = SceneIO.Load(path);
            Assert.Equal(2, g.Objects.Count);
            Assert.Equal(cube.Id, g.Objects[0].Id);
            Assert.Equal(1.5, g.Objects[0].X); Assert.Equal(0.3, g.Objects[0].RY); Assert.Equal(2, g.Objects[0].SZ);
            Assert.Equal(-123456, g.Objects[0].ColorArgb); Assert.Equal(0.7, g.Objects[0].Metallic);
            Assert.True(g.Objects[1].Custom && g.Objects[1].Hidden && g.Objects[1].Smooth == 2);
            Assert.Equal(ball.MV.Length, g.Objects[1].MV.Length); Assert.Equal(ball.MF, g.Objects[1].MF);
            for (int i = 0; i < ball.MV.Length; i++) Assert.Equal(ball.MV[i], g.Objects[1].MV[i], 12);
            // Only the texture in use is written, and the scene still holds both.
            Assert.Single(g.Textures); Assert.Equal("QUJD", g.TexById("t1").Data);
            Assert.Equal(2, sc.Textures.Count);
            RefImg gr = g.RefFor(2, false);
            Assert.True(gr != null && gr.Image == "QUJD" && gr.Size == 4 && gr.X == -1 && gr.Opacity == 0.25);
            Assert.Equal(77, g.Env.Lights[1].Yaw); Assert.False(g.Env.Lights[2].On); Assert.Equal(sc.Env.BgArgb, g.Env.BgArgb);
            Assert.Equal(0.4, g.GetMorph("Sorriso"));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void OldSingleReferenceImageMovesToItsPlane()
    {
        string path = Path.Combine(Path.GetTempPath(), "n3d-" + Guid.NewGuid().ToString("N") + ".n3d");
        try
        {
            File.WriteAllText(path, "{\"Format\":\"Nice3D\",\"Objects\":[],\"RefImage\":\"QUJD\",\"RefPlane\":1,\"RefSize\":3,\"Env\":{\"Lights\":[]}}");
            SceneData g = SceneIO.Load(path);
            Assert.Equal("QUJD", g.RefFor(1, false).Image); Assert.Equal(3, g.RefFor(1, false).Size);
            Assert.Null(g.RefImage);
            Assert.Equal(3, g.Env.Lights.Count);
            File.WriteAllText(path, "{\"Format\":\"Altro\",\"Objects\":[]}");
            Assert.Throws<InvalidDataException>(() => SceneIO.Load(path));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void UndoGivesTheEditedObjectBack()
    {
        var sc = new SceneData();
        var o = new SceneObject { Kind = PrimitiveKind.Cubo };
        EMesh.From(o).To(o);
        sc.Objects.Add(o);
        var h = new History();
        h.Push(sc);
        double x0 = o.MV[0];
        o.MV[0] += 1; o.X = 5;
        SceneData u = h.Undo(sc);
        Assert.Equal(o.Id, u.Objects[0].Id);
        Assert.Equal(x0, u.Objects[0].MV[0]); Assert.Equal(0, u.Objects[0].X);
        SceneData r = h.Redo(u);
        Assert.Equal(x0 + 1, r.Objects[0].MV[0]); Assert.Equal(5, r.Objects[0].X);
        Assert.False(h.CanRedo);
    }
}
