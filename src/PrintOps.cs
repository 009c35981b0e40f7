/* Helpers per la stampa 3D: calcolo dei pezzi da stampare con le scorciatoie
 * su scala/appoggio/orientamento, piu' export .3mf/.stl. */

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

/// <summary>
/// Wraps the print-preparation commands for the current scene. Each command rebuilds the printable
/// pieces from the scene getter, the viewport's Multi value and the scene's print settings. It runs
/// one PrintPrep operation and hands the pieces back to the viewport. Drop, Arrange and FixNormals
/// call the touch action before they change geometry, while Fit and SetPrinter only edit settings.
/// The abstract tool-window base lays controls out top-down from a shared y cursor: Slider and
/// ColorButton advance it by 34 pixels, and Btn leaves it unchanged.
/// </summary>
public class PrintOps
{
    private readonly Viewport3D view;
    private readonly Func<SceneData> sceneF;
    private readonly Action touch;

    public PrintOps(Viewport3D v, Func<SceneData> sc, Action touchAction)
    { view = v; sceneF = sc; touch = touchAction; }

    /// <summary>
    /// The settings are fetched again through the scene getter on every access, so they always
    /// follow whichever scene the getter currently returns.
    /// </summary>
    public PrintSettings Ps { get { return PrintPrep.Of(sceneF()); } }

    public List<PrintPiece> Pieces()
    {
        var pieces = PrintPrep.Pieces(sceneF(), view.Multi, Ps);
        // Pieces are flagged by MarkOutside as soon as they are built, so every caller receives
        // pieces that already carry that state.
        PrintPrep.MarkOutside(pieces, Ps);
        return pieces;
    }

    public List<PrintPiece> Refresh()
    {
        var pieces = Pieces();
        view.SetPrintPieces(pieces);
        return pieces;
    }

    public string Drop()
    {
        var pieces = Pieces();
        if (pieces.Count == 0) return "Nessun oggetto da appoggiare.";
        // The touch action runs before DropToPlate changes the scene, never after.
        touch();
        PrintPrep.DropToPlate(sceneF(), pieces);
        // Dropping moves the pieces, so they are re-marked against the same settings.
        PrintPrep.MarkOutside(pieces, Ps);
        view.SetPrintPieces(pieces);
        // A count of 1 gives the singular "pezzo"; 0 never reaches here.
        return "Appoggiati al piano " + pieces.Count + (pieces.Count == 1 ? " pezzo." : " pezzi.");
    }

    public string Arrange()
    {
        var pieces = Pieces();
        if (pieces.Count == 0) return "Nessun oggetto da disporre.";
        touch();
        string msg = PrintPrep.Arrange(sceneF(), pieces, Ps);
        view.SetPrintPieces(pieces);
        return msg;
    }

    public string Fit()
    {
        var pieces = Pieces();
        if (pieces.Count == 0) return "Nessun oggetto.";
        // Fit does not call touch and only rewrites UnitMm. If FitScale returns 0.5, the message
        // reads "1 unita' = 0.5 mm", with at most two decimals and a dot separator in any culture.
        double s = PrintPrep.FitScale(pieces, Ps);
        Ps.UnitMm = s;
        PrintPrep.MarkOutside(pieces, Ps);
        view.SetPrintPieces(pieces);
        return "Scala adattata al piano: 1 unita' = " + s.ToString("0.##", CultureInfo.InvariantCulture)
             + " mm. Premi Disponi sul piano per sistemare i pezzi.";
    }

    public string Check()
    {
        // The viewport is refreshed before the check, so the preview matches the pieces being
        // reported on.
        var pieces = Refresh();
        return PrintPrep.Check(sceneF(), pieces, Ps);
    }

    public string FixNormals()
    {
        var pieces = Pieces();
        if (pieces.Count == 0) return "Nessun oggetto.";
        touch();
        int n = PrintPrep.FixNormals(sceneF(), pieces, Ps.UnitMm);
        // Invalidate redraws the view, and Refresh rebuilds the pieces from the scene after
        // FixNormals.
        view.Invalidate();
        Refresh();
        return n == 0 ? "Nessuna faccia da rovesciare." : ("Corretto l'orientamento di " + n + (n == 1 ? " oggetto." : " oggetti."));
    }

    public string Export(string path)
    {
        var pieces = Pieces();
        if (pieces.Count == 0) throw new InvalidOperationException("Nessun oggetto visibile da esportare.");
        // The extension is compared in lower case, so ".STL" is exported as STL. Any other
        // extension, or none at all, produces 3MF.
        string ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
        return ext == ".stl" ? PrintPrep.ExportStl(path, pieces, Ps) : PrintPrep.Export3mf(path, pieces, Ps);
    }

