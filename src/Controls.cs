using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

/// <summary>
/// Colours and fonts of the dark theme shared by every window.
/// </summary>
public static class Theme {
    // sfondi, dal più scuro (vista 3D) al più chiaro (campi e pulsanti)
    public static readonly Color Bg0 = Color.FromArgb(27, 29, 33);
    public static readonly Color Bg1 = Color.FromArgb(35, 38, 43);
    public static readonly Color Bg2 = Color.FromArgb(44, 47, 54);
    public static readonly Color Bg3 = Color.FromArgb(58, 62, 71);
    public static readonly Color Line = Color.FromArgb(72, 77, 87);
    public static readonly Color Text = Color.FromArgb(224, 227, 232);
    public static readonly Color Dim = Color.FromArgb(146, 152, 163);
    // blu per scelte e oggetti nuovi, arancio per gli elementi scelti nella vista
    public static readonly Color Accent = Color.FromArgb(64, 132, 226);
    public static readonly Color Sel = Color.FromArgb(255, 172, 58);
    public static readonly Font Font = new Font("Segoe UI", 9f);
    public static readonly Font BoldFont = new Font("Segoe UI", 9f, FontStyle.Bold);
    public static readonly Font Title = new Font("Segoe UI", 15f, FontStyle.Bold);
}

/// <summary>
/// Pictures embedded in the assembly, looked up by file name. Missing ones give null, which the
/// callers handle by drawing text or keeping the default icon.
/// </summary>
public static class Res {
    static Icon icon; static bool iconDone;

    /// <summary>The first embedded .ico, or null when there is none.</summary>
    public static Icon AppIcon {
        get {
            if (!iconDone) {
                iconDone = true;
                Stream s = Open(".ico");
                if (s != null) using (s) icon = new Icon(s);
            }
            return icon;
        }
    }

    /// <summary>The embedded image whose resource name ends with name, or null.</summary>
    public static Image Load(string name) {
        Stream s = Open(name);
        if (s == null) return null;
        // la bitmap tiene aperto il suo stream: copia in memoria e chiudi la risorsa
        using (s) using (var ms = new MemoryStream()) { s.CopyTo(ms); using (var b = new Bitmap(ms)) return new Bitmap(b); }
    }

    static Stream Open(string suffix) {
        Assembly a = typeof(Res).Assembly;
        foreach (string n in a.GetManifestResourceNames())
            if (n.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) return a.GetManifestResourceStream(n);
        return null;
    }
}

/// <summary>
/// Pictures of the picture buttons (pb_join, pb_union, bone, cam, anim...). The art is not part
/// of the sources, so each name gives a transparent bitmap of the asked size.
/// </summary>
public static class PbIcons {
    public static Bitmap Bitmap(string name, int size) {
        var b = new Bitmap(size, size, PixelFormat.Format32bppArgb);
        using (Graphics g = Graphics.FromImage(b)) g.Clear(Color.Transparent);
        return b;
    }
}

/// <summary>
/// Flat button of the theme with a symbol or a short text. Active gives the pressed look of mode
/// and toggle buttons.
/// </summary>
public class IconButton : Button {
    static readonly Font SymFont = new Font("Segoe UI Symbol", 12f);
    bool active;

    public IconButton(string text, string tip, ToolTip tips) {
        Text = text;
        Size = new Size(36, 34);
        Margin = new Padding(2, 0, 2, 0);
        Font = SymFont;
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        UseVisualStyleBackColor = false;
        Cursor = Cursors.Hand;
        ApplyColors();
        if (tips != null && !string.IsNullOrEmpty(tip)) tips.SetToolTip(this, tip);
    }

    /// <summary>Pressed look: accent background and white text.</summary>
    public bool Active {
        get { return active; }
        set { if (active == value) return; active = value; ApplyColors(); }
    }

