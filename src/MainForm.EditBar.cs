/*
 * Builds the mesh-edit toolbar and the bone-pose panel of the main form, and wires their controls
 * to the view. BuildEditBar creates five category tabs, each backed by a wrapping FlowLayoutPanel
 * in editSec, and points curSec at each section in turn before building that section's controls.
 * Control events call setters and edit commands on view. The barSync flag is raised while the
 * ToolsChanged handler copies view state back into the controls, so handlers that check it don't
 * send those values back. BuildRigPanel lays out seven number boxes (position, rotation, scale)
 * whose changes reach SetBonePose through ApplyRigNums, guarded by rigSync.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.IO.Compression;

public partial class MainForm : Form {
    /// <summary>
    /// Creates editBar hidden. It stacks the tab row above the five sections, fills each section,
    /// and subscribes to view events so the bar follows changes made elsewhere.
    /// </summary>
    void BuildEditBar() {
        // AutoSize with GrowAndShrink lets the bar's height follow whichever section is shown.
        // TopDown without wrapping keeps the tab row and the sections in one column.
        editBar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.TopDown,
            WrapContents = false, BackColor = Theme.Bg1,
            Padding = new Padding(6, 2, 4, 2), Visible = false };

        // schede delle categorie: il pennello ha raggio, forza e caduta e serve solo
        // per scolpire; la selezione e i comandi pronti stanno in categorie a parte
        editSec = new FlowLayoutPanel[5];
        // The position in this array is the tab index used by editSec, editTabBtn and ShowEditTab:
        // 0 Selection, 1 Sculpt, 2 Shape, 3 Expressions, 4 UV.
        string[] cat = { "Seleziona", "Scolpisci", "Forma", "Espressioni", "UV" };
        FlowLayoutPanel tabsRow = new FlowLayoutPanel { AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false,
            BackColor = Theme.Bg1, Margin = Padding.Empty, Padding = new Padding(0, 0, 0, 2) };
        for (int ci = 0; ci < 5; ci++) {
            // The for-loop variable ci is shared by all iterations, so the Click delegate captures
            // this per-iteration copy. Without it, every tab would call ShowEditTab(5).
            int k = ci;
            // Index 2 has no branch of its own and falls to the last tooltip, the one for the
            // shape tools. Widths are 110 for tab 3, 60 for tab 4 and 96 for the rest.
            editTabBtn[k] = new IconButton(cat[k],
                k == 0 ? "Selezione, simmetria, proporzionale, aggancio" :
                k == 1 ? "Pennelli di scultura e maschera" :
                k == 3 ? "Forme espressive: crea una forma dalla modifica della mesh e dosala con un valore" :
                k == 4 ? "Coordinate texture: srotola la figura, cuciture, editor UV" :
                         "Smussa, inset, ponte, coltello, unisci, parti", tips) {
                Width = k == 3 ? 110 : (k == 4 ? 60 : 96), Height = 26,
                Margin = new Padding(2, 2, 2, 1) };
            editTabBtn[k].Font = Theme.BoldFont;
            editTabBtn[k].Click += delegate { ShowEditTab(k); };
            tabsRow.Controls.Add(editTabBtn[k]);
            // Only section 0 starts visible. A MaximumSize height of 0 leaves the height
            // unlimited, so controls wrap at 900 pixels wide until the first resize of viewHost
            // replaces that width.
            editSec[k] = new FlowLayoutPanel { AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true,
                BackColor = Theme.Bg1, Margin = Padding.Empty, Padding = new Padding(0),
                MaximumSize = new Size(900, 0), Visible = (k == 0) };
        }
        editBar.Controls.Add(tabsRow);
        // Sections are added after the tab row, so the top-down flow always places the tabs above
        // them.
        foreach (FlowLayoutPanel fp in editSec) editBar.Controls.Add(fp);

        // le righe vanno a capo con la larghezza della finestra
        viewHost.Resize += delegate {
            // Each section's wrap width follows the view width minus 8, with a floor of 300. For
            // example, a 700-pixel client gives 692, and a 250-pixel client still gives 300.
            foreach (FlowLayoutPanel fp in editSec)
                fp.MaximumSize = new Size(Math.Max(300, viewHost.ClientSize.Width - 8), 0);
        };

        // SELEZIONE
        curSec = editSec[0];
        curSec.Controls.Add(BarLabel("Selezione"));
        // The two selection-style buttons are kept in fields so SetSelStyle can light up the
        // active one.
        selRectBtn = BarButton("Rettangolo", "Seleziona i punti trascinando un rettangolo sul vuoto (Maiusc aggiunge, Ctrl toglie)", 84, delegate {
            SetSelStyle(SelStyle.Rect); });
        selLassoBtn = BarButton("Mano libera", "Seleziona i punti disegnando a mano libera un contorno sul vuoto", 92, delegate {
            SetSelStyle(SelStyle.Lasso); });
        visChk = BarCheck("Solo visibili", "Seleziona solo i punti rivolti verso di te (spento: seleziona anche quelli dietro)");
        // This handler has no barSync check. ToolsChanged never writes visChk, so it cannot echo.
        visChk.CheckedChanged += delegate { view.SelVisibleOnly = visChk.Checked; };

        curSec.Controls.Add(BarLabel("Simmetria"));
        symChk[0] = BarCheck("X", "Simmetria sull'asse X: i punti speculari si muovono insieme (piano passante per il centro dell'oggetto)");
        symChk[1] = BarCheck("Y", "Simmetria sull'asse Y");
        symChk[2] = BarCheck("Z", "Simmetria sull'asse Z");
        // bit is the mask bit for the axis (X=1, Y=2, Z=4), the same bits ToolsChanged tests in
        // view.SymMask. bit and si are per-iteration copies for the closure.
        for (int ax = 0; ax < 3; ax++) { int bit = 1 << ax; int si = ax;
            symChk[si].CheckedChanged += delegate { view.SetSym(bit, symChk[si].Checked); }; }

        curSec.Controls.Add(BarLabel("Proporzionale"));
        propChk = BarCheck("Attiva", "Modifica proporzionale: spostando dei punti seguono anche quelli vicini, sempre meno. Con la rotella mentre trascini cambi il raggio");
        propChk.CheckedChanged += delegate { if (!barSync) view.SetProp(propChk.Checked); };
        curSec.Controls.Add(BarLabel("Raggio %"));
        propNum = BarNum(1, 200, 15, 1);
        // The radius is stored first and RecomputeProp runs after it, so the recompute sees the
        // new percentage.
        propNum.ValueChanged += delegate { if (!barSync) { view.PropPct = (double)propNum.Value; view.RecomputeProp(); } };
        propFall = BarCombo(86, "Morbida", "Lineare", "Appuntita");
        propFall.SelectedIndexChanged += delegate { if (!barSync) view.PropFalloff = propFall.SelectedIndex; };

        curSec.Controls.Add(BarLabel("Aggancio"));
        snapCombo = BarCombo(90, "Nessuno", "Griglia", "Punti");
        snapCombo.SelectedIndexChanged += delegate { if (!barSync) view.SetSnap(snapCombo.SelectedIndex); };
        curSec.Controls.Add(BarLabel("Passo %"));
        // Built directly, not with BarNum, so it can take one decimal: 0.1 to 50 in steps of 0.5,
        // starting at 5. Because of that it is added to the section by hand below.
        snapNum = new NumericUpDown { Width = 56, Minimum = (decimal)0.1, Maximum = 50, Value = 5,
            DecimalPlaces = 1, Increment = (decimal)0.5, BackColor = Theme.Bg3, ForeColor = Theme.Text,
            BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(2, 5, 2, 3) };
        // This handler has no barSync guard. ToolsChanged never sets snapNum.
        snapNum.ValueChanged += delegate { view.SnapPct = (double)snapNum.Value; };
        curSec.Controls.Add(snapNum);

        curSec.Controls.Add(BarLabel("Strumenti"));
        // The same method serves both buttons. false selects the loop, and true selects the
        // parallel edges across quads.
        BarButton("Anello", "Seleziona tutto l'anello di spigoli che passa per quelli scelti (anche Alt+clic su uno spigolo)", 62, delegate { view.EditSelectLoop(false); });
        BarButton("Paralleli", "Seleziona gli spigoli paralleli attraverso i quadrilateri (anche Ctrl+Alt+clic)", 70, delegate { view.EditSelectLoop(true); });
        BarButton("Collegati", "Seleziona tutto quello che e' collegato a quanto hai scelto (L)", 76, delegate { view.EditSelectLinked(); });
        BarButton("Inverti", "Inverte la scelta (Ctrl+I)", 58, delegate { view.EditInvert(); });
        BarButton("Tutto", "Sceglie tutto (Ctrl+A)", 50, delegate { view.EditSelectAll(); });

        // SCOLPISCI: pennello, maschera e numeri del pennello
        curSec = editSec[1];
        curSec.Controls.Add(BarLabel("Pennello"));
        // The item order must match the BrushKind values, because the selected index is cast
        // straight to BrushKind and ToolsChanged casts view.Brush back to an index. Item 0 is the
        // selection mode.
        brushCombo = BarCombo(190, "Nessuno (selezione)", "Sposta morbido", "Gonfia  (Ctrl: sgonfia)", "Stringi  (Ctrl: allarga)", "Allarga  (Ctrl: stringi)",
            "Liscia", "Appiattisci", "Disegna  (Ctrl: scava)", "Crepa  (Ctrl: rilievo)", "Maschera (protegge)", "Togli maschera", "Dettaglio (aggiunge facce)",
            "Pittura (sulla texture)");
        brushCombo.SelectedIndexChanged += delegate {
            if (barSync) return;
            view.SetBrush((BrushKind)brushCombo.SelectedIndex);
            // The hint reads view.Brush after SetBrush, so it shows the brush the view actually
            // took.
            hint.Text = view.Brush == BrushKind.None ? "Selezione: trascina sul vuoto per scegliere dei punti"
                : "Pennello: trascina sulla figura. Con [ e ] cambi il raggio, con Ctrl inverti l'effetto.";
            UpdateModeLabel();
        };
        BarButton("Colore pittura", "Colore del pennello «Pittura»: dipinge direttamente sulla texture (serve la UV; se manca la texture ne crea una nuova)", 110, delegate {
            // The dialog opens on the current paint colour, and only OK changes it. The finally
            // block disposes the dialog even if the assignment throws.
            ColorDialog cd = new ColorDialog { Color = view.PaintColor, FullOpen = true };
            try { if (cd.ShowDialog(this) == DialogResult.OK) view.PaintColor = cd.Color; }
            finally { if (cd != null) cd.Dispose(); } });
        curSec.Controls.Add(BarLabel("Pixel"));
        paintNum = BarNum(1, 256, 24, 2);
        paintNum.ValueChanged += delegate { view.PaintSize = (int)paintNum.Value; };
        // Commands that change the mesh or texture set dirty and refresh the title. Selection and
        // mask commands in this file leave dirty alone.
        BarButton("Riempi texture", "Riempie tutta la texture con il colore della pittura", 110, delegate { view.PaintFill(); dirty = true; UpdateTitle(); });
        BarButton("Maschera: inverti", "Inverte la maschera (i punti protetti diventano liberi e viceversa)", 118, delegate { view.MaskInvert(); });
        BarButton("Maschera: azzera", "Toglie tutta la maschera", 110, delegate { view.MaskClear(); });
        curSec.Controls.Add(BarLabel("Raggio"));
        // The range 8 to 400 matches the clamp applied to view.BrushRadius in ToolsChanged.
        radNum = BarNum(8, 400, 70, 5);
        radNum.ValueChanged += delegate { if (!barSync) view.BrushRadius = (double)radNum.Value; };
        curSec.Controls.Add(BarLabel("Forza"));
        strNum = BarNum(1, 100, 50, 5);
        // The box shows a percentage and the view takes a fraction: 50 becomes 0.5, and the
        // minimum 1 becomes 0.01.
        strNum.ValueChanged += delegate { if (!barSync) view.BrushStrength = (double)strNum.Value / 100.0; };
        curSec.Controls.Add(BarLabel("Caduta"));
        fallCombo = BarCombo(86, "Morbida", "Lineare", "Piatta");
        fallCombo.SelectedIndexChanged += delegate { if (!barSync) view.BrushFalloff = fallCombo.SelectedIndex; };
        backChk = BarCheck("Anche dietro", "Il pennello agisce anche sui punti sul retro della figura");
        backChk.CheckedChanged += delegate { view.BrushBack = backChk.Checked; };
        curSec.Controls.Add(BarLabel("Punti scelti"));
        BarButton("Uniforma", "Distribuisce in modo regolare i punti scelti (tutti se non ne hai scelto nessuno): ognuno si avvicina alla media dei vicini", 78,
            delegate { view.EditRelax(5, 0.5); });
        // Enlarge and reduce are not inverses. Applying 1.10 and then 0.90 leaves the points at
        // 0.99 of their first size.
        BarButton("Ingrandisci", "Ingrandisce del 10% i punti scelti attorno al loro centro", 92, delegate { view.EditScaleBy(1.10); });
        BarButton("Riduci", "Riduce del 10% i punti scelti attorno al loro centro", 70, delegate { view.EditScaleBy(0.90); });

        // FORMA
        curSec = editSec[2];
        curSec.Controls.Add(BarLabel("Forma"));
        BarButton("Smussa", "Smussa gli spigoli scelti con la quantita' indicata (anche quelli delle facce scelte)", 58, delegate { view.EditBevel(); dirty = true; UpdateTitle(); });
        BarButton("Inset", "Restringe le facce scelte lasciando attorno una fila di facce", 52, delegate { view.EditInset(); dirty = true; UpdateTitle(); });
        curSec.Controls.Add(BarLabel("Quantita' %"));
        // Range 0.1 to 50 with one decimal, default 3. The value feeds view.OpPct, which the
        // tooltip ties to both bevel and inset.
        opNum = new NumericUpDown { Width = 56, Minimum = (decimal)0.1, Maximum = 50, Value = 3, DecimalPlaces = 1, Increment = (decimal)0.5, BackColor = Theme.Bg3, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(2, 5, 2, 3) };
        tips.SetToolTip(opNum, "Quantita' di smussatura e inset in % della dimensione dell'oggetto");
        opNum.ValueChanged += delegate { view.OpPct = (double)opNum.Value; };
        curSec.Controls.Add(opNum);
        BarButton("Ponte", "Unisce con facce due bordi chiusi con lo stesso numero di punti (scegli i punti di entrambi)", 52, delegate { view.EditBridge(); dirty = true; UpdateTitle(); });
        // The button only flips view.KnifeOn. Its highlighted state is set in the ToolsChanged
        // handler, which copies view.KnifeOn into knifeBtn.Active.
        knifeBtn = BarButton("Coltello", "Taglia le facce con una linea tracciata sulla vista (con facce scelte taglia solo quelle)", 70, delegate { view.SetKnife(!view.KnifeOn); });
        BarButton("Unisci", "Unisce i punti scelti in uno solo, al centro", 56, delegate { view.EditMerge(); dirty = true; UpdateTitle(); });
        BarButton("Salda", "Salda i punti piu' vicini della distanza indicata (solo quelli scelti, tutti se non c'e' scelta)", 52, delegate { view.EditWeld(); dirty = true; UpdateTitle(); });
        // Range 0.1 to 20 with one decimal, default 0.5, stored in view.WeldPct.
        weldNum = new NumericUpDown { Width = 56, Minimum = (decimal)0.1, Maximum = 20, Value = (decimal)0.5, DecimalPlaces = 1, Increment = (decimal)0.1, BackColor = Theme.Bg3, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(2, 5, 2, 3) };
        tips.SetToolTip(weldNum, "Distanza di saldatura in % della dimensione dell'oggetto");
        weldNum.ValueChanged += delegate { view.WeldPct = (double)weldNum.Value; };
        curSec.Controls.Add(weldNum);
        BarButton("Riempi", "Riempie il buco delimitato dai punti scelti", 56, delegate { view.EditFill(); dirty = true; UpdateTitle(); });
        BarButton("Dissolvi", "Toglie i punti o gli spigoli scelti unendo le facce attorno", 64, delegate { view.EditDissolve(); dirty = true; UpdateTitle(); });

        // PARTI, qui tra le forme
        curSec.Controls.Add(BarLabel("Parti"));
        // Copy does not touch the mesh, so it does not set dirty. Paste, duplicate and separate
        // do.
        BarButton("Copia", "Copia le facce scelte (Ctrl+C)", 52, delegate { view.EditCopy(); });
        BarButton("Incolla", "Incolla le facce copiate nell'oggetto (Ctrl+V)", 58, delegate { view.EditPaste(); dirty = true; UpdateTitle(); });
        BarButton("Duplica", "Duplica le facce scelte sul posto, poi trascinale (Maiusc+D)", 58, delegate { view.EditDuplicatePart(); dirty = true; UpdateTitle(); });
        BarButton("Separa", "Porta le facce scelte in un nuovo oggetto (P)", 56, delegate { view.EditSeparate(); dirty = true; UpdateTitle(); });

        // ESPRESSIONI: le forme espressive salvate con l'oggetto
        curSec = editSec[3];
        curSec.Controls.Add(BarLabel("Forma"));
        // "(nessuna)" is a placeholder item. The handlers below compare the selected text against
        // it and do nothing when it is chosen.
        morphCombo = BarCombo(190, "(nessuna)");
        morphCombo.SelectedIndexChanged += delegate { if (barSync) return; SyncMorphValue(); };
        curSec.Controls.Add(BarLabel("Valore %"));
        morphNum = BarNum(0, 200, 0, 5);
        morphNum.ValueChanged += delegate {
            // The guard skips programmatic updates, an empty selection and the placeholder, so
            // MorphSetValue only ever receives a real shape name.
            if (barSync || morphCombo.SelectedItem == null) return;
            string mn = morphCombo.SelectedItem.ToString();
            if (mn == "(nessuna)") return;
            // 0 to 200 percent maps to 0.0 to 2.0. For example, 150 sends 1.5.
            view.MorphSetValue(mn, (double)morphNum.Value / 100.0);
            dirty = true; UpdateTitle(); };
        BarButton("Nuova forma", "Parte dalla figura com'e': modificala (punti, pennelli, simmetria) e poi premi «Salva forma»", 96, delegate {
            // The default name counts the existing shapes: with 2 shapes it suggests "Forma 3".
            // ShapeBegin runs only for a non-null answer, but RefreshMorphUi sits outside the if
            // and always runs.
            string nm = AskText("Nuova forma espressiva", "Forma " + (view.ObjectMorphs().Count + 1));
            if (nm != null) view.ShapeBegin(nm); RefreshMorphUi(); });
        BarButton("Salva forma", "Salva la modifica fatta come forma espressiva (la figura torna com'era e la forma si dosa con il valore)", 90, delegate {
            view.ShapeCommit(); dirty = true; UpdateTitle(); RefreshMorphUi(); });
        BarButton("Annulla forma", "Annulla la forma in corso: la figura torna com'era", 96, delegate { view.ShapeCancel(); RefreshMorphUi(); });
        // The placeholder and empty-selection check comes before MorphDelete, so the view is only
        // asked to delete a real name.
        BarButton("Elimina forma", "Elimina la forma scelta dall'elenco", 92, delegate { if (morphCombo.SelectedItem != null && morphCombo.SelectedItem.ToString() != "(nessuna)") { view.MorphDelete(morphCombo.SelectedItem.ToString()); dirty = true; UpdateTitle(); RefreshMorphUi(); } });
        BarButton("Rinomina forma", "Cambia il nome della forma scelta", 100, delegate {
            if (morphCombo.SelectedItem == null || morphCombo.SelectedItem.ToString() == "(nessuna)") return;
            string old = morphCombo.SelectedItem.ToString();
            // The dialog opens prefilled with the current name. A null answer leaves the shape
            // unchanged.
            string nn = AskText("Rinomina forma", old);
            if (nn != null) { view.MorphRename(old, nn); dirty = true; UpdateTitle(); RefreshMorphUi(); } });
        BarButton("Azzera valori", "Porta a zero il valore di tutte le forme", 92, delegate { view.MorphZeroAll(); dirty = true; UpdateTitle(); RefreshMorphUi(); });
        // Any change to the shapes reported by the view rebuilds the shape list here.
        view.MorphsChanged += delegate { RefreshMorphUi(); };

        // UV: srotola la figura e le cuciture
        curSec = editSec[4];
        curSec.Controls.Add(BarLabel("Srotola"));
        BarButton("Isole", "Srotola la figura (o le facce scelte) in isole, separate dalle cuciture se ci sono, altrimenti dagli spigoli con angolo oltre il limite, e le impacchetta nello spazio 0-1", 56,
            delegate { view.UvUnwrap(); dirty = true; UpdateTitle(); });
        curSec.Controls.Add(BarLabel("Angolo °"));
        // Angle limit from 5 to 180 degrees, default 66, stored in view.UvAngle. The tooltip of
        // «Isole» says edges sharper than this split islands when no seams are marked.
        uvAngNum = BarNum(5, 180, 66, 1);
        uvAngNum.ValueChanged += delegate { view.UvAngle = (double)uvAngNum.Value; };
        curSec.Controls.Add(BarLabel("Proiezione"));
        BarButton("Scatola", "Proiezione a scatola: ogni faccia sul piano dell'asse piu' vicino", 70, delegate { view.UvBox(); dirty = true; UpdateTitle(); });
        BarButton("Cilindro", "Proiezione cilindrica attorno all'asse Y (i coperchi in riquadri a parte)", 70, delegate { view.UvCylinder(); dirty = true; UpdateTitle(); });
        BarButton("Sfera", "Proiezione sferica (longitudine e latitudine)", 56, delegate { view.UvSphere(); dirty = true; UpdateTitle(); });
        BarButton("Dalla vista", "Proiezione piana come si vede ora la figura (utile per dipingere)", 86, delegate { view.UvPlanarView(); dirty = true; UpdateTitle(); });
        curSec.Controls.Add(BarLabel("Cuciture"));
        // UvSeams(true) marks the selected edges and UvSeams(false) clears them.
        BarButton("Segna", "Segna come cucitura gli spigoli scelti (in rosso): lo srotolamento taglia li'", 56, delegate { view.UvSeams(true); dirty = true; UpdateTitle(); });
        BarButton("Togli", "Toglie la cucitura dagli spigoli scelti", 52, delegate { view.UvSeams(false); dirty = true; UpdateTitle(); });
        BarButton("Togli tutte", "Toglie tutte le cuciture", 82, delegate { view.UvClearSeams(); dirty = true; UpdateTitle(); });
        BarButton("Editor UV…", "Apre l'editor delle coordinate texture", 90, delegate { ShowUvEditor(); });

        // cambio di strumento o punti scelti: tieni la barra allineata
        view.ToolsChanged += delegate {
            // barSync stays true for the whole copy, so the guarded handlers ignore the
            // programmatic changes and nothing is written back to the view.
            barSync = true;
            // The radius is clamped because setting NumericUpDown.Value outside Minimum and
            // Maximum throws. A radius of 500 shows 400 while the view keeps 500, since the
            // guarded handler doesn't write it back.
            radNum.Value = (decimal)Math.Max(8, Math.Min(400, view.BrushRadius));
            brushCombo.SelectedIndex = (int)view.Brush;
            // Each checkbox reads its own bit of SymMask. A mask of 5 checks X and Z.
            for (int ax = 0; ax < 3; ax++) symChk[ax].Checked = (view.SymMask & (1 << ax)) != 0;
            propChk.Checked = view.PropOn;
            // Clamped to the box's 1 to 200 range for the same reason as the radius.
            propNum.Value = (decimal)Math.Max(1, Math.Min(200, view.PropPct));
            propFall.SelectedIndex = view.PropFalloff;
            snapCombo.SelectedIndex = view.SnapMode;
            // The null check covers any call that comes before knifeBtn is assigned.
            if (knifeBtn != null) knifeBtn.Active = view.KnifeOn;
            barSync = false;
        }; SetSelStyle(SelStyle.Rect);
        ShowEditTab(0); // si parte sempre dalla scheda Selezione
    }

    /// <summary>
    /// Stores the style in the view and highlights just the matching button. Any other style leaves
    /// both buttons off.
    /// </summary>
    void SetSelStyle(SelStyle s) {
        view.SelectStyle = s;
        selRectBtn.Active = (s == SelStyle.Rect);
        selLassoBtn.Active = (s == SelStyle.Lasso);
    }

    void ToggleRealistic() {
        // The view flips first, and the button and hint then read the new state. realBtn may be
        // null, in which case only the view and hint change.
        view.Realistic = !view.Realistic;
        if (realBtn != null) realBtn.Active = view.Realistic;
        // Invalidate forces a repaint so the new shading shows without waiting for another event.
        view.Invalidate();
        hint.Text = view.Realistic ? "Vista realistica attiva (V per tornare alla vista con le righe)" : "Vista con le righe";
    }

    Label SmallLabel(string t, int x, int y, int w, Color c) {
        // The label is positioned absolutely at a fixed height of 18. Each call creates a new
        // 8-point font.
        return new Label { Text = t, Left = x, Top = y, Width = w, Height = 18,
            ForeColor = c, Font = new Font("Segoe UI", 8f), TextAlign = ContentAlignment.MiddleLeft };
    }

    /// <summary>
    /// Builds the bone panel hidden and fills the given right-hand panel with it. The seven number
    /// boxes go into rigNums at fixed indices.
    /// </summary>
    void BuildRigPanel(Panel right) {
        rigPanel = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg1, Visible = false };
        rigPanel.Controls.Add(new SectionLabel("Osso"));
        rigName = new Label { Left = 12, Top = 40, Width = 250, Height = 24, ForeColor = Theme.Text,
            Font = Theme.BoldFont, TextAlign = ContentAlignment.MiddleLeft, Text = "Nessun osso scelto" };
        rigPanel.Controls.Add(rigName);
        string[] grp = { "Posizione (spostamento)", "Rotazione (gradi)" };
        for (int g = 0; g < 2; g++) {
            // Each group gets an 88-pixel band: position starts at 74 and rotation at 162. Boxes
            // sit 26 pixels lower and axis labels 54 pixels lower.
            int gy = 74 + g * 88;
            rigPanel.Controls.Add(new Label { Text = grp[g].ToUpperInvariant(), Left = 12, Top = gy,
                Width = 250, Height = 22, ForeColor = Theme.Sel, Font = Theme.BoldFont });
            for (int ax = 0; ax < 3; ax++) {
                // Position allows ±99999 with 3 decimals in 0.01 steps. Rotation allows ±360 with
                // 1 decimal in 1-degree steps.
                NumericUpDown num = new NumericUpDown { Left = 84 + ax * 59, Top = gy + 26, Width = 54,
                    Minimum = g == 0 ? -99999 : -360, Maximum = g == 0 ? 99999 : 360,
                    DecimalPlaces = g == 0 ? 3 : 1, Increment = g == 0 ? (decimal)0.01 : 1,
                    BackColor = Theme.Bg3, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle };
                // This overrides the Left from the initializer, so the boxes end up at 14, 76 and
                // 138.
                num.Left = 14 + ax * 62;
                num.Enter += delegate { if (!rigSync) Touch(); };   // annullabile prima di cambiare
                // Every change pushes the whole pose. ApplyRigNums drops it while rigSync is set.
                num.ValueChanged += delegate { ApplyRigNums(); };
                // Index g*3+ax puts position in slots 0 to 2 and rotation in slots 3 to 5, the
                // argument order ApplyRigNums passes to SetBonePose.
                rigNums[g * 3 + ax] = num; rigPanel.Controls.Add(num);
                // Each axis label sits 2 pixels right of its box, coloured red, green and blue for
                // X, Y and Z.
                rigPanel.Controls.Add(SmallLabel(ax == 0 ? "X" : (ax == 1 ? "Y" : "Z"), 16 + ax * 62, gy + 54, 40,
                    ax == 0 ? Color.IndianRed : (ax == 1 ? Color.LightGreen : Color.CornflowerBlue)));
            }
        }
        rigPanel.Controls.Add(new Label { Text = "SCALA", Left = 12, Top = 250, Width = 250, Height = 22,
            ForeColor = Theme.Sel, Font = Theme.BoldFont });
        // The scale minimum is 0.001, so the box can never reach zero or a negative value. It
        // starts at 1.
        NumericUpDown scl = new NumericUpDown { Left = 14, Top = 276, Width = 70, Minimum = (decimal)0.001,
            Maximum = 1000, DecimalPlaces = 3, Increment = (decimal)0.05, Value = 1,
            BackColor = Theme.Bg3, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle };
        scl.Enter += delegate { if (!rigSync) Touch(); };   // annullabile prima di cambiare
        scl.ValueChanged += delegate { ApplyRigNums(); };
        // Slot 6 holds the scale, the last argument of SetBonePose.
        rigNums[6] = scl; rigPanel.Controls.Add(scl);
        rigPanel.Controls.Add(new Label { Text = "Trascina un osso: Ruota (E) fa seguire il mouse, Sposta (W) " +
            "lo muove, Scala (R) lo ingrandisce. «Scheletro» cambia lo scheletro di base.", Left = 12, Top = 314,
            Width = 252, Height = 64, ForeColor = Theme.Dim, Font = new Font("Segoe UI", 8f) });
        right.Controls.Add(rigPanel);
    }

    void ApplyRigNums() {
        // Skips the update while the panel is being filled from code, outside rig mode, or when no
        // bone is chosen (SelBone below 0).
        if (rigSync || !view.RigMode || view.SelBone < 0) return;
        // All seven values are sent every time, even when only one box changed, so the pose always
        // matches the boxes.
        view.SetBonePose(view.SelBone, (double)rigNums[0].Value, (double)rigNums[1].Value, (double)rigNums[2].Value,
            (double)rigNums[3].Value, (double)rigNums[4].Value, (double)rigNums[5].Value, (double)rigNums[6].Value);
        dirty = true; UpdateTitle();
    }
}