    public void SetPrinter(string name)
    {
        var def = PrintPrep.Find(name);
        // An unknown printer name is ignored without a message.
        if (def == null) return;
        var ps = Ps;
        ps.Printer = def.Name;
        // For the custom printer the existing bed sizes stay as they are, while other printers
        // overwrite X, Y and Z.
        if (def.Name != PrintPrep.CustomName)
        { ps.BedX = def.X; ps.BedY = def.Y; ps.BedZ = def.Z; }
        Refresh();
    }
}

/* Form tool: base + helper condivisi. Con NICE_OFFSCREEN=1 la finestra si apre
 * senza prendere il focus. */
public abstract class ToolForm : Form
{
    /// <summary>
    /// Vertical layout cursor for the next row of controls.
    /// </summary>
    protected int y = 12;
    protected readonly ToolTip tips = new ToolTip();

    // schermata silenziosa: niente focus-stealing top-level
    private static readonly bool Quiet = Environment.GetEnvironmentVariable("NICE_OFFSCREEN") == "1";
    /// <summary>
    /// Quiet is read once, when the type is initialized, so changing the variable later has no
    /// effect.
    /// </summary>
    protected override bool ShowWithoutActivation { get { return Quiet; } }
    protected override CreateParams CreateParams
    { get { var cp = base.CreateParams; if (Quiet) cp.ExStyle |= 0x00000080 | 0x08000000; return cp; } }  // TOOLWINDOW|NOACTIVATE

    protected ToolForm(string title, int w, int h)
    {
        Text = title; Width = w; Height = h;
        BackColor = Theme.Bg1; ForeColor = Theme.Text; Font = Theme.Font;
        FormBorderStyle = FormBorderStyle.FixedToolWindow;
        // A manual start position means the caller must set Location itself.
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
    }

    protected TrackBar Slider(string label, int min, int max, int val, Action<int> onChange, string tip = null)
    {
        Controls.Add(new Label { Text = label, Left = 14, Top = y + 4, Width = 110, Height = 20, ForeColor = Theme.Dim });
        // The initial value is clamped to the range, so val 150 with max 100 starts at 100.
        var tb = new TrackBar { Left = 120, Top = y, Width = 200, Height = 30, Minimum = min, Maximum = max,
            Value = Math.Max(min, Math.Min(max, val)), TickStyle = TickStyle.None, BackColor = Theme.Bg1 };
        var lbl = new Label { Left = 324, Top = y + 4, Width = 44, Height = 20, ForeColor = Theme.Text, Text = tb.Value.ToString() };
        // The handler is attached after Value is set, so onChange fires only on later changes, not
        // at construction.
        tb.ValueChanged += delegate { lbl.Text = tb.Value.ToString(); onChange(tb.Value); };
        if (tip != null) tips.SetToolTip(tb, tip);
        Controls.Add(tb); Controls.Add(lbl);
        y += 34;
        return tb;
    }

    protected Button ColorButton(string label, Color c, Action<Color> onChange)
    {
        Controls.Add(new Label { Text = label, Left = 14, Top = y + 5, Width = 110, Height = 20, ForeColor = Theme.Dim });
        var b = new Button { Left = 124, Top = y, Width = 70, Height = 26, FlatStyle = FlatStyle.Flat,
            BackColor = c, UseVisualStyleBackColor = false };
        b.FlatAppearance.BorderColor = Theme.Line;
        // onChange and the button colour change only when the dialog returns OK.
        b.Click += delegate
        {
            using (var cd = new ColorDialog { Color = b.BackColor, FullOpen = true })
                if (cd.ShowDialog(this) == DialogResult.OK) { b.BackColor = cd.Color; onChange(cd.Color); }
        };
        Controls.Add(b);
        y += 34;
        return b;
    }

    /// <summary>
    /// Btn does not advance y, so several buttons can share one row through left, and the caller
    /// moves y afterwards.
    /// </summary>
    protected Button Btn(string text, int left, int width, Action a)
    {
        var b = new Button { Text = text, Left = left, Top = y, Width = width, Height = 26, FlatStyle = FlatStyle.Flat,
            BackColor = Theme.Bg3, ForeColor = Theme.Text, UseVisualStyleBackColor = false };
        b.FlatAppearance.BorderSize = 0;
        b.Click += delegate { a(); };
        Controls.Add(b);
        return b;
    }
}
