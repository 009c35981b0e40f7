using System;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class ControlsTests
{
    static T Field<T>(MainForm f, string name)
    {
        return (T)typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(f);
    }

    static void Pump(int ms)
    {
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(5); }
    }

    [Fact]
    public void SceneListScrollsWithItsBarAndPicksObjects()
    {
        var f = ProgramRunner.Window();
        try
        {
            f.Show(); Application.DoEvents();
            var run = typeof(MainForm).GetMethod("RunCommand", BindingFlags.Instance | BindingFlags.NonPublic);
            for (int i = 0; i < 29; i++) run.Invoke(f, new object[] { "add cubo" });
            var scene = Field<SceneData>(f, "scene");
            var tree = Field<SlimListBox>(f, "tree");
            var bar = Field<SlimVScroll>(f, "treeScroll");
            var view = Field<Viewport3D>(f, "view");
            Pump(200);
            // Every object has its row, and the list followed the last one added, with the bar beside
            // it (the bar stops where the last row ends, inside the list's last, partly shown row).
            Assert.Equal(scene.Objects.Count, tree.Items.Count);
            Assert.True(bar.Visible && tree.TopIndex > 0);
            Assert.InRange(tree.TopIndex * tree.ItemHeight - bar.Value, 0, tree.ItemHeight - 1);
            // The bar moves the list: 0 px shows the first row, 110 px (5 rows of 22) the sixth.
            bar.ScrollBy(-bar.Value);
            Assert.Equal(0, tree.TopIndex);
            bar.ScrollBy(5 * tree.ItemHeight);
            Assert.Equal(5, tree.TopIndex);
            // The list scrolled another way brings the bar along.
            tree.TopIndex = 10;
            Pump(300);
            Assert.Equal(10 * tree.ItemHeight, bar.Value);
            // Choosing a row selects its object.
            tree.ClearSelected(); tree.SetSelected(3, true);
            Assert.Same(scene.Objects[3], view.Selected);
            // Ctrl+clic su una riga piu' in alto: l'ultima scelta diventa l'oggetto attivo, che la sottrazione tiene
            tree.SetSelected(1, true);
            Assert.Same(scene.Objects[1], view.Selected);
        }
        finally { f.Dispose(); }
    }
}
