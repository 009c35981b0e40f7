/*
 * Builds a test model once per class by running Blender in the background, then imports and
 * exports models and animations through the running program's command channel and compares the
 * results. BlendModel writes the Python script, runs it, and deletes the folder at the end.
 * ImportExportTests sends commands through the shared ProgramRunner, saves the scene to .n3d and
 * loads it with SceneIO, reducing points, shape deltas, bone choices and motions to comparable
 * lists. Every test first calls Source or clears the scene itself, because the program is shared
 * by all tests in the class.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

/// <summary>
/// A .blend made by Blender (a cube skinned to two bones, with a shape key, an image texture and
/// an action) and the same scene as Blender's own GLB; deleted with the test class.
/// </summary>
public sealed class BlendModel : IDisposable
{
    /// <summary>
    /// A fresh folder for each fixture instance, so runs do not share files.
    /// </summary>
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "n3d-io-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The script cuts ".blend" from its last argument, so with m.blend it writes m_pelle.png
    /// (which t.mtl later points to) and m.glb beside it. The cube's upper points get the second
    /// bone and the shape key widens them; the action keys that bone at frames 1 and 11.
    /// </summary>
    const string Script = @"import bpy, sys
out = sys.argv[-1]
bpy.ops.wm.read_factory_settings(use_empty=True)
bpy.ops.mesh.primitive_cube_add(size=2)
me = bpy.context.object; me.name = 'Corpo'
img = bpy.data.images.new('pelle', 4, 4); img.pixels = [1, 0, 0, 1] * 16
img.filepath_raw = out[:-6] + '_pelle.png'; img.file_format = 'PNG'; img.save(); img.pack()
mat = bpy.data.materials.new('Pelle'); mat.use_nodes = True
tx = mat.node_tree.nodes.new('ShaderNodeTexImage'); tx.image = img
mat.node_tree.links.new(tx.outputs[0], mat.node_tree.nodes['Principled BSDF'].inputs[0])
me.data.materials.append(mat)
me.shape_key_add(name='Basis'); k = me.shape_key_add(name='Sorriso')
for v in k.data:
    if v.co.z > 0: v.co.x *= 1.5
bpy.ops.object.armature_add(location=(0, 0, -1)); arm = bpy.context.object
bpy.ops.object.mode_set(mode='EDIT')
b0 = arm.data.edit_bones[0]; b0.name = 'Base'; b0.tail = (0, 0, 1)
b1 = arm.data.edit_bones.new('Testa'); b1.head = (0, 0, 1); b1.tail = (0, 0, 2); b1.parent = b0
bpy.ops.object.mode_set(mode='OBJECT')
for n in ('Base', 'Testa'): me.vertex_groups.new(name=n)
for v in me.data.vertices: me.vertex_groups['Testa' if v.co.z > 0 else 'Base'].add([v.index], 1.0, 'REPLACE')
me.parent = arm; me.modifiers.new('Armature', 'ARMATURE').object = arm
arm.animation_data_create(); arm.animation_data.action = bpy.data.actions.new('Onda')
pb = arm.pose.bones['Testa']; pb.rotation_mode = 'XYZ'
for f, a in ((1, 0.0), (11, 0.8)): pb.rotation_euler = (a, 0, 0); pb.keyframe_insert('rotation_euler', frame=f)
bpy.ops.wm.save_as_mainfile(filepath=out)
bpy.ops.export_scene.gltf(filepath=out[:-6] + '.glb', export_format='GLB')
";

    public BlendModel()
    {
        Directory.CreateDirectory(Dir);
        File.WriteAllText(Path.Combine(Dir, "mk.py"), Script);
        // Arguments after "--" are left to the script, which reads the output path from
        // sys.argv[-1].
        var psi = new ProcessStartInfo("blender", "--factory-startup -b --python \"" + Path.Combine(Dir, "mk.py") + "\" -- \"" + Path.Combine(Dir, "m.blend") + "\"")
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Dir };
        using (var p = Process.Start(psi))
        {
            var err = p.StandardError.ReadToEndAsync();
            string o = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            // m.glb is the last file the script writes, so its absence means Blender failed; its
            // output goes into the exception.
            if (!File.Exists(Path.Combine(Dir, "m.glb"))) throw new InvalidOperationException("Blender: " + o + err.Result);
        }
    }

    public void Dispose() { try { Directory.Delete(Dir, true); } catch { } }
}

/// <summary>
/// Jobs 15, 16 and the file side of 19, run through the program's remote control: models and
/// animations imported and exported, compared with the scene the program saves.
/// </summary>
public class ImportExportTests : IClassFixture<ProgramRunner>, IClassFixture<BlendModel>
{
    readonly ProgramRunner p;
    readonly string dir;
    /// <summary>
    /// xUnit gives every test in the class the same runner and the same Blender model.
    /// </summary>
    public ImportExportTests(ProgramRunner runner, BlendModel model) { p = runner; dir = model.Dir; }

    string F(string n) { return Path.Combine(dir, n); }
    /// <summary>Runs the line; every reply must be "ok…"; returns the last.</summary>
    string Ok(string line)
    {
        string r = p.Cmd(line);
        // A command line can produce several replies, one per output line; each must start with
        // "ok".
        Assert.True(r.Split('\n').All(x => x.StartsWith("ok")), line + " -> " + r);
        return r.Split('\n').Last();
    }
    /// <summary>The program's scene, as it saves it.</summary>
    SceneData Saved(string name) { Ok("save " + F(name + ".n3d")); return SceneIO.Load(F(name + ".n3d")); }

    /// <summary>The Blender model in an empty scene, with Blender's own animation read from its GLB.</summary>
    SceneData Source()
    {
        Ok("new; delete");
        // The .blend alone brings the mesh, texture, bones and shape key; the action comes from
        // Blender's own GLB.
        Assert.Contains("1 oggetto, 12 facce, 1 texture", Ok("import " + F("m.blend")));
        Assert.Contains("Onda", Ok("animimport " + F("m.glb")));
        SceneData s = Saved("src");
        Assert.Equal(new[] { "Base", "Testa" }, s.Bones.Select(b => b.Name));
        Assert.Equal(new[] { "Sorriso" }, s.Objects[0].MorphNames);
        Assert.NotNull(s.Objects[0].TexId);
        return s;
    }

    /// <summary>
    /// Offsets are rounded to 3 decimals and printed with the invariant culture, so small float
    /// differences and the machine's locale do not split equal points.
    /// </summary>
    static string Key(V3 v, V3 o) { return string.Join(" ", new[] { v.X - o.X, v.Y - o.Y, v.Z - o.Z }.Select(x => Math.Round(x, 3).ToString(System.Globalization.CultureInfo.InvariantCulture))); }
    static V3 Low(IEnumerable<V3> ps) { return new V3(ps.Min(v => v.X), ps.Min(v => v.Y), ps.Min(v => v.Z)); }

    /// <summary>The object's points in the scene, from the lowest corner of the whole scene, without repeats.</summary>
    static string[] Points(SceneData s, string name)
    {
        // The lowest corner is taken over every object, so a point list is only relative to the
        // whole scene's placement.
        V3 low = Low(s.Objects.SelectMany(o => Meshes.For(o).V.Select(v => Meshes.Transform(v, o))));
        var o1 = s.Objects.First(o => o.Name == name);
        // Distinct and sorting make the list independent of vertex order and of points duplicated
        // by a format.
        return Meshes.For(o1).V.Select(v => Key(Meshes.Transform(v, o1), low)).Distinct().OrderBy(k => k).ToArray();
    }

    /// <summary>Shape deltas and the bone each point follows most, keyed by the point (from the object's lowest corner).</summary>
    static string[] Deformers(SceneObject o)
    {
        var m = Meshes.For(o); int[] ids; float[] d;
        V3 low = Low(m.V);
        var r = new List<string>();
        if (o.MorphNames != null) foreach (string n in o.MorphNames)
            {
                Assert.True(Rig.MorphDeltas(o, n, out ids, out d));
                for (int i = 0; i < ids.Length; i++) r.Add(n + " " + Key(m.V[ids[i]], low) + " -> " + Key(new V3(d[i * 3], d[i * 3 + 1], d[i * 3 + 2]), new V3()));
            }
        // Among a point's four joint slots, the one with the largest weight; on equal weights the
        // earlier slot wins, since the ordering is stable.
        for (int i = 0; i < m.V.Length; i++) r.Add(Key(m.V[i], low) + " osso " + o.SkJ[i * 4 + Enumerable.Range(0, 4).OrderByDescending(k => o.SkW[i * 4 + k]).First()]);
        return r.Distinct().OrderBy(k => k).ToArray();
    }

    /// <summary>The same rotations frame by frame.</summary>
    static void SameMotion(Anim a, Anim b)
    {
        Assert.Equal(a.Length, b.Length);
        for (int f = 0; f < a.Length; f++)
        {
            double[] ga, gb; List<MorphW> m;
            AnimUtil.Evaluate(a, f, true, out ga, out m); AnimUtil.Evaluate(b, f, true, out gb, out m);
            for (int i = 0; i < ga.Length / 8; i++)
                Assert.True(Math.Abs(Enumerable.Range(3, 4).Sum(k => ga[i * 8 + k] * gb[i * 8 + k])) > 0.9999, "fotogramma " + f + " osso " + i);
        }
    }

    [Fact]
    public void ModelsOfEveryFormatAreImported()
    {
        SceneData src = Source();
        Ok("glbexport " + F("p.glb"));
        // .gltf con il .bin accanto o con i dati dentro, e .vrm: dal GLB del programma
        byte[] glb = File.ReadAllBytes(F("p.glb"));
        // A GLB starts with a 12-byte header, so the JSON chunk length sits at offset 12 and its
        // text at offset 20.
        int jl = BitConverter.ToInt32(glb, 12);
        // The binary chunk's length is at 20 + jl and its data starts 8 bytes later, at 28 + jl.
        byte[] bin = glb.Skip(28 + jl).Take(BitConverter.ToInt32(glb, 20 + jl)).ToArray();
        var js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        // The JSON is parsed again on each call, so every variant starts from an unmodified copy.
        Func<Dictionary<string, object>> json = () => (Dictionary<string, object>)js.DeserializeObject(Encoding.UTF8.GetString(glb, 20, jl));
        var j = json(); ((Dictionary<string, object>)((object[])j["buffers"])[0])["uri"] = "p.bin";
        File.WriteAllText(F("p.gltf"), js.Serialize(j)); File.WriteAllBytes(F("p.bin"), bin);
        // The same buffer embedded as a base64 data URI instead of a separate file.
        j = json(); ((Dictionary<string, object>)((object[])j["buffers"])[0])["uri"] = "data:application/octet-stream;base64," + Convert.ToBase64String(bin);
        File.WriteAllText(F("pd.gltf"), js.Serialize(j));
        foreach (string g in new[] { "p.gltf", "pd.gltf" })
        {
            Ok("new; delete");
            Assert.Contains("1 animazione importata", Ok("import " + F(g)));
            SceneData s = Saved("g");
            Assert.Equal(src.Bones.Select(b => b.Name), s.Bones.Select(b => b.Name));
            Assert.Equal(Points(src, "Corpo"), Points(s, "Corpo"));
            Assert.Equal(Deformers(src.Objects[0]), Deformers(s.Objects[0]));
            Assert.Equal(src.Textures[0].Data, s.Textures[0].Data);
            SameMotion(src.Anims[0], s.Anims[0]);
        }
        j = json();
        // A VRM extension binds shape 0 of mesh 0 at weight 50 to the joy preset, which should
        // come back as the shape vrm_joy.
        j["extensions"] = js.DeserializeObject("{\"VRM\":{\"blendShapeMaster\":{\"blendShapeGroups\":[{\"name\":\"Gioia\",\"presetName\":\"joy\",\"binds\":[{\"mesh\":0,\"index\":0,\"weight\":50}]}]}}}");
        // The JSON is padded with spaces to a multiple of 4 bytes: 37 bytes gets 3, 40 gets none.
        byte[] vj = Encoding.UTF8.GetBytes(js.Serialize(j)); vj = vj.Concat(Enumerable.Repeat((byte)' ', (4 - vj.Length % 4) % 4)).ToArray();
        using (var w = new BinaryWriter(File.Create(F("p.vrm"))))
        {
            // Total length is the 12-byte header plus two 8-byte chunk headers, 28, plus both
            // chunks.
            w.Write(0x46546C67); w.Write(2); w.Write(28 + vj.Length + bin.Length);
            w.Write(vj.Length); w.Write(0x4E4F534A); w.Write(vj); w.Write(bin.Length); w.Write(0x004E4942); w.Write(bin);
        }
        Ok("new; delete");
        Assert.Contains("1 espressioni VRM", Ok("drop " + F("p.vrm")));
        Assert.Equal(new[] { "Sorriso", "vrm_joy" }, Saved("v").Objects[0].MorphNames);

        // OBJ con materiali e texture, STL di testo e binario: scritti a mano
        File.WriteAllText(F("t.obj"), "mtllib t.mtl\no Quad\nusemtl Rosso\nv 0 0 0\nv 1 0 0\nv 1 1 0\nv 0 1 0\nvt 0 0\nvt 1 0\nvt 1 1\nvt 0 1\n"
            + "f 1/1 2/2 3/3 4/4\no Tri\nusemtl Blu\nv 2 0 0\nv 3 0 0\nv 2 1 0\nf -3 -2 -1\n");
        File.WriteAllText(F("t.mtl"), "newmtl Rosso\nKd 1 0 0\nmap_Kd m_pelle.png\nnewmtl Blu\nKd 0 0 1\n");
        File.WriteAllText(F("t.stl"), "solid t\n" + string.Concat(new[] { "0 0 0|1 0 0|0 1 0", "1 0 0|1 1 0|0 1 0" }.Select(t =>
            "facet normal 0 0 1\nouter loop\n" + string.Concat(t.Split('|').Select(v => "vertex " + v + "\n")) + "endloop\nendfacet\n")) + "endsolid t\n");
        using (var w = new BinaryWriter(File.Create(F("b.stl"))))
        {
            // Binary STL: an 80-byte header, a triangle count of 1, then a normal and three
            // corners as 12 floats, and a 16-bit attribute word.
            w.Write(new byte[80]); w.Write(1u);
            foreach (float x in new float[] { 0, 0, 1, 0, 0, 0, 2, 0, 0, 0, 0, 2 }) w.Write(x);
            w.Write((ushort)0);
        }
        Ok("new; delete; import " + F("t.obj") + " " + F("t.stl") + " " + F("b.stl"));
        var st = ((object[])p.State()["oggetti"]).Cast<Dictionary<string, object>>().ToArray();
        // Each entry is name, face count and whether a texture is set: Quad gets the map_Kd
        // texture, and the text STL gives 2 facets.
        Assert.Equal(new[] { "Quad 1 True", "Tri 1 False", "t 2 False", "b 1 False" }, st.Select(o => o["nome"] + " " + o["facce"] + " " + o["texture"]));
        Assert.Equal("#0000FF", st[1]["colore"]);

        string output;
        Assert.Equal(0, CheckModeTests.Exec(out output, 60000, "--import", F("p.glb")));
        Assert.Contains("OK p.glb: 1 oggetto, 12 facce, 1 texture", output); Assert.Contains("Corpo facce=12 vert=8", output);
        // A missing file makes the import mode exit with 1 and print an error.
        Assert.Equal(1, CheckModeTests.Exec(out output, 60000, "--import", F("manca.glb")));
        Assert.StartsWith("ERRORE", output.Trim());
    }

    [Fact]
    public void GlbObjAndFbxWrittenByTheProgramComeBackTheSame()
    {
        Source();
        // The sphere also gets a colour and a metallic value; only the GLB round trip checks the
        // metallic value, as 0.7.
        Ok("add sfera; move 2 0.5 1; color #20c040; material metallic 70");
        SceneData src = Saved("src2");
        Assert.Contains(": 2 oggetti, 2 ossa, 1 animazioni", Ok("glbexport " + F("e.glb")));
        Assert.Equal("ok 2 oggetti, 1 texture", Ok("objexport " + F("e.obj")));
        Assert.StartsWith("ok 2 oggetti, 2 ossa, 1 animazioni", Ok("fbxexport " + F("e.fbx")));
        // lo stesso FBX da una macchina il cui segno meno non e' il trattino ASCII (U+2212)
        var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
        // The invariant culture is cloned because it is read-only; the current culture is put back
        // in finally so later tests are not affected.
        var minus = (System.Globalization.CultureInfo)System.Globalization.CultureInfo.InvariantCulture.Clone();
        minus.NumberFormat.NegativeSign = "\u2212";
        System.Threading.Thread.CurrentThread.CurrentCulture = minus;
        try { FbxExport.Export(F("m.fbx"), src, src.Anims); }
        finally { System.Threading.Thread.CurrentThread.CurrentCulture = culture; }
        Assert.Contains("map_Kd e_tex1.png", File.ReadAllText(F("e.mtl")));
        using (var bm = new System.Drawing.Bitmap(F("e_tex1.png"))) Assert.Equal(4, bm.Width);
        foreach (string f in new[] { "e.glb", "e.obj", "e.fbx", "m.fbx" })
        {
            Ok("new; delete; import " + F(f));
            SceneData s = Saved("r");
            // The OBJ round trip gives back the sphere's name with an underscore in place of the
            // space.
            Assert.Equal(new[] { "Corpo", f == "e.obj" ? "Sfera_1" : "Sfera 1" }, s.Objects.Select(o => o.Name));
            Assert.Equal(Points(src, "Corpo"), Points(s, "Corpo"));
            Assert.Equal(Points(src, "Sfera 1"), Points(s, s.Objects[1].Name));
            Assert.Equal(src.Objects[1].ColorArgb, s.Objects[1].ColorArgb);
            Assert.NotNull(s.Objects[0].TexId);
            if (f == "e.obj") continue;
            // lo scheletro e i pesi; le forme e le animazioni solo nel GLB
            Assert.Equal(src.Bones.Select(b => b.Name + b.Parent), s.Bones.Select(b => b.Name + b.Parent));
            var want = Deformers(src.Objects[0]);
            // The GLB must keep shape deltas and bone choices; FBX is only compared on the bone
            // lines.
            Assert.Equal(f == "e.glb" ? want : want.Where(k => k.Contains(" osso ")).ToArray(), Deformers(s.Objects[0]));
            if (f == "e.glb") { Assert.Equal(0.7, s.Objects[1].Metallic, 6); SameMotion(src.Anims[0], s.Anims[0]); }
        }
    }

    [Fact]
    public void AnimationsGoOutAsBvhGlbFbxAndComeBack()
    {
        SceneData src = Source();
        Assert.Equal("ok", Ok("animexport " + F("a.bvh")));
        Assert.StartsWith("ok 1 oggetti, 2 ossa, 1 animazioni", Ok("animexport " + F("a.glb")));
        Ok("fbxexport " + F("a.fbx"));
        // The BVH motion section must list the animation's length as its frame count.
        Assert.Contains("MOTION\nFrames: " + src.Anims[0].Length + "\n", File.ReadAllText(F("a.bvh")));
        // lo stesso modello senza animazioni le riceve dai tre file
        Ok("new; delete; import " + F("m.blend"));
        // p.Cmd is used instead of Ok because an error is expected here.
        Assert.StartsWith("ERRORE: nessuna animazione", p.Cmd("animexport " + F("x.bvh")));
        foreach (string f in new[] { "a.bvh", "a.glb", "a.fbx" }) Assert.StartsWith("ok 1 animazioni", Ok("animimport " + F(f)));
        SceneData s = Saved("anims");
        // The BVH animation is named after its file, while GLB and FBX both carry Onda, so the
        // second one is given a numbered name.
        Assert.Equal(new[] { "a", "Onda", "Onda 2" }, s.Anims.Select(a => a.Name));
        foreach (Anim a in s.Anims) SameMotion(src.Anims[0], a);
        // senza ossa da animare nessuna animazione entra
        Ok("new; delete; add cubo");
        // With only a cube and no bones, the import is refused and the animation list stays empty.
        Assert.StartsWith("ERRORE", p.Cmd("animimport " + F("a.bvh")));
        Assert.Equal("", p.Cmd("animlist"));
    }
}
