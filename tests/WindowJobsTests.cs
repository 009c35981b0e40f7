/*
 * Exercises main-window jobs in two ways. The remote runner's Cmd and State are used where a
 * command reaches the job. Otherwise a MainForm is built here and its private fields and
 * RunCommand are reached by reflection. Modal file dialogs are answered by AnswerFileDialog, which
 * arms a timer before the click that opens the dialog. The timer ticks inside the dialog's own
 * message loop, types the path and confirms. Tests that use the shared runner end with "new" or
 * restore settings, because the scene and options persist into the next test.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// The window jobs run as a user runs them: project, duplicate/delete/undo, views, material,
/// reference image, the properties panel after the print moves, smooth surface. Remote control
/// where a command reaches the job; the main window built in this process where only a dialog does.
/// </summary>
public class WindowJobsTests : IClassFixture<ProgramRunner>
{
    readonly ProgramRunner p;
    public WindowJobsTests(ProgramRunner runner) { p = runner; }

    /// <summary>
    /// Public is included so the same flags find public members through Field and Run.
    /// </summary>
    const BindingFlags Bf = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
    static Dictionary<string, object>[] Objs(Dictionary<string, object> st) { return ((object[])st["oggetti"]).Cast<Dictionary<string, object>>().ToArray(); }
    static string Tmp(string ext) { return Path.Combine(Path.GetTempPath(), "n3d-win-" + Guid.NewGuid().ToString("N") + ext); }
    static T Field<T>(object o, string name)
    {
        // The search walks BaseType because a private field is only found on the type that
        // declares it. If no type has the name, t eventually becomes null and the loop throws a
        // NullReferenceException.
        for (Type t = o.GetType(); ; t = t.BaseType) { FieldInfo f = t.GetField(name, Bf); if (f != null) return (T)f.GetValue(o); }
    }
    /// <summary>
    /// RunCommand returns the same reply text a remote command gets.
    /// </summary>
    static string Run(MainForm f, string line) { return (string)typeof(MainForm).GetMethod("RunCommand", Bf).Invoke(f, new object[] { line }); }

    static string Png(Color c)
    {
        string f = Tmp(".png");
        // A 16×16 image in one solid colour.
        using (var b = new Bitmap(16, 16)) { using (var g = Graphics.FromImage(b)) g.Clear(c); b.Save(f, ImageFormat.Png); }
        return f;
    }

    /// <summary>Clicks a menu item of the main window by its words, e.g. ("File", "Salva con nome").</summary>
    static void Menu(MainForm f, string top, string item)
    {
        // The top menu must match exactly, while the item matches by prefix, so labels with a
        // trailing ellipsis or shortcut still match. First throws if nothing matches.
        var m = f.MainMenuStrip.Items.Cast<ToolStripItem>().OfType<ToolStripMenuItem>().First(i => i.Text == top);
        m.DropDownItems.Cast<ToolStripItem>().First(i => i.Text.StartsWith(item)).PerformClick();
    }

    /// <summary>
    /// The next file dialog that opens (Mono's own dialog form) gets the path typed in its name
    /// box and confirmed, as a user does.
    /// </summary>
    static void AnswerFileDialog(string file)
    {
        // The dialog form type is a non-public nested class of CommonDialog, so it is fetched by
        // name.
        Type df = typeof(CommonDialog).GetNestedType("DialogForm", BindingFlags.NonPublic);
        var t = new Timer { Interval = 100 };
        t.Tick += delegate
        {
            Form d = Application.OpenForms.Cast<Form>().FirstOrDefault(df.IsInstanceOfType);
            // The timer keeps ticking until the dialog appears.
            if (d == null) return;
            // Disposing the timer at once makes each call answer exactly one dialog.
            t.Dispose();
            // The FileDialog that owns the form is found among the form's own fields, not by a
            // known field name.
            FileDialog fd = df.GetFields(Bf).Select(x => x.GetValue(d)).OfType<FileDialog>().First();
            Field<ComboBox>(fd, "fileNameComboBox").Text = file;
            Field<Button>(fd, "openSaveButton").PerformClick();
        };
        // The timer must start before the click: ShowDialog blocks the caller, and only the
        // timer's ticks run during the modal loop.
        t.Start();
    }

    [Fact]
    public void ProjectSavedAndOpenedKeepsObjectsTextureMaterialAndLights()
    {
        // un modello con texture fatto qui: quadrato OBJ, materiale MTL, immagine PNG
        string obj = Tmp(".obj"), mtl = Path.ChangeExtension(obj, ".mtl"), png = Png(Color.Red), n3d = Tmp(".n3d");
        // The MTL names the PNG by bare file name, and the OBJ names the MTL the same way, so both
        // resolve within the temp directory.
        File.WriteAllText(mtl, "newmtl m\nKd 1 1 1\nmap_Kd " + Path.GetFileName(png) + "\n");
        // One quad with a UV on each corner, named "Quadro" by its "o" line.
        File.WriteAllText(obj, "mtllib " + Path.GetFileName(mtl) + "\no Quadro\nv 0 0 0\nv 1 0 0\nv 1 1 0\nv 0 1 0\nvt 0 0\nvt 1 0\nvt 1 1\nvt 0 1\nusemtl m\nf 1/1 2/2 3/3 4/4\n");
        try
        {
            // "lights 2" and "lights 3" count from 1; they appear below as Lights[1] and
            // Lights[2].
            p.Cmd("new; import " + obj + "; add sfera; move 2 1 -1; material metallic 70; lights 2 yaw 77; lights 3 off; lights bg #102030");
            Assert.StartsWith("ok salvato", p.Cmd("save " + n3d));
            // The state is captured before "new" so it can be compared with the reopened project.
            var saved = Objs(p.State());
            p.Cmd("new");
            Assert.Equal("ok Aperto " + Path.GetFileName(n3d), p.Cmd("open " + n3d));
            var st = p.State();
            Assert.Equal(n3d, st["file"]); Assert.False((bool)st["modificato"]);
            Assert.Equal(new[] { "Cubo", "Quadro", "Sfera 1" }, Objs(st).Select(o => (string)o["nome"]).ToArray());
            for (int i = 0; i < 3; i++)
                foreach (string k in new[] { "pos", "facce", "texture", "ha_uv", "colore" })
                    Assert.Equal(saved[i][k], Objs(st)[i][k]);
            Assert.True((bool)Objs(st)[1]["texture"]);
            // il file dato sulla riga di comando si apre come in Program.Main: opzioni e file mancanti si saltano
            var f = ProgramRunner.Window();
            try
            {
                // The option and the missing file are skipped, and the existing project opens.
                f.OpenStartupFile(new[] { "--control", n3d + ".manca", n3d });
                SceneData sc = Field<SceneData>(f, "scene");
                Assert.Equal(3, sc.Objects.Count);
                // The command's 70 is stored as 0.7.
                Assert.Equal(0.7, sc.Objects[2].Metallic);
                Assert.Equal(77, sc.Env.Lights[1].Yaw); Assert.False(sc.Env.Lights[2].On);
                Assert.Equal(ColorTranslator.FromHtml("#102030").ToArgb(), sc.Env.BgArgb);
                Assert.NotNull(sc.TexById(sc.Objects[1].TexId));
                Assert.Equal("Nice 3D Maker — " + Path.GetFileName(n3d), f.Text);
            }
            finally { f.Dispose(); }
        }
        finally { foreach (string x in new[] { obj, mtl, png, n3d }) File.Delete(x); p.Cmd("new"); }
    }

    [Fact]
    public void DuplicateDeleteUndoRedoGiveTheObjectsBack()
    {
        Func<string[]> shape = () => Objs(p.State()).Select(o => o["nome"] + " " + o["facce"]).ToArray();
        p.Cmd("new; edit on; subdivide; edit off");
        // One subdivision turned the cube's 6 faces into 24. The copy gets its own mesh.
        Assert.Equal("ok 1 copie", p.Cmd("duplicate"));
        // la copia non divide la mesh con l'originale: modificarla lascia l'originale com'era
        p.Cmd("edit on; subdivide; edit off");
        Assert.Equal(new[] { "Cubo 24", "Cubo copia 96" }, shape());
        Assert.Equal(new[] { 0.5, 1, 0.5 }, ((object[])Objs(p.State())[1]["pos"]).Select(Convert.ToDouble));
        // Undo stack at this point: duplicate, subdivide of the copy, delete.
        Assert.Equal("ok 1 oggetti", p.Cmd("select #0; delete").Split('\n').Last());
        Assert.Equal(new[] { "Cubo copia 96" }, shape());
        p.Cmd("undo");
        Assert.Equal(new[] { "Cubo 24", "Cubo copia 96" }, shape());
        // la scelta si ritrova per Id nella scena tornata indietro
        Assert.True((bool)Objs(p.State())[1]["attivo"]);
        // The second undo removes the subdivision of the copy: 96 becomes 24 again.
        p.Cmd("undo");
        Assert.Equal(new[] { "Cubo 24", "Cubo copia 24" }, shape());
        // Both redos replay the subdivide and the delete.
        p.Cmd("redo; redo");
        Assert.Equal(new[] { "Cubo copia 96" }, shape());
        Assert.True((bool)p.State()["modificato"]);
    }

    [Fact]
    public void ViewsRealisticViewAndBackgroundShowInTheViewport()
    {
        p.Cmd("new; add sfera; lights bg #203040");
        Func<Bitmap> shot = () => new Bitmap(new MemoryStream(p.Screenshot(true)));
        var names = new[] { "alto", "fronte", "lato", "libera" }.Select(v => p.Cmd("view " + v)).ToArray();
        Assert.Equal(new[] { "ok Alto", "ok Fronte", "ok Lato", "ok Libera" }, names);
        // X due volte: lato e poi il lato opposto
        Assert.Equal("ok Lato", p.Cmd("view x")); Assert.Equal("ok Sinistra", p.Cmd("view x"));
        Assert.StartsWith("ERRORE", p.Cmd("view obliqua"));
        p.Cmd("view alto");
        using (Bitmap top = shot())
        {
            // The corner pixel of the top view shows the background colour set above.
            Assert.Equal(Color.FromArgb(0x20, 0x30, 0x40), top.GetPixel(2, 2));
            p.Cmd("view fronte");
            // Images are compared through an MD5 of their BMP bytes, so any pixel difference
            // changes the hash.
            using (Bitmap front = shot()) Assert.NotEqual(Hash(top), Hash(front));
        }
        p.Cmd("view libera");
        using (Bitmap lines = shot())
        {
            Assert.Equal("ok vista realistica", p.Cmd("realistic on"));
            Assert.True((bool)p.State()["realistica"]);
            using (Bitmap real = shot()) Assert.NotEqual(Hash(lines), Hash(real));
        }
        Assert.Equal("ok vista con le righe", p.Cmd("realistic off"));
        Assert.Equal("ok scheda grafica non usata", p.Cmd("gpu off"));
        Assert.Equal("non usata", p.State()["scheda_grafica"]);
        // GPU use and the lights are restored, since later tests share this program.
        p.Cmd("lights reset; gpu on");
    }

    static string Hash(Bitmap b)
    {
        using (var ms = new MemoryStream()) { b.Save(ms, ImageFormat.Bmp); return Convert.ToBase64String(System.Security.Cryptography.MD5.Create().ComputeHash(ms.ToArray())); }
    }

    [Fact]
    public void MaterialWindowSetsValuesTexturesAndNormalMap()
    {
        string tex = Png(Color.Green), norm = Png(Color.FromArgb(128, 128, 255));
        var f = ProgramRunner.Window();
        try
        {
            f.Show(); Application.DoEvents();
            SceneObject o = Field<Viewport3D>(f, "view").Selected;
            // la texture vuole le UV: proiezione a scatola in modifica forma, poi "Carica…" nel pannello
            foreach (string c in new[] { "edit on", "uvbox", "edit off" }) Run(f, c);
            AnswerFileDialog(tex);
            // The click opens the file dialog that the timer armed above answers.
            Field<Button>(f, "texLoad").PerformClick();
            Assert.NotNull(o.TexId);
            Menu(f, "Oggetto", "Materiale");
            Form m = Field<Form>(f, "matForm");
            TrackBar[] sl = m.Controls.OfType<TrackBar>().ToArray();
            // Sliders are taken in Controls order. 80, 25 and 150 are stored divided by 100, as
            // 0.8, 0.25 and 1.5.
            sl[0].Value = 80; sl[1].Value = 25; sl[2].Value = 150;
            AnswerFileDialog(norm);
            m.Controls.OfType<Button>().First(b => b.Text == "Carica…").PerformClick();
            Assert.Equal(0.8, o.Metallic); Assert.Equal(0.25, o.Roughness); Assert.Equal(1.5, o.EmissiveStrength);
            SceneData sc = Field<SceneData>(f, "scene");
            Assert.NotNull(sc.TexById(o.NormalTexId)); Assert.NotEqual(o.TexId, o.NormalTexId);
            Assert.StartsWith("ok", Run(f, "material opacity 40"));
            Assert.StartsWith("ok", Run(f, "material emissive #ff8000"));
            // "#ff8000" is read as RGB (255, 128, 0).
            Assert.Equal(0.4, o.Opacity); Assert.Equal(Color.FromArgb(255, 128, 0).ToArgb(), o.EmissiveArgb);
            // una sola voce nella cronologia per tutta la finestra: dopo i due comandi, un annulla toglie cursori e mappa insieme
            Run(f, "undo"); Run(f, "undo"); Run(f, "undo");
            SceneObject u = Field<Viewport3D>(f, "view").Selected;
            // The three undos take back the emissive colour, the opacity and the single
            // material-window entry. The texture loaded before that entry stays.
            Assert.True(u.Metallic == 0 && u.NormalTexId == null && u.TexId != null);
        }
        finally { f.Dispose(); File.Delete(tex); File.Delete(norm); }
    }

    [Fact]
    public void ReferenceImageShowsInItsViewAndComesBackWithTheProject()
    {
        string img = Png(Color.White), n3d = Tmp(".n3d");
        var f = ProgramRunner.Window();
        try
        {
            f.Show(); Application.DoEvents();
            Viewport3D view = Field<Viewport3D>(f, "view");
            Menu(f, "Vista", "Di fronte");
            // la finestra è modale: si compila appena aperta, come farebbe chi la usa
            var t = new Timer { Interval = 100 };
            t.Tick += delegate
            {
                // The tick fires while RefForm's modal loop runs, so the form can be found among
                // the open forms.
                RefForm r = Application.OpenForms.OfType<RefForm>().FirstOrDefault();
                if (r == null) return;
                t.Dispose();
                AnswerFileDialog(img);
                r.Controls.OfType<Button>().First(b => b.Text.StartsWith("Scegli")).PerformClick();
                r.Controls.OfType<NumericUpDown>().First().Value = 4;
                r.Close();
            };
            t.Start();
            // This call returns only after the timer closes the modal form.
            Menu(f, "Vista", "Immagine di riferimento");
            SceneData sc = Field<SceneData>(f, "scene");
            RefImg ri = sc.RefFor(0, false);
            Assert.True(ri != null && ri.Image != null && ri.Size == 4 && ri.Show);
            // bianca nella vista di fronte nel suo quadrato di lato 4 e non oltre (a destra, sotto), assente dall'alto
            Func<double, double, Point> px = (x, y) => { PointF q; Assert.True(view.ProjectPoint(new V3(x, y, 0), out q)); return Point.Truncate(q); };
            Point[] pts = { px(1.6, 0.4), px(2.4, 0.4), px(-1.6, -2.4) };
            // DrawToBitmap renders the view off screen, so window overlap cannot change the
            // sampled pixels.
            Func<Color[]> at = () => { using (var b = new Bitmap(view.Width, view.Height)) { view.DrawToBitmap(b, new Rectangle(Point.Empty, b.Size)); return pts.Select(q => b.GetPixel(q.X, q.Y)).ToArray(); } };
            Color[] front = at();
            Menu(f, "Vista", "Dall'alto");
            Color[] top = at();
            // The white image lifts the red channel of the inside point by more than 40 compared
            // with the top view.
            Assert.True(front[0].R > top[0].R + 40, front[0] + " / " + top[0]);
            // The two points outside the square are identical in both views.
            Assert.True(front[1] == top[1] && front[2] == top[2], front[1] + " " + front[2] + " / " + top[1] + " " + top[2]);
            AnswerFileDialog(n3d);
            // The "Salva con nome" click opens the save dialog that the line above answers.
            Menu(f, "File", "Salva con nome");
            Assert.True(File.Exists(n3d));
            Menu(f, "File", "Nuovo");
            Assert.Null(Field<SceneData>(f, "scene").RefFor(0, false));
            AnswerFileDialog(n3d);
            Menu(f, "File", "Apri");
            RefImg back = Field<SceneData>(f, "scene").RefFor(0, false);
            // The image data string survives saving and reopening unchanged, and so does the size.
            Assert.True(back != null && back.Image == ri.Image && back.Size == 4);
        }
        finally { f.Dispose(); File.Delete(img); File.Delete(n3d); }
    }

    [Fact]
    public void PropertiesPanelShowsThePositionTheBedGave()
    {
        var f = ProgramRunner.Window();
        try
        {
            f.Show(); Application.DoEvents();
            // The first three panel boxes hold X, Y and Z.
            NumericUpDown[] nums = Field<NumericUpDown[]>(f, "nums");
            SceneObject cube = Field<Viewport3D>(f, "view").Selected;
            Run(f, "move -0.5 3 0.55");
            Assert.StartsWith("Appoggiati al piano 1 pezzo", Run(f, "printdrop"));
            // Pumping events lets the panel catch up with the printdrop result before it is read.
            Application.DoEvents();
            Assert.Equal(1m, nums[1].Value);
            // un clic sulla freccia di Z scrive i numeri del pannello: l'oggetto resta sul piano
            nums[2].UpButton();
            Assert.Equal(1, cube.Y);
            Run(f, "printarrange"); Application.DoEvents();
            // Panel values and object coordinates are compared after rounding both to two
            // decimals.
            Assert.Equal(new[] { cube.X, cube.Y, cube.Z }.Select(v => Math.Round((decimal)v, 2)), nums.Take(3).Select(n => Math.Round(n.Value, 2)));
        }
        finally { f.Dispose(); }
    }

    [Fact]
    public void SmoothLevelsShowAndApplyToTheMesh()
    {
        // The face count is reported together with whether the mesh itself has been changed.
        Func<string> cube = () => { var o = Objs(p.State())[0]; return o["facce"] + " " + o["mesh_modificata"]; };
        p.Cmd("new");
        Assert.StartsWith("ok Superficie liscia livello 2", p.Cmd("smooth 2"));
        // Level 2 multiplies the 6 faces by 4 twice, giving 96, while the stored mesh stays
        // unchanged.
        Assert.Equal("96 False", cube());
        Assert.Equal("ok Superficie liscia applicata: ora la mesh ha 96 facce", p.Cmd("smooth apply"));
        Assert.Equal("96 True", cube());
        // ora la mesh liscia è la forma di partenza: un livello in più parte da lì
        p.Cmd("smooth 1");
        // The 96 applied faces times 4 give 384.
        Assert.Equal("384 True", cube());
        p.Cmd("undo; undo");
        // The two undos remove level 1 and then the apply, leaving level 2 shown over the original
        // mesh.
        Assert.Equal("96 False", cube());
        p.Cmd("smooth 0");
        Assert.Equal("6 False", cube());
        // At level 0 there is nothing to apply, and the reply says so without an error.
        Assert.Equal("ok Non c'e' nessuna superficie liscia da applicare.", p.Cmd("smooth apply"));
    }
}
