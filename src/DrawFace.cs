/*
 * Polygon record: 2D points, a double, a colour and a selection flag.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.IO.Compression;

class DrawFace {
    public PointF[] P;
    public double D;
    public Color C;
    public bool Selected;
}