    void ApplyColors() {
        BackColor = active ? Theme.Accent : Theme.Bg2;
        ForeColor = active ? Color.White : Theme.Text;
        FlatAppearance.MouseOverBackColor = active ? ControlPaint.Light(Theme.Accent, 0.2f) : Theme.Bg3;
        FlatAppearance.MouseDownBackColor = active ? ControlPaint.Dark(Theme.Accent, 0.1f) : Theme.Line;
    }

    // niente rettangolo di focus sui pulsanti piatti
    protected override bool ShowFocusCues { get { return false; } }
}

/// <summary>
/// IconButton that shows the PbIcons picture of the given name instead of a text.
/// </summary>
public class PbIconButton : IconButton {
    public PbIconButton(string icon, string tip, ToolTip tips) : base("", tip, tips) {
        Image = PbIcons.Bitmap(icon, 24);
        ImageAlign = ContentAlignment.MiddleCenter;
    }
}

/// <summary>
/// Heading of a side panel section, docked at the top of its panel.
/// </summary>
public class SectionLabel : Label {
    public SectionLabel(string text) {
        Text = text;
        Dock = DockStyle.Top;
        AutoSize = false;
        Height = 30;
        Font = Theme.BoldFont;
        ForeColor = Theme.Text;
        BackColor = Theme.Bg2;
        TextAlign = ContentAlignment.MiddleLeft;
        Padding = new Padding(10, 0, 0, 0);
    }

    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        // filo d'accento sotto il titolo
        using (var b = new SolidBrush(Theme.Accent)) e.Graphics.FillRectangle(b, 0, Height - 2, Width, 2);
    }
}

/// <summary>
/// Owner-drawn list of the scene panel. Its own scrollbar is hidden by the host; ViewChanged tells
/// the SlimVScroll beside it when the first visible row changes (wheel, keys, selection, resize).
/// </summary>
public class SlimListBox : ListBox {
    int lastTop = -1;
    public event EventHandler ViewChanged;

    void CheckView() {
        if (IsDisposed) return;
        int t = TopIndex;
        if (t == lastTop) return;
        lastTop = t;
        if (ViewChanged != null) ViewChanged(this, EventArgs.Empty);
    }

    protected override void WndProc(ref Message m) {
        base.WndProc(ref m);
        // WM_SIZE, WM_KEYDOWN, WM_TIMER, WM_VSCROLL, WM_MOUSEMOVE, WM_LBUTTONUP, WM_MOUSEWHEEL
        switch (m.Msg) {
            case 0x0005: case 0x0100: case 0x0113: case 0x0115: case 0x0200: case 0x0202: case 0x020A:
                if (IsHandleCreated) CheckView();
                break;
        }
    }

    protected override void OnDrawItem(DrawItemEventArgs e) {
        base.OnDrawItem(e);
        // ogni scorrimento ridisegna le righe: qui si coglie anche quello fatto in altro modo,
        // rimandato a dopo il disegno
        if (TopIndex != lastTop && IsHandleCreated) BeginInvoke((Action)CheckView);
    }
}

/// <summary>
/// Thin vertical scrollbar of the theme. Value is in pixels of content from 0 to total − page;
/// SetRange shows the bar only when the content does not fit. Scrolled is raised only by the
/// user (drag, click, wheel) or ScrollBy, not by SetRange or SetPosition.
/// </summary>
public class SlimVScroll : Control {
    int total, page, val, grab = -1;
    bool hot;
    public event EventHandler Scrolled;

