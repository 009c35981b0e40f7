/*
 * Draws two live views: a camera preview with tracked pose, hand and face points on top, and a
 * scrollable strip of animation frames. CapPreview scales the bitmap into its client area and maps
 * landmark coordinates from Frame_W × Frame_H space with the same factors. AnimStrip holds no pose
 * data; when a keyed frame is painted, it asks its Thumb callback for line segments and caches the
 * result per AnimKey until ClearThumbs drops it. Clicks, drags, the context menu and the edit keys
 * only raise events, so the owner must update Frame, Invalidate() and call EnsureVisible().
 */
#pragma warning disable CS0649,CS0169

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;

public partial class MainForm : Form
{
    partial class CapPreview : Control
    {
        static CapPreview()
        {
            // Each pair names two landmark indices joined by one skeleton line; each index i reads
            // Vis[i] and Screen[2i], Screen[2i+1].
            Lines = new int[][]
            {
                new[]{11,12}, new[]{11,13}, new[]{13,15}, new[]{12,14}, new[]{14,16}, new[]{11,23},
                new[]{12,24}, new[]{23,24}, new[]{23,25}, new[]{25,27}, new[]{24,26}, new[]{26,28}
            };
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Theme.Bg1);
            if (bmp == null) return;
            // A 4px margin on three sides, plus 24px kept free at the bottom for the status label.
            Rectangle r = new Rectangle(4, 4, Width - 8, Height - 28);
            g.DrawImage(bmp, r);
            // Landmarks are in source-frame pixels; e.g. a 320px-wide area for a 640px frame gives
            // sx = 0.5.
            float sx = r.Width / (float)Frame_W, sy = r.Height / (float)Frame_H;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            if (pr != null && pr.Ok) using (var pen = new Pen(Color.FromArgb(220, 80, 255, 140), 2f))
            {
                // A bone is drawn only when both ends have visibility above 0.4, so one poorly
                // seen point hides each line that touches it.
                foreach (int[] pair in Lines)
                    if (pr.Vis[pair[0]] > 0.4 && pr.Vis[pair[1]] > 0.4)
                        g.DrawLine(pen, r.X + (float)pr.Screen[pair[0] * 2] * sx, r.Y + (float)pr.Screen[pair[0] * 2 + 1] * sy,
                                          r.X + (float)pr.Screen[pair[1] * 2] * sx, r.Y + (float)pr.Screen[pair[1] * 2 + 1] * sy);
            }
            if (hands != null) using (var br = new SolidBrush(Color.FromArgb(230, 90, 200, 255)))
            {
                // Each hand stores 21 points as interleaved x,y pairs; each one is a 4×4 dot
                // centred on the point.
                foreach (var h in hands) if (h != null && h.Ok)
                    for (int i = 0; i < 21; i++) g.FillEllipse(br, r.X + (float)h.Screen[i * 2] * sx - 2, r.Y + (float)h.Screen[i * 2 + 1] * sy - 2, 4, 4);
            }
            if (fr != null && fr.Ok) using (var br = new SolidBrush(Color.FromArgb(200, 255, 210, 60)))
                for (int i = 0; i < 478; i += 3) g.FillRectangle(br, r.X + (float)fr.Pts[i * 3] * sx - 1, r.Y + (float)fr.Pts[i * 3 + 1] * sy - 1, 2, 2);
            TextRenderer.DrawText(g, label + "   " + fps.ToString("0") + " fotogrammi/s", Theme.Font,
                new Rectangle(6, Height - 24, Width - 12, 20), Theme.Dim, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }
    }

