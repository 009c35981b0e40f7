/*
 * Two tool windows that edit how the scene looks. MaterialForm sets color, metallic, roughness,
 * emission and the normal map on every object in the viewport's multi-selection, or on the single
 * selected object when there is no multi-selection. It calls the touch action once, before the
 * first edit, and repaints the viewport after each edit. LightsForm edits the scene's EnvSettings
 * in place: ambient color, background color and three lights. It calls touch once when it opens
 * and repaints on every change.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

public class MaterialForm : ToolForm
{
    readonly Viewport3D view;
    readonly Func<SceneData> sceneF;
    readonly Action touch;
    readonly Label normLbl;
    readonly Label colLbl;
    /// <summary>
    /// The multi-selection takes precedence over Selected. With neither, the list is empty, so an
    /// edit changes nothing but still calls touch and repaints.
    /// </summary>
    IEnumerable<SceneObject> Targets { get { return view.Multi.Count > 0 ? view.Multi.ToList() : (view.Selected != null ? new List<SceneObject> { view.Selected } : new List<SceneObject>()); } }

    public MaterialForm(Viewport3D v, Func<SceneData> sc, Action touchAction)
        : base("Materiale", 390, 340)
    {
        view = v; sceneF = sc; touch = touchAction;
        // o only seeds the controls' starting values. With nothing selected, a default SceneObject
        // supplies them.
        var o = view.Selected ?? new SceneObject();
        bool touched = false;
        // The touched flag is captured by this closure, so touch runs on the first change made
        // through this form, not on every slider tick.
        Action<Action<SceneObject>> Apply = delegate(Action<SceneObject> f)
        {
            if (!touched) { touch(); touched = true; }
            foreach (var t in Targets) f(t);
            view.Invalidate();
        };

        Controls.Add(new Label { Text = o == null ? "" : "Oggetto: " + o.Name + (view.Multi.Count > 1 ? " e altri " + (view.Multi.Count - 1) : ""), Left = 14, Top = y, Width = 360, Height = 20, ForeColor = Theme.Sel });
        y += 26;

        ColorButton("Colore", Color.FromArgb(o.ColorArgb), delegate(Color c) { Apply(delegate(SceneObject t) { t.ColorArgb = c.ToArgb(); }); });

        Slider("Metallico", 0, 100, (int)Math.Round(o.Metallic * 100), delegate(int x) { Apply(delegate(SceneObject t) { t.Metallic = x / 100.0; }); }, "0 = plastica, legno, pelle; 100 = metallo (riflesso colorato)");
        Slider("Rugosita'", 0, 100, (int)Math.Round(o.Roughness * 100), delegate(int x) { Apply(delegate(SceneObject t) { t.Roughness = x / 100.0; }); }, "0 = lucido come uno specchio, 100 = opaco");

        // Black is stored as 0, meaning no emission. Picking a color while strength is zero or
        // below resets strength to 1 so the glow becomes visible.
        ColorButton("Emissione", o.EmissiveArgb == 0 ? Color.Black : Color.FromArgb(o.EmissiveArgb), delegate(Color c) { Apply(delegate(SceneObject t) { t.EmissiveArgb = c.ToArgb() == Color.Black.ToArgb() ? 0 : c.ToArgb(); if (t.EmissiveStrength <= 0) t.EmissiveStrength = 1; }); });
        // A stored strength of zero or below is shown as 100, matching that reset. A slider value
        // of 150 stores 1.5.
        Slider("Forza emissione", 0, 300, (int)Math.Round((o.EmissiveStrength <= 0 ? 1.0 : o.EmissiveStrength) * 100), delegate(int x) { Apply(delegate(SceneObject t) { t.EmissiveStrength = x / 100.0; }); }, null);

        colLbl = new Label { Left = 124, Top = y + 5, Width = 240, Height = 20, ForeColor = Theme.Dim };
        Controls.Add(new Label { Text = "Mappa colore", Left = 14, Top = y + 5, Width = 110, Height = 20, ForeColor = Theme.Dim });
        Controls.Add(colLbl);
        y += 30;
        normLbl = new Label { Left = 124, Top = y + 5, Width = 100, Height = 20, ForeColor = Theme.Dim };
        Controls.Add(new Label { Text = "Mappa normali", Left = 14, Top = y + 5, Width = 110, Height = 20, ForeColor = Theme.Dim });
        Controls.Add(normLbl);
        Btn("Carica…", 230, 70, delegate { LoadNormal(Apply); }).Top = y;
        // Clears the map on all targets, but the labels refresh from Selected only.
        Btn("Togli", 304, 60, delegate { Apply(delegate(SceneObject t) { t.NormalTexId = null; }); UpdateMapLabels(); }).Top = y;
        y += 34;
        Controls.Add(new Label { Text = "La mappa delle normali si conserva e si esporta nel GLB; nella vista non cambia ancora l'illuminazione.", Left = 14, Top = y, Width = 360, Height = 34, ForeColor = Theme.Dim });
        UpdateMapLabels();
    }

    /// <summary>
    /// The labels describe only the primary selected object, not the other objects in Multi. With
    /// no selection they keep their previous text.
    /// </summary>
    void UpdateMapLabels()
    {
        var o = view.Selected;
        if (o == null) return;
        normLbl.Text = o.NormalTexId == null ? "(nessuna)" : "caricata";
        colLbl.Text = o.TexId == null ? "(solo colore)" : "texture presente (Oggetto > Texture)";
    }

    void LoadNormal(Action<Action<SceneObject>> apply)
    {
        using (var dlg = new OpenFileDialog { Filter = "Immagini (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp|Tutti i file (*.*)|*.*", Title = "Scegli la mappa delle normali" })
        {
            // Cancelling leaves the scene unchanged and does not call touch.
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            try
            {
                string data;
                // Disposing the Image right after encoding releases the file that Image.FromFile
                // holds open.
                using (var img = Image.FromFile(dlg.FileName)) data = Viewport3D.EncodeRef(img);
                // The ID is the SHA-1 of the encoded data, so reloading the same image reuses one
                // entry, in any session, and another image never gets it.
                var id = Importers.Hash(data);
                var sc = sceneF();
                if (sc.TexById(id) == null) sc.Textures.Add(new TexImg { Id = id, Data = data });
                apply(delegate(SceneObject t) { t.NormalTexId = id; });
                UpdateMapLabels();
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "Impossibile aprire l'immagine", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }
    }
}

public class LightsForm : ToolForm
{
    public LightsForm(Viewport3D view, Func<SceneData> sceneF, Action touch)
        : base("Luci e sfondo", 410, 640)
    {
        AutoScroll = true;
        var sc = sceneF();
        // Env is created on demand so that the handlers below always have an object to write to.
        if (sc.Env == null) sc.Env = new EnvSettings();
        var env = sc.Env;
        // Called unconditionally, so merely opening this window counts as a change.
        touch();
        Action redraw = delegate { view.Invalidate(); };
        Controls.Add(new Label { Text = "Le luci agiscono nella vista realistica (V) e sono fisse rispetto allo schermo.", Left = 14, Top = y, Width = 360, Height = 34, ForeColor = Theme.Dim });
        y += 38;
        ColorButton("Luce ambiente", Color.FromArgb(env.AmbientArgb), delegate(Color c) { env.AmbientArgb = c.ToArgb(); redraw(); });
        ColorButton("Sfondo", env.BgArgb == 0 ? Theme.Bg0 : Color.FromArgb(env.BgArgb), delegate(Color c) { env.BgArgb = c.ToArgb(); redraw(); });
        for (int i = 0; i < 3; i++)
        {
            // Indexes 0 to 2 directly, so Lights must hold at least three entries. k copies i
            // because every handler of a for loop would otherwise share the final value of i.
            var l = env.Lights[i];
            int k = i;
            var chk = new CheckBox { Text = "Luce " + (i + 1), Left = 14, Top = y, Width = 100, Checked = l.On, ForeColor = Theme.Sel, Font = Theme.BoldFont };
            chk.CheckedChanged += delegate { env.Lights[k].On = chk.Checked; redraw(); };
            Controls.Add(chk);
            y += 26;
            // Yaw is in degrees. The range -180 to 180 covers every direction around the view.
            Slider("Orizzontale", -180, 180, (int)Math.Round(l.Yaw), delegate(int x) { env.Lights[k].Yaw = x; redraw(); }, "Da dove viene la luce: 0 = di fronte, negativo = da sinistra");
            Slider("Altezza", -90, 90, (int)Math.Round(l.Pitch), delegate(int x) { env.Lights[k].Pitch = x; redraw(); }, "Positivo = dall'alto, negativo = dal basso");
            // A slider value of 200 stores an intensity of 2.0.
            Slider("Intensita' %", 0, 200, (int)Math.Round(l.Intensity * 100), delegate(int x) { env.Lights[k].Intensity = x / 100.0; redraw(); }, null);
            ColorButton("Colore", Color.FromArgb(l.ColorArgb), delegate(Color c) { env.Lights[k].ColorArgb = c.ToArgb(); redraw(); });
        }
        // Replaces the whole EnvSettings, including ambient and background colors. The form then
        // closes, because its handlers still point at the old, detached env object.
        Btn("Ripristina le luci", 14, 150, delegate { sc.Env = new EnvSettings(); redraw(); Close(); });
    }
}