    public SlimVScroll() {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.ResizeRedraw, true);
        SetStyle(ControlStyles.Selectable, false);
        Width = 10;
        BackColor = Theme.Bg1;
    }

    public int Value { get { return val; } }
    int Max { get { return Math.Max(0, total - page); } }
    int Clamp(int v) { return Math.Max(0, Math.Min(Max, v)); }

    /// <summary>Sets the content and visible heights, keeping Value inside the new range.</summary>
    public void SetRange(int total, int page) {
        this.total = Math.Max(0, total); this.page = Math.Max(0, page);
        val = Clamp(val);
        Visible = this.total > this.page;
        Invalidate();
    }

    /// <summary>Moves the thumb to follow the content, without raising Scrolled.</summary>
    public void SetPosition(int v) {
        v = Clamp(v);
        if (v != val) { val = v; Invalidate(); }
    }

    public void ScrollBy(int d) { MoveTo(val + d); }

    void MoveTo(int v) {
        v = Clamp(v);
        if (v == val) return;
        val = v; Invalidate();
        if (Scrolled != null) Scrolled(this, EventArgs.Empty);
    }

    Rectangle Thumb() {
        int h = ClientSize.Height;
        if (total <= page || h <= 0) return Rectangle.Empty;
        // il cursore è proporzionale alla parte visibile, mai più corto di 24 px
        int th = Math.Min(h, Math.Max(24, (int)((long)h * page / total)));
        int y = (int)((long)(h - th) * val / Max);
        return new Rectangle(2, y, Math.Max(1, ClientSize.Width - 4), th);
    }

    protected override void OnPaint(PaintEventArgs e) {
        e.Graphics.Clear(BackColor);
        Rectangle t = Thumb();
        if (t.IsEmpty) return;
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using (var b = new SolidBrush(grab >= 0 ? Theme.Accent : hot ? Theme.Dim : Theme.Line))
        using (var p = new GraphicsPath()) {
            int d = Math.Min(t.Width, t.Height);
            p.AddArc(t.X, t.Y, d, d, 180, 180);
            p.AddArc(t.X, t.Bottom - d, d, d, 0, 180);
            p.CloseFigure();
            e.Graphics.FillPath(b, p);
        }
    }

    protected override void OnMouseDown(MouseEventArgs e) {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left) return;
        Rectangle t = Thumb();
        if (t.IsEmpty) return;
        // sul cursore si trascina, fuori si va avanti o indietro di una pagina
        if (e.Y >= t.Top && e.Y < t.Bottom) { grab = e.Y - t.Top; Invalidate(); }
        else MoveTo(val + (e.Y < t.Top ? -page : page));
    }

    protected override void OnMouseMove(MouseEventArgs e) {
        base.OnMouseMove(e);
        if (grab >= 0) {
            int room = ClientSize.Height - Thumb().Height;
            MoveTo(room <= 0 ? 0 : (int)((long)(e.Y - grab) * Max / room));
        } else if (!hot) { hot = true; Invalidate(); }
    }

    protected override void OnMouseUp(MouseEventArgs e) {
        base.OnMouseUp(e);
        grab = -1; Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e) {
        base.OnMouseLeave(e);
        hot = false; Invalidate();
    }

    protected override void OnMouseWheel(MouseEventArgs e) {
        base.OnMouseWheel(e);
        // una tacca della rotella (120) scorre di 40 px
        ScrollBy(-e.Delta / 3);
    }

    protected override void OnParentChanged(EventArgs e) {
        base.OnParentChanged(e);
        // sopra il contenuto, che è più largo e passa sotto la barra
        if (Parent != null) BringToFront();
    }
}

/// <summary>
/// Renderer of the menu strip and of the context menus in the dark theme.
/// </summary>
public class DarkMenuRenderer : ToolStripProfessionalRenderer {
    public DarkMenuRenderer() : base(new DarkColors()) { RoundedEdges = false; }

    protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e) {
        using (var b = new SolidBrush(Theme.Bg2)) e.Graphics.FillRectangle(b, e.AffectedBounds);
    }

    protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e) {
        if (e.ToolStrip is ToolStripDropDown)
            using (var p = new Pen(Theme.Line)) e.Graphics.DrawRectangle(p, 0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1);
    }

    protected override void OnRenderImageMargin(ToolStripRenderEventArgs e) {
        using (var b = new SolidBrush(Theme.Bg2)) e.Graphics.FillRectangle(b, e.AffectedBounds);
    }

    protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e) {
        ToolStripItem it = e.Item;
        bool top = it.Owner is MenuStrip;
        // i sottomenu usano lo stesso renderer (Mono non lo passa da solo alle tendine)
        var dd = it as ToolStripDropDownItem;
        if (dd != null && dd.HasDropDownItems && dd.DropDown.Renderer != this) dd.DropDown.Renderer = this;
        Color c = top && (it.Pressed || it.Selected) ? Theme.Bg3 : it.Selected && it.Enabled ? Theme.Accent : Theme.Bg2;
        using (var b = new SolidBrush(c)) e.Graphics.FillRectangle(b, top ? new Rectangle(Point.Empty, it.Size) : new Rectangle(2, 0, it.Width - 4, it.Height));
    }

    protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e) {
        int y = e.Item.Height / 2;
        using (var p = new Pen(Theme.Line)) e.Graphics.DrawLine(p, 4, y, e.Item.Width - 4, y);
    }

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e) {
        e.TextColor = !e.Item.Enabled ? Theme.Dim : e.Item.Selected && !(e.Item.Owner is MenuStrip) ? Color.White : Theme.Text;
        base.OnRenderItemText(e);
    }

    protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e) {
        e.ArrowColor = e.Item != null && !e.Item.Enabled ? Theme.Dim : Theme.Text;
        base.OnRenderArrow(e);
    }

    // colori delle spunte e dei bordi che il renderer di base prende dalla tabella
    class DarkColors : ProfessionalColorTable {
        public override Color CheckBackground { get { return Theme.Bg3; } }
        public override Color CheckSelectedBackground { get { return Theme.Accent; } }
        public override Color CheckPressedBackground { get { return Theme.Accent; } }
        public override Color MenuBorder { get { return Theme.Line; } }
        public override Color MenuItemBorder { get { return Theme.Accent; } }
        public override Color MenuItemSelected { get { return Theme.Accent; } }
        public override Color ToolStripDropDownBackground { get { return Theme.Bg2; } }
        public override Color SeparatorDark { get { return Theme.Line; } }
        public override Color SeparatorLight { get { return Theme.Bg2; } }
    }
}

/// <summary>
/// Borderless splash shown by Program.Main while the main window is built.
/// </summary>
public class SplashForm : Form {
    readonly Image logo = Res.Load("logo_scritta.png");

    public SplashForm() {
        Text = "Nice 3D Maker";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = false;
        TopMost = true;
        ClientSize = new Size(460, 240);
        BackColor = Theme.Bg1;
        DoubleBuffered = true;
        if (Res.AppIcon != null) Icon = Res.AppIcon;
    }

    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        g.Clear(Theme.Bg1);
        using (var p = new Pen(Theme.Line)) g.DrawRectangle(p, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        using (var b = new SolidBrush(Theme.Accent)) g.FillRectangle(b, 0, 0, ClientSize.Width, 4);
        var top = new Rectangle(20, 40, ClientSize.Width - 40, 120);
        if (logo != null) {
            // il logo entra nel riquadro senza deformarsi
            double k = Math.Min(top.Width / (double)logo.Width, top.Height / (double)logo.Height);
            int w = (int)(logo.Width * k), h = (int)(logo.Height * k);
            g.DrawImage(logo, top.X + (top.Width - w) / 2, top.Y + (top.Height - h) / 2, w, h);
        } else {
            TextRenderer.DrawText(g, Text, Theme.Title, top, Theme.Accent,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
        TextRenderer.DrawText(g, "Avvio in corso…", Theme.Font, new Rectangle(0, 170, ClientSize.Width, 30), Theme.Dim,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }

    protected override void Dispose(bool disposing) {
        if (disposing && logo != null) logo.Dispose();
        base.Dispose(disposing);
    }
}
