/*
 * A window for preparing scene objects for 3D printing. Its controls set the bed size, scale,
 * margins, spacing and options, and its buttons hand drop, arrange, normal fixing, checking and
 * export to a PrintOps instance. Control handlers write into the PrintSettings object that
 * PrintOps also reads. Sync copies that object back into the controls with the sync flag raised,
 * so the handlers skip those echoes. Apply pushes every numeric field before arrange, check and
 * export, so those actions see the current numbers.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Windows.Forms;

public class PrintForm : ToolForm {
    readonly Viewport3D view;
    readonly PrintOps ops;
    readonly PrintSettings ps;
    readonly TextBox report;
    readonly Label status;
    ComboBox printer;
    ComboBox openWith;
    NumericUpDown nx, ny, nz, nScale, nMargin, nGap;
    /// <summary>
    /// True while the form fills controls from code. The printer, bed, scale, margin and gap
    /// handlers return at once while it is set, so those writes are not fed back into ps.
    /// </summary>
    bool sync;

    public PrintForm(Viewport3D v, Func<SceneData> sceneF, Action touch)
        : base("Stampa 3D", 470, 700) {
        view = v;
        ops = new PrintOps(v, sceneF, touch);
        // The same settings object ops works on, so every edit made here is seen by ops directly.
        ps = ops.Ps;
        // Label helper: the label sits 4 px below the row top to line up with the inputs beside
        // it.
        Func<string, int, int, int, Label> L = (t, x, yy, w) => {
            Label a = new Label { Text = t, Left = x, Top = yy + 4, Width = w, Height = 20, ForeColor = Theme.Dim };
            Controls.Add(a);
            return a; };
        // Number box helper: the start value is clamped into [min, max], because NumericUpDown
        // throws on an out-of-range Value. The step is 0.5 when decimals are shown and 1
        // otherwise.
        Func<int, int, int, decimal, decimal, decimal, int, NumericUpDown> Nm = (x, yy, w, min, max, val, dec) => {
            NumericUpDown a = new NumericUpDown {
                Left = x, Top = yy, Width = w, Minimum = min, Maximum = max, DecimalPlaces = dec,
                Increment = dec > 0 ? 0.5m : 1, Value = Math.Max(min, Math.Min(max, val)),
                BackColor = Theme.Bg3, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle };
            Controls.Add(a);
            return a; };
        // Button helper: the argument order is text, x, width, y, action, tooltip, with width
        // before y, unlike L and Nm. A null tip adds no tooltip.
        Func<string, int, int, int, Action, string, Button> B = (t, x, w, yy, a, tip) => {
            Button b = new Button {
                Text = t, Left = x, Top = yy, Width = w, Height = 28, FlatStyle = FlatStyle.Flat,
                BackColor = Theme.Bg3, ForeColor = Theme.Text, UseVisualStyleBackColor = false };
            b.FlatAppearance.BorderSize = 0;
            b.Click += delegate { a(); };
            if (tip != null) tips.SetToolTip(b, tip);
            Controls.Add(b);
            return b; };

        // y is the running row position; each section adds its own height before the next row.
        L("Stampante", 14, y, 90);
        printer = new ComboBox { Left = 108, Top = y, Width = 334, DropDownStyle = ComboBoxStyle.DropDownList,
            FlatStyle = FlatStyle.Flat, BackColor = Theme.Bg3, ForeColor = Theme.Text };
        foreach (PrinterDef p in PrintPrep.Printers) printer.Items.Add(p.Name);
        Controls.Add(printer);
        y += 32;

        L("Piano (mm)", 14, y, 90);
        nx = Nm(108, y, 70, 20, 1000, (decimal)ps.BedX, 0);
        ny = Nm(184, y, 70, 20, 1000, (decimal)ps.BedY, 0);
        nz = Nm(260, y, 70, 20, 1000, (decimal)ps.BedZ, 0);
        Controls.Add(new Label { Text = "larghezza × profondità × altezza", Left = 336, Top = y + 1,
            Width = 120, Height = 28, ForeColor = Theme.Dim, Font = new Font("Segoe UI", 7.5f) });
        y += 34;

        L("Scala", 14, y, 90);
        nScale = Nm(108, y, 80, 0.01m, 5000, (decimal)ps.UnitMm, 2);
        L("mm per unità", 194, y, 90);
        // After Fit, Sync reloads every control from ps, so values ops changed show in the boxes
        // without firing the handlers.
        B("Adatta al piano", 290, 152, y - 1, delegate { Say(ops.Fit()); Sync(); },
            "Calcola la scala più grande con cui tutti i pezzi entrano sul piano");
        y += 34;

        L("Margine bordo", 14, y, 90);
        nMargin = Nm(108, y, 60, 0, 60, (decimal)ps.Margin, 1);
        L("Distanza pezzi", 190, y, 90);
        nGap = Nm(284, y, 60, 0, 60, (decimal)ps.Gap, 1);
        L("mm", 350, y, 30);
        y += 34;

        CheckBox cbSel = new CheckBox { Text = "Solo gli oggetti scelti", Left = 14, Top = y, Width = 200,
            ForeColor = Theme.Text, Checked = ps.OnlySelected };
        CheckBox cbTog = new CheckBox { Text = "Un solo pezzo (non separare)", Left = 220, Top = y, Width = 230,
            ForeColor = Theme.Text, Checked = ps.Together };
        Controls.Add(cbSel); Controls.Add(cbTog);
        y += 26;
        CheckBox cbShow = new CheckBox { Text = "Mostra il piano nella vista", Left = 14, Top = y, Width = 260,
            ForeColor = Theme.Text, Checked = ps.Show };
        Controls.Add(cbShow);
        y += 32;

        B("Appoggia al piano", 14, 140, y, delegate { Say(ops.Drop()); },
            "Porta ogni pezzo a contatto con il piano (altezza 0)");
        // Apply runs first so that arranging uses the current gap, which its own handler only
        // stores.
        B("Disponi sul piano", 160, 140, y, delegate { Apply(); Say(ops.Arrange()); },
            "Mette i pezzi in righe sul piano, centrati e appoggiati");
        B("Correggi normali", 306, 136, y, delegate { Say(ops.FixNormals()); },
            "Rovescia le facce degli oggetti chiusi con le facce rivolte all'interno");
        y += 36;

        // The report text is converted to CRLF, because a multiline TextBox only breaks lines on
        // "\r\n".
        B("Controlla…", 14, 140, y, delegate { Apply(); report.Text = ops.Check().Replace("\n", "\r\n"); Say("Controllo eseguito."); },
            "Dimensioni, volume, buchi nella maglia, sporgenze e peso");
        y += 34;
        report = new TextBox {
            Left = 14, Top = y, Width = 428, Height = 250, Multiline = true, ReadOnly = true,
            ScrollBars = ScrollBars.Vertical, BackColor = Theme.Bg2, ForeColor = Theme.Text,
            BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 8.5f) };
        report.Text = "Scegli la stampante, imposta la scala (o «Adatta al piano»), poi «Disponi sul piano» e «Controlla…». Nella vista il piano è azzurro (il lato arancione è il davanti); i pezzi sono verdi se entrano, rossi se escono.";
        Controls.Add(report);
        y += 258;

        L("Apri con", 14, y, 90);
        openWith = new ComboBox { Left = 108, Top = y, Width = 334, DropDownStyle = ComboBoxStyle.DropDownList,
            FlatStyle = FlatStyle.Flat, BackColor = Theme.Bg3, ForeColor = Theme.Text };
        // Index 0 is the "don't open" entry, so slicer i sits at combo index i+1; Export undoes
        // that offset.
        openWith.Items.Add("(non aprire)");
        List<KeyValuePair<string, string>> slicers = PrintPrep.Slicers();
        foreach (var s in slicers) openWith.Items.Add(s.Key);
        // The first slicer found is preselected; with no slicers the choice stays on "don't open".
        openWith.SelectedIndex = slicers.Count > 0 ? 1 : 0;
        Controls.Add(openWith);
        y += 34;
        B("Esporta 3MF…", 14, 210, y, delegate { Apply(); Export("3MF", "3mf"); },
            "Consigliato per Bambu Studio, OrcaSlicer, PrusaSlicer, Cura: posizioni sul piano, unità in millimetri e colore");
        B("Esporta STL…", 232, 210, y, delegate { Apply(); Export("STL", "stl"); },
            "File STL binario in millimetri con tutti i pezzi, con le posizioni sul piano");
        y += 34;
        status = new Label { Left = 14, Top = y + 2, Width = 428, Height = 36,
            ForeColor = Theme.Sel };
        Controls.Add(status);

        // Controls are filled before any handler is attached, so this first fill triggers none of
        // them.
        Sync();
        printer.SelectedIndexChanged += delegate {
            if (sync) return;
            // ops applies the chosen printer, then Sync loads its bed size into the three boxes.
            ops.SetPrinter((string)printer.SelectedItem);
            Sync();
            Say("Stampante: " + ps.Printer + " (" + ps.BedX + " x " + ps.BedY + " x " + ps.BedZ + " mm).");
        };
        // Editing the bed by hand marks the printer as custom when the current name is unknown, or
        // when it is a named printer whose size no longer matches. For example, a 256×256×256
        // printer with Z set to 200 becomes custom. The flag is raised around the combo change so
        // SetPrinter is not called.
        EventHandler dim = delegate {
            if (sync) return;
            ps.BedX = (double)nx.Value; ps.BedY = (double)ny.Value; ps.BedZ = (double)nz.Value;
            PrinterDef hit = PrintPrep.Find(ps.Printer);
            if (hit == null || (hit.Name != PrintPrep.CustomName
                    && (hit.X != ps.BedX || hit.Y != ps.BedY || hit.Z != ps.BedZ))) {
                ps.Printer = PrintPrep.CustomName;
                sync = true; printer.SelectedItem = PrintPrep.CustomName; sync = false;
            }
            ops.Refresh();
        };
        nx.ValueChanged += dim; ny.ValueChanged += dim; nz.ValueChanged += dim;
        nScale.ValueChanged += delegate { if (sync) return; ps.UnitMm = (double)nScale.Value; ops.Refresh(); };
        nMargin.ValueChanged += delegate { if (sync) return; ps.Margin = (double)nMargin.Value; ops.Refresh(); };
        // Only the gap is stored, with no Refresh; it is applied when Arrange or Apply runs.
        nGap.ValueChanged += delegate { if (sync) return; ps.Gap = (double)nGap.Value; };
        // The checkboxes need no sync guard, because Sync never sets them.
        cbSel.CheckedChanged += delegate { ps.OnlySelected = cbSel.Checked; ops.Refresh(); };
        cbTog.CheckedChanged += delegate { ps.Together = cbTog.Checked; ops.Refresh(); };
        // Showing the bed only needs a redraw, not a Refresh.
        cbShow.CheckedChanged += delegate { ps.Show = cbShow.Checked; view.Invalidate(); };
        // Clears the pieces handed to the view when the form closes.
        FormClosed += delegate { view.SetPrintPieces(null); };
        ops.Refresh();
    }

    /// <summary>
    /// Copies all six numeric controls into ps without relying on their change events.
    /// </summary>
    void Apply() {
        ps.BedX = (double)nx.Value; ps.BedY = (double)ny.Value; ps.BedZ = (double)nz.Value;
        ps.UnitMm = (double)nScale.Value; ps.Margin = (double)nMargin.Value; ps.Gap = (double)nGap.Value;
    }
    void Sync() {
        // try/finally makes sure the flag is lowered even if a Value assignment throws.
        sync = true;
        try {
            printer.SelectedItem = ps.Printer;
            // An unknown printer name leaves the selection at -1, so the custom entry is chosen
            // instead.
            if (printer.SelectedIndex < 0) printer.SelectedItem = PrintPrep.CustomName;
            nx.Value = (decimal)ps.BedX; ny.Value = (decimal)ps.BedY; nz.Value = (decimal)ps.BedZ;
            // The scale is clamped to 0.01–5000, because ops may produce a value outside the box's
            // range.
            nScale.Value = Math.Max(nScale.Minimum, Math.Min(nScale.Maximum, (decimal)ps.UnitMm));
            nMargin.Value = (decimal)ps.Margin;
            nGap.Value = (decimal)ps.Gap;
        } finally { sync = false; }
        // Redraw so the view shows the bed and pieces with the reloaded settings.
        view.Invalidate();
    }
    void Say(string s) { status.Text = s; }

    void Export(string kind, string ext) {
        using (SaveFileDialog d = new SaveFileDialog()) {
            // For example, kind "3MF" and ext "3mf" give the filter "3MF (*.3mf)|*.3mf".
            d.Filter = kind + " (*." + ext + ")|*." + ext;
            d.Title = "Esporta per la stampa 3D";
            d.OverwritePrompt = true;
            // If the dialog is cancelled, nothing is exported.
            if (d.ShowDialog(this) != DialogResult.OK) return;
            Cursor = Cursors.WaitCursor;
            try {
                string info = ops.Export(d.FileName);
                Say("Esportato " + Path.GetFileName(d.FileName) + ": " + info + ".");
                // Open in the chosen slicer after export, if asked
                List<KeyValuePair<string, string>> slicers = PrintPrep.Slicers();
                // Maps the combo index back to the slicer list; "(non aprire)" gives -1 and the
                // bounds check skips opening.
                int k = openWith.SelectedIndex - 1;
                if (k >= 0 && k < slicers.Count) PrintPrep.OpenWith(slicers[k].Value, d.FileName);
            } catch (Exception ex) {
                // Any failure in export or in opening the slicer is shown in a message box, and
                // the finally block restores the cursor.
                MessageBox.Show(this, ex.Message, "Impossibile esportare", MessageBoxButtons.OK, MessageBoxIcon.Error);
            } finally { Cursor = Cursors.Default; }
        }
    }
}