    #region Striscia fotogrammi (timeline dell'animazione)
    // Miniature differite: la striscia non decodifica né traccia niente — chiede al MainForm la
    // posa/mesh di un fotogramma solo quando deve disegnarlo, e le tiene in cache.
    class AnimStrip : Control
    {
        public Anim An; public int Frame; public int CellW = 54;
        public Func<AnimKey, PointF[]> Thumb;
        public event Action<int> FrameSelected;
        /// <summary>
        /// A null from Thumb is cached as well, so that frame is not asked for again until it is
        /// cleared.
        /// </summary>
        readonly Dictionary<AnimKey, PointF[]> cache = new Dictionary<AnimKey, PointF[]>();
        int scroll;
        public AnimStrip()
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.Selectable, true);
            BackColor = Theme.Bg1; Height = 80;
        }
        public void ClearThumbs() { cache.Clear(); Invalidate(); }
        /// <summary>Svuota solo la miniatura del fotogramma <paramref name="k"/> (ricatturata o
        /// ricampionata): la striscia rigenera quella sola al prossimo disegno.</summary>
        public void ClearThumbs(AnimKey k) { cache.Remove(k); Invalidate(); }
        PointF[] Cached(AnimKey k)
        {
            PointF[] p;
            // The callback runs lazily, only on first paint of a key; a later change to that key
            // shows only after ClearThumbs.
            if (!cache.TryGetValue(k, out p)) { p = Thumb != null ? Thumb(k) : null; cache[k] = p; }
            return p;
        }
        int FrameAt(int x)
        {
            // Turns a client x into a frame index; e.g. CellW 54, scroll 100, x 10 gives 110/54 =
            // 2. The result is clamped, so clicks past the last cell pick the last frame.
            int f = (x + scroll) / CellW; int n = An == null ? 1 : An.Length;
            return Math.Max(0, Math.Min(n - 1, f));
        }
        public void EnsureVisible()
        {
            int l = Frame * CellW, r = l + CellW;
            // Scrolls as little as possible: left edge to the cell if it is off to the left, right
            // edge to it if it is off to the right.
            if (l < scroll) scroll = l; else if (r > scroll + Width) scroll = r - Width;
            ClampScroll(); Invalidate();
        }
        void ClampScroll()
        {
            int tot = (An == null ? 1 : An.Length) * CellW;
            // Keeps scroll within 0..total-Width; when every cell fits, the inner Max pins it at
            // 0.
            scroll = Math.Max(0, Math.Min(Math.Max(0, tot - Width), scroll));
        }
        protected override void OnResize(EventArgs e) { base.OnResize(e); ClampScroll(); Invalidate(); }
        bool down;
        protected override void OnMouseDown(MouseEventArgs e)
        {
            Focus();
            if (An == null) return;
            int f = FrameAt(e.X);
            // Capture keeps mouse moves coming while dragging outside the control. Frame itself is
            // not changed here; only the event is raised.
            if (e.Button == MouseButtons.Left) { down = true; Capture = true; if (FrameSelected != null) FrameSelected(f); }
            else if (e.Button == MouseButtons.Right) { if (FrameSelected != null) FrameSelected(f); if (ContextRequested != null) ContextRequested(f, e.Location); }
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            // Comparing with Frame raises the event only when the drag enters a new cell.
            if (down && An != null) { int f = FrameAt(e.X); if (f != Frame && FrameSelected != null) FrameSelected(f); }
        }
        protected override void OnMouseUp(MouseEventArgs e) { down = false; Capture = false; }
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // Ctrl+wheel zooms the cells by 6px per notch, kept between 24 and 110px; the plain
            // wheel scrolls by the raw Delta.
            if ((ModifierKeys & Keys.Control) == Keys.Control)
            { CellW = Math.Max(24, Math.Min(110, CellW + (e.Delta > 0 ? 6 : -6))); ClampScroll(); }
            else scroll -= e.Delta;
            ClampScroll(); Invalidate();
        }
        // Azioni di editor sulla striscia (gestite dal MainForm): tasti di modifica e menù contestuale.
        public event Action<int, Point> ContextRequested;
        public event Action<Keys> KeyAction;
        protected override bool IsInputKey(Keys k)
        {
            // Without this, arrows and Space would be used for focus moves and button presses, and
            // OnKeyDown would not get them.
            return k == Keys.Left || k == Keys.Right || k == Keys.Space || k == Keys.Delete || base.IsInputKey(k);
        }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (KeyAction != null && (e.KeyCode == Keys.Left || e.KeyCode == Keys.Right || e.KeyCode == Keys.Space || e.KeyCode == Keys.Delete))
            { KeyAction(e.KeyCode); e.Handled = true; }
            else base.OnKeyDown(e);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Theme.Bg1);
            if (An == null) return;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int cellTop = 16; int h = Height - cellTop - 5;
            // Only the cells overlapping the visible window are painted.
            int a = Math.Max(0, scroll / CellW), b = Math.Min(An.Length - 1, (scroll + Width) / CellW);
            for (int i = a; i <= b; i++)
            {
                int x = i * CellW - scroll; Rectangle cell = new Rectangle(x + 1, cellTop, CellW - 2, h);
                AnimKey key = An.KeyAt(i);
                bool sel = i == Frame;
                // Keyed frames get the lighter background; frames with no key get no thumbnail and
                // no diamond.
                using (var bg = new SolidBrush(key != null ? Theme.Bg3 : Theme.Bg2)) g.FillRectangle(bg, cell);
                if (key != null)
                {
                    PointF[] sk = Cached(key);
                    if (sk != null) using (var pen = new Pen(Color.FromArgb(220, Theme.Accent), 1.4f))
                        for (int p2 = 0; p2 + 1 < sk.Length; p2 += 2)
                        {
                            if (float.IsNaN(sk[p2].X)) continue;
                            g.DrawLine(pen, cell.X + 4 + sk[p2].X * (cell.Width - 8), cell.Y + 4 + sk[p2].Y * (cell.Height - 8),
                                             cell.X + 4 + sk[p2 + 1].X * (cell.Width - 8), cell.Y + 4 + sk[p2 + 1].Y * (cell.Height - 8));
                        }
                }
                if (sel) using (var pen = new Pen(Theme.Sel, 2)) g.DrawRectangle(pen, cell.X, cell.Y, cell.Width - 1, cell.Height - 1);
                // In narrow cells, only every fifth number and the selected one are shown, so the
                // labels do not overlap.
                bool showNum = CellW >= 30 || i % 5 == 0 || i == Frame;
                if (showNum) TextRenderer.DrawText(g, (i + 1).ToString(), Theme.Font, new Rectangle(x, 0, CellW, cellTop), sel ? Theme.Sel : Theme.Dim, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                // Marchio dei fotogrammi chiave: diamante in alto se il fotogramma ha una posa chiave.
                if (key != null) using (var mk = new SolidBrush(Theme.Sel))
                    g.FillPolygon(mk, new[] { new PointF(x + CellW / 2f, cellTop + 1), new PointF(x + CellW / 2f + 4, cellTop + 5), new PointF(x + CellW / 2f, cellTop + 9), new PointF(x + CellW / 2f - 4, cellTop + 5) });
            }
            int total = An.Length * CellW;
            if (total > Width)
            {
                // The bar is sized to the visible fraction and is at least 30px wide. E.g. Width
                // 540, total 1080 gives bw 270; scroll 270 puts bx at 270*270/540 = 135. The long
                // cast keeps the product from overflowing int.
                int bw = Math.Max(30, Width * Width / total), bx = (int)((long)(Width - bw) * scroll / Math.Max(1, total - Width));
                using (var b2 = new SolidBrush(Theme.Bg3)) g.FillRectangle(b2, bx, Height - 3, bw, 3);
            }
        }
    }
    #endregion
}
