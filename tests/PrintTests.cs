using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>
/// 3D print preparation run through the program's print* commands, with the exported STL and 3MF
/// read back as a slicer reads them.
/// </summary>
public class PrintTests : IClassFixture<ProgramRunner>
{
    readonly ProgramRunner p;
    public PrintTests(ProgramRunner runner) { p = runner; }

    /// <summary>Triangles as corner points, rounded to 1/1000 mm so shared corners meet.</summary>
    static List<double[][]> ReadStl(string f)
    {
        byte[] b = File.ReadAllBytes(f);
        var t = new List<double[][]>();
        for (int i = 0, n = BitConverter.ToInt32(b, 80); i < n; i++)
            t.Add(Enumerable.Range(0, 3).Select(k => Enumerable.Range(0, 3).Select(c => Math.Round(BitConverter.ToSingle(b, 84 + 50 * i + 12 + 12 * k + 4 * c), 3)).ToArray()).ToArray());
        return t;
    }

    static List<List<double[][]>> Read3mf(string f)
    {
        var inv = CultureInfo.InvariantCulture;
        using (var z = new ZipArchive(File.OpenRead(f)))
        using (var r = new StreamReader(z.GetEntry("3D/3dmodel.model").Open()))
        {
            string xml = r.ReadToEnd();
            Assert.Contains("unit=\"millimeter\"", xml);
            var objs = new List<List<double[][]>>();
            foreach (Match m in Regex.Matches(xml, "<mesh>(.*?)</mesh>", RegexOptions.Singleline))
            {
                var v = Regex.Matches(m.Value, "<vertex x=\"([^\"]+)\" y=\"([^\"]+)\" z=\"([^\"]+)\"").Cast<Match>()
                    .Select(x => Enumerable.Range(1, 3).Select(k => Math.Round(double.Parse(x.Groups[k].Value, inv), 3)).ToArray()).ToArray();
                objs.Add(Regex.Matches(m.Value, "<triangle v1=\"(\\d+)\" v2=\"(\\d+)\" v3=\"(\\d+)\"").Cast<Match>()
                    .Select(x => Enumerable.Range(1, 3).Select(k => v[int.Parse(x.Groups[k].Value)]).ToArray()).ToList());
            }
            return objs;
        }
    }

    /// <summary>
    /// Closed and outward: every edge a→b has its b→a, and the enclosed volume is positive.
    /// Returns the volume in mm³.
    /// </summary>
    static double ClosedVolume(List<double[][]> tris)
    {
        Func<double[], string> key = q => string.Join(",", q);
        var edges = new Dictionary<string, int>();
        double vol = 0;
        foreach (double[][] t in tris)
        {
            for (int k = 0; k < 3; k++)
            {
                string e = key(t[k]) + ">" + key(t[(k + 1) % 3]);
                edges[e] = edges.TryGetValue(e, out int n) ? n + 1 : 1;
            }
            double[] a = t[0], b = t[1], c = t[2];
            vol += (a[0] * (b[1] * c[2] - b[2] * c[1]) - a[1] * (b[0] * c[2] - b[2] * c[0]) + a[2] * (b[0] * c[1] - b[1] * c[0])) / 6;
        }
        foreach (var e in edges)
        {
            string[] ab = e.Key.Split('>');
            Assert.True(edges.TryGetValue(ab[1] + ">" + ab[0], out int back) && back == e.Value, "spigolo aperto " + e.Key);
        }
        Assert.True(vol > 0, "volume " + vol);
        return vol;
    }

    [Fact]
    public void CubeAndSphereExportClosedInMillimetresOnTheBedAndAHoleIsReported()
    {
        string stl = Path.Combine(Path.GetTempPath(), "n3d-print-" + Guid.NewGuid().ToString("N") + ".stl"), mf = Path.ChangeExtension(stl, ".3mf");
        try
        {
            Assert.Equal("ok finestra stampa 3D", p.Cmd("printwin"));
            // il cubo specchiato ha le facce girate verso l'interno: «Correggi normali» lo rimette
            p.Cmd("new; add sfera; move 3 2 0; scale \"Cubo\" -1 1 1");
            Assert.Equal("ok Bambu Lab A1 mini 180x180x180", p.Cmd("printset bambu lab a1 mini"));
            Assert.Equal("ok scala 10", p.Cmd("printscale 10"));
            p.Cmd("printopts off off 5 5");
            Assert.Equal("Corretto l'orientamento di 1 oggetto.", p.Cmd("printfix"));
            Assert.StartsWith("Appoggiati al piano 2 pezzi", p.Cmd("printdrop"));
            Assert.StartsWith("Disposti 2 pezzi", p.Cmd("printarrange"));
            Assert.Contains("Nessun problema bloccante", p.Cmd("printcheck"));
            Assert.Equal("ok 412 triangoli, 2 pezzi, in millimetri", p.Cmd("printexport " + stl));
            Assert.StartsWith("ok", p.Cmd("printexport " + mf));
            List<double[][]> all = ReadStl(stl);
            List<List<double[][]>> pieces = Read3mf(mf);
            Assert.Equal(2, pieces.Count);
            Assert.Equal(all.Count, pieces.Sum(x => x.Count));
            // il cubo 2×2×2 a 10 mm per unità: 8000 mm³, appoggiato a z = 0 e dentro il piano di 180 mm
            Assert.Equal(8000, ClosedVolume(pieces[0]), 0);
            foreach (List<double[][]> pc in pieces)
            {
                ClosedVolume(pc);
                var pts = pc.SelectMany(t => t).ToArray();
                Assert.Equal(0, pts.Min(q => q[2]), 3);
                Assert.True(pts.All(q => q[0] >= 0 && q[0] <= 180 && q[1] >= 0 && q[1] <= 180), "fuori dal piano");
            }
            // il piano si mostra nella vista, con la misura scritta
            Assert.Equal("ok piano visibile", p.Cmd("printshow on"));
            // un buco: una faccia tolta in modifica forma
            p.Cmd("select Cubo; edit on; elem face; selfaces 0; delete; edit off");
            string chk = p.Cmd("printcheck");
            Assert.Contains("4 spigoli aperti (buchi)", chk); Assert.Contains("1 problema da risolvere", chk);
        }
        finally { File.Delete(stl); File.Delete(mf); p.Cmd("printshow off; new"); }
    }
}
