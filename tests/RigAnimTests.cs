using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

/// <summary>
/// Rig, poses and the animation bar of the running program, driven as a user drives them:
/// rig bar and bone panel (rig commands), pose menu, key strip and animation menu (animmenu).
/// </summary>
public class RigAnimTests : IClassFixture<ProgramRunner>
{
    readonly ProgramRunner p;
    public RigAnimTests(ProgramRunner runner) { p = runner; }

    Dictionary<string, object> RigState() { return (Dictionary<string, object>)p.State()["rig"]; }

    /// <summary>The scene as the program saves it.</summary>
    SceneData Saved()
    {
        string f = Path.Combine(Path.GetTempPath(), "n3d-rig-" + Guid.NewGuid().ToString("N") + ".n3d");
        try { Assert.StartsWith("ok", p.Cmd("save " + f)); return SceneIO.Load(f); }
        finally { File.Delete(f); }
    }

    /// <summary>Screen point of the scene point at w[i..i+2], through the view's own projection.</summary>
    int[] OnScreen(double[] w, int i)
    {
        return p.Cmd(string.Format(System.Globalization.CultureInfo.InvariantCulture, "project {0} {1} {2}", w[i], w[i + 1], w[i + 2]))
            .Split(' ').Skip(1).Select(int.Parse).ToArray();
    }

    double WeightOf(int v) { return double.Parse(p.Cmd("weightof " + v), System.Globalization.CultureInfo.InvariantCulture); }

    [Fact]
    public void HumanoidIsWeightedPaintedAndPosedWithIk()
    {
        p.Cmd("new; shape 1 1 6; rig on");
        Assert.StartsWith("Scheletro umanoide creato", p.Cmd("humanoid"));
        Assert.Contains("ha già uno scheletro", p.Cmd("humanoid"));
        Assert.Equal(55, Convert.ToInt32(RigState()["ossa"]));
        // i pesi si calcolano solo a posa azzerata; la posa del pannello Osso si annulla
        Assert.Equal("ok L_Upperarm", p.Cmd("bone L_Upperarm 0 0 0 0 0 45"));
        Assert.True((bool)RigState()["posa_attiva"]);
        Assert.Contains("azzera prima la posa", p.Cmd("autoweights"));
        p.Cmd("undo");
        Assert.False((bool)RigState()["posa_attiva"]);
        Assert.StartsWith("Pesi calcolati su 1 oggetto", p.Cmd("autoweights"));
        SceneData s = Saved();
        int n = s.Objects[0].MV.Length / 3;
        Assert.True(Rig.IsRigged(s.Objects[0]));

        // pennello: il peso della testa dipinto sul punto al centro della faccia davanti (+Z)
        double[] mv = s.Objects[0].MV;
        int v = Enumerable.Range(0, n).OrderBy(i => Math.Abs(mv[i * 3]) + Math.Abs(mv[i * 3 + 1] - 1) - mv[i * 3 + 2]).First();
        p.Cmd("bone Head");
        double w0 = WeightOf(v);
        int[] c = OnScreen(mv, v * 3);
        Assert.StartsWith("ok", p.Cmd("weightmode on; weightpaint " + (c[0] - 20) + " " + c[1] + " " + (c[0] + 20) + " " + c[1] + " 30 100").Split('\n').Last());
        Assert.True(WeightOf(v) > w0 + 0.5);
        p.Cmd("smoothweights; normweights; weightmode off");
        foreach (SceneObject o in Saved().Objects)
            for (int i = 0; i < n; i++) Assert.Equal(1.0, o.SkW.Skip(i * 4).Take(4).Sum(), 6);

        // IK: con «Sposta» la mano trascinata in su piega avambraccio e braccio, la spalla resta
        Assert.Equal("ok IK attiva catena 2", p.Cmd("ik on 2; view fronte").Split('\n')[0]);
        Func<SceneData, string, int> bi = (d, nm) => d.Bones.FindIndex(b => b.Name == nm);
        double[][] r = Rig.Worlds(s.Bones, true);
        int[] h = OnScreen(r[bi(s, "L_Hand")], 12), sh = OnScreen(r[bi(s, "L_Upperarm")], 12);
        // verso un punto sopra il gomito: il braccio si piega
        string to = (h[0] + sh[0]) / 2 + " " + (h[1] - (h[0] - sh[0]) / 2);
        p.Cmd("bone L_Hand; tool move; mouse down " + h[0] + " " + h[1] + "; mouse move " + to + "; mouse up " + to);
        SceneData q = Saved();
        double[][] m = Rig.Worlds(q.Bones, true);
        Assert.True(m[bi(q, "L_Hand")][13] > r[bi(s, "L_Hand")][13] + 0.05);
        Assert.True(q.Bones[bi(q, "L_Forearm")].Posed && !q.Bones[bi(q, "L_Clavicle")].Posed);
        Assert.Equal(r[bi(s, "L_Upperarm")][13], m[bi(q, "L_Upperarm")][13], 9);
        p.Cmd("ik off; tool rotate; view libera; new");
    }

