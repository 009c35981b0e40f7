/*
 * Runs the built program under Mono as a child process with each check or measuring switch, and
 * asserts on its exit code and console text. Exec is the shared launcher, and the import tests use
 * it too. CheckModePasses expects exit code 0 from every self-check mode.
 * MeasuringModesRunToTheirEnd feeds a hand-written cube OBJ to the measuring modes, then inspects
 * a saved screenshot.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

/// <summary>
/// The program's own check modes, run as a user runs them: the built exe under Mono.
/// </summary>
public class CheckModeTests
{
    internal static int Exec(out string output, int timeoutMs, params string[] args)
    {
        // Every argument is wrapped in quotes so a temp path with spaces stays one argument; the
        // working directory is the exe's own folder.
        var psi = new ProcessStartInfo("mono", "\"" + ProgramRunner.Exe + "\" " + string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\"")))
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Path.GetDirectoryName(ProgramRunner.Exe) };
        using (var p = Process.Start(psi))
        {
            // Standard error is drained asynchronously while standard output is read to its end,
            // so neither pipe can fill up and block the child.
            var err = p.StandardError.ReadToEndAsync();
            output = p.StandardOutput.ReadToEnd();
            // On timeout the child is killed, a failing kill is ignored, and the exception names
            // the arguments.
            if (!p.WaitForExit(timeoutMs)) { try { p.Kill(); } catch { } throw new TimeoutException(string.Join(" ", args)); }
            output += err.Result;
            return p.ExitCode;
        }
    }

    [Theory]
    [InlineData("--self-test")]
    [InlineData("--csgtest")]
    [InlineData("--editops")]
    [InlineData("--modelops")]
    [InlineData("--rigtools")]
    [InlineData("--shapetest")]
    [InlineData("--uvtest")]
    [InlineData("--animadv")]
    [InlineData("--retarget")]
    [InlineData("--printtest")]
    [InlineData("--animtest")]
    public void CheckModePasses(string mode)
    {
        string output;
        int rc = Exec(out output, 300000, mode);
        Assert.True(rc == 0, mode + " uscita " + rc + ":\n" + output);
    }

    [Fact]
    public void MeasuringModesRunToTheirEnd()
    {
        string dir = Path.Combine(Path.GetTempPath(), "n3d-modes-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            string obj = Path.Combine(dir, "cubo.obj");
            // A cube of side 2: eight corners and six quad faces, with OBJ's 1-based indices.
            File.WriteAllText(obj, "v -1 -1 -1\nv 1 -1 -1\nv 1 1 -1\nv -1 1 -1\nv -1 -1 1\nv 1 -1 1\nv 1 1 1\nv -1 1 1\n"
                + "f 1 4 3 2\nf 5 6 7 8\nf 1 2 6 5\nf 2 3 7 6\nf 3 4 8 7\nf 4 1 5 8\n");
            string output;
            Assert.Equal(0, Exec(out output, 120000, "--gizmo"));
            Assert.Contains("pallino X ->", output); Assert.Contains("cerchio esterno ->", output);
            Assert.Equal(0, Exec(out output, 120000, "--paint", obj));
            Assert.Contains("ms a fotogramma", output);
            Assert.Equal(0, Exec(out output, 120000, "--bench", obj));
            Assert.Contains("oggetto piu' grande:", output); Assert.Contains("vista realistica", output);
            Assert.Equal(0, Exec(out output, 300000, "--profile"));
            Assert.NotEqual("", output.Trim());
            string png = Path.Combine(dir, "shot.png");
            Assert.Equal(0, Exec(out output, 120000, "--shot", png));
            // la finestra con i suoi pannelli, non un colore solo
            var colours = new System.Collections.Generic.HashSet<int>();
            using (var b = new System.Drawing.Bitmap(png))
            {
                Assert.True(b.Width > 100 && b.Height > 100);
                // Every fourth pixel in both directions is sampled; more than 20 distinct colours
                // shows a full window rather than a blank fill.
                for (int y = 0; y < b.Height; y += 4) for (int x = 0; x < b.Width; x += 4) colours.Add(b.GetPixel(x, y).ToArgb());
            }
            Assert.True(colours.Count > 20, colours.Count + " colori");
        }
        finally { try { Directory.Delete(dir, true); } catch { } }
    }
}
