using System;
using System.Drawing;
using System.Windows.Forms;

// Immagine di riferimento per una vista: quando modelli basandoti su uno
// schizzo 2D, l'immagine caricata appare SOLO nella vista in cui l'hai
// caricata. È salvata nel progetto, così riapre dove l'hai messa.
public class RefForm : Form {
    private SceneData scene;
    private Viewport3D view;
    private Action changed;
    private int plane;
    private RefImg refImg;        // la richiesta di immagine della vista aperta
    NumericUpDown size, ox, oy;
    TrackBar op;
    CheckBox show;
    Label state;
    /// <summary>
    /// Set while LoadControls copies values into the controls, so that the ValueChanged events this raises
    /// do not write half-loaded values back into refImg.
    /// </summary>
    bool sync;

    static Label L(string t, int x, int y, int w) {
        return new Label() { Text = t, Left = x, Top = y, Width = w, Height = 22, ForeColor = Theme.Dim, TextAlign = ContentAlignment.MiddleLeft };
    }
    static Button B(string t, int x, int y, int w) {
        Button b = new Button() { Text = t, Left = x, Top = y, Width = w, Height = 30,
            FlatStyle = FlatStyle.Flat, BackColor = Theme.Bg3, ForeColor = Theme.Text,
            Cursor = Cursors.Hand, UseVisualStyleBackColor = false };
        b.FlatAppearance.BorderSize = 0;
        return b;
    }
    /// <summary>
    /// Every spinner calls Apply on change, so each step edits refImg and repaints at once.
    /// </summary>
    NumericUpDown N(int x, int y, decimal min, decimal max, decimal val) {
        NumericUpDown n = new NumericUpDown() { Left = x, Top = y, Width = 80, Minimum = min, Maximum = max,
            DecimalPlaces = 2, Increment = 0.25m, Value = val, BackColor = Theme.Bg3, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle };
        n.ValueChanged += (o, e) => Apply();
        return n;
    }

    public RefForm(SceneData scene, Viewport3D v, int viewPlane, Action onChanged) {
        this.scene = scene; view = v; plane = viewPlane; changed = onChanged; refImg = scene.RefFor(plane, true);
        // Planes 0 to 4 have their own names; any other value is labelled as the bottom view.
        string vista = plane==0?"di fronte":plane==1?"di lato (destra)":plane==2?"dall'alto"
                     : plane==3?"da dietro":plane==4?"di lato (sinistra)":"dal basso";
        Text = "Immagine di riferimento — vista " + vista;
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
        ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(360, 270);
        BackColor = Theme.Bg1; ForeColor = Theme.Text; Font = Theme.Font;

        Button pick = B("Scegli immagine…", 14, 14, 160); pick.Click += (o, e) => Pick(); Controls.Add(pick);
        Button rm = B("Rimuovi", 184, 14, 90); rm.Click += (o, e) => Remove(); Controls.Add(rm);

        state = new Label() { Left = 14, Top = 50, Width = 332, Height = 36, ForeColor = Theme.Dim };
        Controls.Add(state);

        Controls.Add(L("Larghezza", 14, 92, 100)); size = N(120, 92, 0.1m, 500, 10m); Controls.Add(size);
        Controls.Add(L("Posizione X", 14, 124, 100)); ox = N(120, 124, -500, 500, 0); Controls.Add(ox);
        Controls.Add(L("Posizione Y", 14, 156, 100)); oy = N(120, 156, -500, 500, 0); Controls.Add(oy);
        Controls.Add(L("Opacità", 14, 188, 100));
        // Opacity is in percent and never goes below 5.
        op = new TrackBar() { Left = 116, Top = 184, Width = 232, Minimum = 5, Maximum = 100, TickFrequency = 19, Value = 50 };
        op.ValueChanged += (o, e) => Apply(); Controls.Add(op);

        show = new CheckBox() { Text = "Mostra l'immagine", Left = 14, Top = 228, Width = 200, ForeColor = Theme.Text, Checked = true };
        show.CheckedChanged += (o, e) => Apply(); Controls.Add(show);

        Button close = B("Chiudi", 256, 232, 90); close.Click += (o, e) => Close(); Controls.Add(close);

        LoadControls();
    }

    void LoadControls() {
        sync = true;
        // NumericUpDown throws if Value is outside Minimum..Maximum, so stored values are clamped
        // first. For example, a size of 0.05 shows as 0.1 and 800 shows as 500.
        size.Value = (decimal)Math.Max(0.1, Math.Min(500, refImg.Size));
        ox.Value = (decimal)Math.Max(-500, Math.Min(500, refImg.X));
        oy.Value = (decimal)Math.Max(-500, Math.Min(500, refImg.Y));
        // Stored opacity is 0..1 and the slider is 5..100. For example, 0.333 becomes 33 and 0.01
        // becomes 5.
        op.Value = (int)Math.Max(5, Math.Min(100, Math.Round(refImg.Opacity * 100)));
        show.Checked = refImg.Show;
        sync = false;
        UpdateState();
    }

    void UpdateState() {
        bool has = !string.IsNullOrEmpty(refImg.Image);
        state.Text = has ? "Immagine caricata per questa vista (salvata dentro il progetto). Si vede solo in questa vista."
                         : "Nessuna immagine per questa vista: scegline una da ricalcare. Si vedrà solo in questa vista.";
        // Without an image, the layout controls stay disabled but keep their values.
        foreach (Control c in new Control[] { size, ox, oy, op, show }) c.Enabled = has;
    }

    void Apply() {
        if (sync) return;
        refImg.Size = (double)size.Value; refImg.X = (double)ox.Value; refImg.Y = (double)oy.Value;
        refImg.Opacity = op.Value / 100.0; refImg.Show = show.Checked;
        // Update after Invalidate repaints straight away, so dragging the slider shows the result
        // live.
        view.Invalidate(); view.Update(); if (changed != null) changed();
    }

    void Pick() {
        using (OpenFileDialog d = new OpenFileDialog { Filter = "Immagini (*.png;*.jpg;*.jpeg;*.bmp;*.gif)|*.png;*.jpg;*.jpeg;*.bmp;*.gif|Tutti i file (*.*)|*.*" }) {
            if (d.ShowDialog(this) != DialogResult.OK) return;
            try {
                // The loaded Image is disposed once it has been encoded, and only the encoded form
                // is kept in refImg. If loading or encoding throws, refImg.Image keeps its old value.
                using (Image im = Image.FromFile(d.FileName)) refImg.Image = Viewport3D.EncodeRef(im);
                // A newly picked image is always shown, even if the previous one was hidden. LoadControls
                // then re-enables the controls.
                refImg.Show = true;
                LoadControls(); view.Invalidate(); if (changed != null) changed();
            } catch (Exception ex) {
                MessageBox.Show(this, ex.Message, "Impossibile aprire l'immagine", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }

    void Remove() {
        // Size, position and opacity are kept, so a later image reopens with the same placement.
        refImg.Image = null;        // disegno di nuovo schematico: niente più immagine
        LoadControls(); view.Invalidate(); if (changed != null) changed();
    }
}
