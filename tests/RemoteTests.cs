/*
 * Drives the running program over its remote control and checks replies, the JSON state and
 * screenshots. All tests share one ProgramRunner through the class fixture, so the scene carries
 * over between tests, and each test starts from "new" or resets in a finally block. Several
 * commands can share one line joined by ';'. Where a line holds several commands, the reply is
 * split on newlines and the last line is checked.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

/// <summary>
/// The remote control of the running program (--control): /cmd, /state, /screenshot.
/// </summary>
public class RemoteTests : IClassFixture<ProgramRunner>
{
    /// <summary>
    /// Shared by every test in the class, so whatever scene one test leaves is what the next one
    /// finds.
    /// </summary>
    readonly ProgramRunner p;
    public RemoteTests(ProgramRunner runner) { p = runner; }

    /// <summary>
    /// The state's "oggetti" entry arrives as an object[] whose items are dictionaries. A missing
    /// key throws, which fails the test.
    /// </summary>
    static object[] Objects(Dictionary<string, object> st) { return (object[])st["oggetti"]; }
    static Dictionary<string, object> Obj(Dictionary<string, object> st, int i) { return (Dictionary<string, object>)Objects(st)[i]; }
    static double[] Vec(Dictionary<string, object> o, string k) { return ((object[])o[k]).Select(Convert.ToDouble).ToArray(); }
    /// <summary>
    /// A new GUID on each call keeps the temp files of repeated runs apart.
    /// </summary>
    static string Tmp(string ext) { return Path.Combine(Path.GetTempPath(), "n3d-remote-" + Guid.NewGuid().ToString("N") + ext); }

    [Fact]
    public void SphereIsAddedMovedColouredExportedAndUndone()
    {
        Assert.Equal("ok scena nuova", p.Cmd("new"));
        Assert.Equal("ok Sfera 1", p.Cmd("add sfera"));
        var st = p.State();
        // A new scene already holds one object, so the added sphere is the second, at index 1.
        Assert.Equal(2, Objects(st).Length);
        var s = Obj(st, 1);
        Assert.Equal("Sfera", s["tipo"]); Assert.True((bool)s["attivo"]);
        // il nuovo oggetto si sposta di 0.25 per ogni oggetto già presente
        Assert.Equal(new[] { 0.25, 1, 0 }, Vec(s, "pos"));

        // Move takes absolute x y z values: the position read back is exactly (1, 2, 3.5).
        Assert.StartsWith("ok", p.Cmd("move 1 2 3.5"));
        Assert.Equal(new[] { 1, 2, 3.5 }, Vec(Obj(p.State(), 1), "pos"));
        // The name contains a space, so it is quoted to stay one argument.
        Assert.StartsWith("ok", p.Cmd("color \"Sfera 1\" #336699"));
        st = p.State();
        Assert.Equal("#336699", Obj(st, 1)["colore"]); Assert.True((bool)st["modificato"]);

        string glb = Tmp(".glb");
        try
        {
            Assert.StartsWith("ok", p.Cmd("glbexport " + glb));
            // The first four bytes of a binary glTF file are the ASCII magic "glTF".
            Assert.Equal("glTF", Encoding.ASCII.GetString(File.ReadAllBytes(glb), 0, 4));
        }
        finally { File.Delete(glb); }

        // One undo takes back only the last step, the colour. The position set by the earlier move
        // stays.
        Assert.StartsWith("ok", p.Cmd("undo"));
        s = Obj(p.State(), 1);
        Assert.Equal("#4084E2", s["colore"]); Assert.Equal(new[] { 1, 2, 3.5 }, Vec(s, "pos"));
        // Two more undos remove the move and then the add, leaving only the starting object.
        p.Cmd("undo; undo");
        Assert.Single(Objects(p.State()));
    }

    [Fact]
    public void ScreenshotsHaveTheSizeOfTheWindowAndOfTheView()
    {
        p.Cmd("new");
        // Screenshot(false) captures the whole window. Screenshot(true) captures only the view,
        // whose size the state reports under "viewport".
        using (var win = new Bitmap(new MemoryStream(p.Screenshot(false))))
            Assert.Equal(new Size(1280, 720), win.Size);
        double[] vp = ((object[])p.State()["viewport"]).Select(Convert.ToDouble).ToArray();
        using (var v = new Bitmap(new MemoryStream(p.Screenshot(true))))
            Assert.Equal(new Size((int)vp[0], (int)vp[1]), v.Size);
        // la finestra principale e' una finestra normale, non di strumenti (che non prende i tasti)
        var psi = new System.Diagnostics.ProcessStartInfo("sh", "-c \"for w in $(xdotool search --name 'Nice 3D Maker'); do xprop -id $w _NET_WM_WINDOW_TYPE; done\"")
        { UseShellExecute = false, RedirectStandardOutput = true };
        // il display di xvfb-run e la sua chiave, dall'ambiente del programma
        foreach (string e in File.ReadAllText("/proc/" + p.Pid + "/environ").Split('\0').Where(e => e.StartsWith("DISPLAY=") || e.StartsWith("XAUTHORITY=")))
            psi.EnvironmentVariables[e.Split('=')[0]] = e.Substring(e.IndexOf('=') + 1);
        string types;
        // ReadToEnd blocks until the shell closes its output, so every window's properties are
        // collected before the asserts.
        using (var x = System.Diagnostics.Process.Start(psi)) types = x.StandardOutput.ReadToEnd();
        Assert.Contains("_NET_WM_WINDOW_TYPE_NORMAL", types);
        Assert.DoesNotContain("UTILITY", types);
    }

    [Fact]
    public void WrongKeyIsRefusedAndUnknownCommandAnswersTheList()
    {
        byte[] body;
        // A request with the wrong key gets HTTP 401 instead of the state.
        Assert.Equal(401, p.Get("/state", "chiave-sbagliata", out body));
        string r = p.Cmd("frobnica 1 2");
        Assert.StartsWith("ERRORE: comando sconosciuto", r);
        // The reply to an unknown command lists the known ones, each with spaces around it, so
        // matching " name " avoids hitting a longer command that contains it.
        Assert.Contains(" glbexport ", r); Assert.Contains(" printfit ", r); Assert.Contains(" addbone ", r);
        // una riga si ferma al primo errore
        p.Cmd("new");
        Assert.StartsWith("ERRORE", p.Cmd("add cubo; frobnica; add sfera").Split('\n').Last());
        // Trace: the new scene has 1 object, "add cubo" makes 2, "frobnica" fails and "add sfera"
        // never runs, so 2 remain.
        Assert.Equal(2, Objects(p.State()).Length);
    }

    [Fact]
    public void JoinAndBooleansMergeTheChosenObjectsWithoutWaitingOnADialog()
    {
        // The new scene has its starting object at #0 and the sphere at #1. "#n" picks an object
        // by index.
        p.Cmd("new; add sfera; select #0 #1");
        Assert.StartsWith("ok", p.Cmd("union"));
        Assert.Single(Objects(p.State()));
        p.Cmd("undo");
        // The undo brought both objects back, so join has two objects to merge.
        Assert.StartsWith("ok", p.Cmd("select #0 #1; join").Split('\n').Last());
        Assert.Single(Objects(p.State()));
        // con un solo oggetto: l'errore torna subito nella risposta, nessun avviso resta aperto
        string r = p.Cmd("intersect");
        Assert.StartsWith("ERRORE: Scegli almeno due oggetti", r);
        Assert.Equal("ok scena nuova", p.Cmd("new"));
    }

    [Fact]
    public void DroppedProjectReplacesTheSceneAndDroppedModelIsAdded()
    {
        string n3d = Tmp(".n3d"), glb = Tmp(".glb");
        try
        {
            // The project and the glb are both written while the scene holds two objects. The
            // sphere and plane then raise the count to 4.
            p.Cmd("new; add cilindro; save " + n3d + "; glbexport " + glb + "; add sfera; add piano");
            Assert.Equal(4, Objects(p.State()).Length);
            Assert.StartsWith("ok", p.Cmd("drop " + n3d));
            var st = p.State();
            Assert.Equal(n3d, st["file"]); Assert.False((bool)st["modificato"]);
            Assert.Equal(new[] { "Cubo", "Cilindro 1" }, Objects(st).Select(o => (string)((Dictionary<string, object>)o)["nome"]).ToArray());
            Assert.StartsWith("ok", p.Cmd("drop " + glb));
            // Dropping the glb adds its two objects to the two loaded from the project: 2 + 2 = 4.
            Assert.Equal(4, Objects(p.State()).Length);
            Assert.StartsWith("ERRORE: file non trovato", p.Cmd("drop " + glb + ".manca"));
        }
        finally { File.Delete(n3d); File.Delete(glb); p.Cmd("new"); }
    }

    [Fact]
    public void ImportSaveAndDropAnswerInsteadOfWaitingOnAMessageBox()
    {
        // Tmp("") only builds a fresh name and never creates it, so "nowhere" lies inside a
        // directory that does not exist.
        string stl = Tmp(".stl"), bad = Tmp(".n3d"), nowhere = Path.Combine(Tmp(""), "scena.n3d");
        // un STL di 60001 triangoli: sopra i 60000 la finestra chiederebbe se importarlo
        using (var w = new BinaryWriter(File.Create(stl)))
        {
            // Binary STL layout: an 80-byte header, then an int32 triangle count.
            w.Write(new byte[80]); w.Write(60001);
            // Each triangle is a normal (0,0,1), three corners (i,0,0), (i+1,0,0), (i,1,0), and a
            // 2-byte attribute field.
            for (int i = 0; i < 60001; i++) { foreach (float f in new float[] { 0, 0, 1, i, 0, 0, i + 1, 0, 0, i, 1, 0 }) w.Write(f); w.Write((short)0); }
        }
        File.WriteAllText(bad, "non è un progetto");
        try
        {
            // scena appena creata, quindi non modificata: il salvataggio fallito resta un errore
            Assert.StartsWith("ERRORE: Impossibile salvare", p.Cmd("new; save " + nowhere).Split('\n').Last());
            Assert.EndsWith("Il modello ha 60001 facce: la vista potrebbe diventare lenta.", p.Cmd("import " + stl));
            Assert.Equal(2, Objects(p.State()).Length);
            // A file that cannot be parsed as a project is refused with an error, and the scene
            // keeps its two objects.
            Assert.StartsWith("ERRORE: Impossibile aprire " + Path.GetFileName(bad), p.Cmd("drop " + bad));
            Assert.Equal(2, Objects(p.State()).Length);
        }
        finally { File.Delete(stl); File.Delete(bad); p.Cmd("new"); }
    }
}