    [Fact]
    public void BonesAreAddedRenamedMirroredAndDeletedWithUndo()
    {
        p.Cmd("new; rig on");
        Assert.Contains("scegline prima uno", p.Cmd("delbone"));
        p.Cmd("addbone; addbone");
        Assert.Equal("ok", p.Cmd("renamebone L_Dito"));
        Assert.Equal("ok modo scheletro", p.Cmd("rigrest on"));
        Assert.StartsWith("Specchiate 1 ossa", p.Cmd("mirrorbone"));
        SceneData s = Saved();
        Assert.Equal(new[] { "Osso 1", "L_Dito", "R_Dito" }, s.Bones.Select(b => b.Name).ToArray());
        Assert.Equal(new[] { -1, 0, 0 }, s.Bones.Select(b => b.Parent).ToArray());
        // le pose predefinite chiedono uno scheletro umano
        Assert.StartsWith("ERRORE", p.Cmd("rigrest off; posepreset Corre").Split('\n').Last());
        // elimina la radice: i figli passano al padre (nessuno), annulla la rimette
        p.Cmd("bone #0; delbone");
        Assert.Equal(new[] { "L_Dito", "R_Dito" }, Saved().Bones.Select(b => b.Name).ToArray());
        p.Cmd("undo");
        Assert.Equal(3, Convert.ToInt32(RigState()["ossa"]));
        p.Cmd("new");
    }

    [Fact]
    public void PosesArePresetSavedAppliedAndDeletedWithUndo()
    {
        p.Cmd("new; rig on; humanoid; anim on");
        Assert.StartsWith("ok", p.Cmd("animmenu pose Pose Saluto"));
        Assert.True((bool)RigState()["posa_attiva"]);
        p.Cmd("animmenu pose Salva saluto; animmenu pose Posa di base");
        Assert.False((bool)RigState()["posa_attiva"]);
        p.Cmd("animmenu pose saluto");
        SceneData s = Saved();
        Assert.Equal("saluto", s.Poses.Single().Name);
        double[] now = AnimUtil.Capture(s);
        for (int i = 0; i < now.Length; i++) Assert.Equal(s.Poses[0].P[i], now[i], 9);
        Assert.StartsWith("ok", p.Cmd("animmenu pose Elimina saluto"));
        Assert.EndsWith("pose salvate: 0", p.Cmd("animstate"));
        p.Cmd("undo");
        Assert.EndsWith("pose salvate: 1", p.Cmd("animstate"));
        p.Cmd("new");
    }

    [Fact]
    public void KeysFramesAndAnimationsThroughTheAnimationBar()
    {
        p.Cmd("new; rig on; humanoid; anim on");
        // con «Auto» una posa applicata diventa la chiave del fotogramma; senza, no
        p.Cmd("aframe 8; posepreset Corre; aframe 9; animmenu bar Auto; posepreset Inchino");
        Assert.EndsWith("chiavi: 1 8 | pose salvate: 0", p.Cmd("animstate"));
        p.Cmd("aframe 8; delkey; aframe 5; akey; animmenu key Copia; aframe 12; animmenu key Incolla");
        Assert.Contains("chiavi: 1 5 12 |", p.Cmd("animstate"));
        p.Cmd("aframe 3; animmenu key Inserisci");
        Assert.Contains("lunghezza 25 ciclo True fotogramma 3 chiavi: 1 6 13 |", p.Cmd("animstate"));
        p.Cmd("aframe 6; animmenu key Elimina");
        Assert.Contains("lunghezza 24 ciclo True fotogramma 6 chiavi: 1 12 |", p.Cmd("animstate"));
        p.Cmd("aframe 12; dupkey");
        Assert.Contains("fotogramma 13 chiavi: 1 12 13 |", p.Cmd("animstate"));

        // senza ciclo la riproduzione si ferma sull'ultimo fotogramma
        p.Cmd("animmenu bar Ciclo; animlen 6; animfps 60; aframe 1; animplay");
        Thread.Sleep(1500);
        Assert.StartsWith("Animazione 1 fps 60 lunghezza 6 ciclo False fotogramma 6 chiavi:", p.Cmd("animstate"));

        // menu Animazione: duplica, rinomina, ripeti, inverti, accoda, specchia, elimina, nuova
        p.Cmd("animlen 20; animmenu anim Duplica; animmenu anim Rinomina Corsa; animmenu anim Ripeti 2");
        Assert.Matches("lunghezza 40 .* chiavi: 1 12 13 21 32 33 \\|", p.Cmd("animstate"));
        Assert.Equal("ok Corsa (inversa) (6 chiavi, 40 fotogrammi)", p.Cmd("animmenu anim Inverti"));
        Assert.Contains("chiavi: 8 9 20 28 29 40 |", p.Cmd("animstate"));
        // accodata dopo la lunghezza dell'animazione attuale (20)
        p.Cmd("animselect 1; animmenu anim Accoda Corsa");
        Assert.Contains("lunghezza 60 ciclo False fotogramma 1 chiavi: 1 12 13 21 32 33 41 52 53 |", p.Cmd("animstate"));
        Assert.StartsWith("ok Animazione 1 + Corsa (specchiata)", p.Cmd("animmenu anim Specchia"));
        Assert.StartsWith("ok Animazione 1 (", p.Cmd("animmenu anim Elimina"));
        Assert.StartsWith("ok Passo (1 chiavi", p.Cmd("animmenu anim Nuova Passo"));
        Assert.Equal(5, p.Cmd("animlist").Split('|').Length);
        p.Cmd("undo; undo");
        Assert.Equal(5, p.Cmd("animlist").Split('|').Length);
        p.Cmd("new");
    }
}
