/*
 * Checks scene saving and loading through SceneIO directly, with no running window. Saving writes
 * only the textures that some object refers to, and leaves the in-memory list untouched. Loading
 * moves the older single reference-image fields onto their plane's reference and refuses a file
 * whose "Format" is different.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

public class SceneTests
{
    [Fact]
    public void SaveLeavesOutUnusedTexturesAndTheSceneKeepsThem()
    {
        var sc = new SceneData();
        sc.Objects.Add(new SceneObject { Kind = PrimitiveKind.Cubo, TexId = "t1", NormalTexId = "n1" });
        foreach (string id in new[] { "t1", "n1", "unused" }) sc.Textures.Add(new TexImg { Id = id, Data = "QUJD" });
        string path = Path.Combine(Path.GetTempPath(), "n3d-" + Guid.NewGuid().ToString("N") + ".n3d");
        try
        {
            SceneIO.Save(path, sc);
            Assert.Equal(new[] { "t1", "n1" }, SceneIO.Load(path).Textures.Select(t => t.Id).ToArray());
            // The in-memory scene still has all three textures, including the unreferenced
            // "unused".
            Assert.Equal(3, sc.Textures.Count);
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
            // RefPlane 1 in the file becomes the reference returned by RefFor(1, false), and the
            // old RefImage field is cleared.
            Assert.Equal("QUJD", g.RefFor(1, false).Image); Assert.Equal(3, g.RefFor(1, false).Size);
            Assert.Null(g.RefImage);
            // The file's empty light list comes back as three lights.
            Assert.Equal(3, g.Env.Lights.Count);
            File.WriteAllText(path, "{\"Format\":\"Altro\",\"Objects\":[]}");
            Assert.Throws<InvalidDataException>(() => SceneIO.Load(path));
        }
        finally { File.Delete(path); }
    }
}
