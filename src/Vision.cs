/*
 * Prepares camera frames for detection models and turns detector output back into frame pixel
 * coordinates. Letterbox and Crop both reduce to Warp: an affine map from output pixels to frame
 * pixels, sampled bilinearly into a float RGB tensor. Anchors builds the normalized anchor centres
 * that Decode pairs, one by one, with the classifier and regression rows. Decode then applies
 * score-weighted non-maximum suppression. Last, it undoes the letterbox using the s, px and py
 * values that Letterbox produced.
 */
using System;
using System.Collections.Generic;

public class Frame {
    public byte[] Rgb;   // w*h*3, top-down
    public int W, H;
    public Frame(int w, int h) { W = w; H = h; Rgb = new byte[w * h * 3]; }
}

public class FaceResult {
    public bool Ok;
    public double Presence;
    public double[] Pts;
    public float[] Blend;
    public double[] Head;
}

public static class Vision {
    public class Det { public double Score; public double[] Box; public double[][] Kp; }

    /// <summary>
    /// The input is clamped to ±100 so that Math.Exp cannot overflow.
    /// </summary>
    public static double Sigmoid(double x) { x = Math.Max(-100, Math.Min(100, x)); return 1.0 / (1 + Math.Exp(-x)); }
    /// <summary>
    /// Wraps an angle into [-π, π). For 3π/2, floor(2.5π/2π) = 1, so the result is -π/2.
    /// </summary>
    public static double NormAngle(double a) { return a - 2 * Math.PI * Math.Floor((a + Math.PI) / (2 * Math.PI)); }

    // La trasformazione inversa: f = (m0 x + m1 y + m2, m3 x + m4 y + m5). Symm mappa RGB 0..255 in -1..1.
    public static float[] Warp(Frame f, double[] m, int size, bool symmetric) {
        var o = new float[size * size * 3];
        double sc = symmetric ? 2.0 / 255 : 1.0 / 255, off = symmetric ? -1 : 0;
        int fw = f.W, fh = f.H;
        byte[] src = f.Rgb;
        for (int y = 0; y < size; y++) {
            for (int x = 0; x < size; x++) {
                // Each output pixel is mapped back into the frame. The four neighbouring samples
                // are blended by their distance from the integer grid.
                double fx = m[0] * x + m[1] * y + m[2], fy = m[3] * x + m[4] * y + m[5];
                int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy);
                double ax = fx - x0, ay = fy - y0;
                double w00 = (1 - ax) * (1 - ay), w10 = ax * (1 - ay), w01 = (1 - ax) * ay, w11 = ax * ay;
                int outd = (y * size + x) * 3;
                for (int c = 0; c < 3; c++) {
                    double v = 0;
                    // Each tap that falls outside the frame is skipped, so it counts as 0. A pixel
                    // fully outside becomes 0, or -1 in symmetric mode.
                    if (x0 >= 0 && x0 < fw && y0 >= 0 && y0 < fh) v += w00 * src[(y0 * fw + x0) * 3 + c];
                    if (x0 + 1 >= 0 && x0 + 1 < fw && y0 >= 0 && y0 < fh) v += w10 * src[(y0 * fw + (x0 + 1)) * 3 + c];
                    if (x0 >= 0 && x0 < fw && y0 + 1 >= 0 && y0 + 1 < fh) v += w01 * src[((y0 + 1) * fw + x0) * 3 + c];
                    if (x0 + 1 >= 0 && x0 + 1 < fw && y0 + 1 >= 0 && y0 + 1 < fh) v += w11 * src[((y0 + 1) * fw + (x0 + 1)) * 3 + c];
                    o[outd + c] = (float)(v * sc + off);
                }
            }
        }
        return o;
    }

    // Intero a pieno formato, con il letterbox.
    public static float[] Letterbox(Frame f, int size, out double s, out double px, out double py) {
        // The scale fits the whole frame into the square, and the leftover space is split evenly
        // as padding. For 640x480 at size 128, s = 0.2, the image is 128x96, px = 0 and py = 16.
        s = Math.Min((double)size / f.W, (double)size / f.H);
        px = (size - f.W * s) / 2.0; py = (size - f.H * s) / 2.0;
        return Warp(f, new double[] { 1 / s, 0, -px / s, 0, 1 / s, -py / s }, size, true);
    }

    public static float[] Crop(Frame f, double cx, double cy, double w, double h, double theta, int size) {
        double ct = Math.Cos(theta), st = Math.Sin(theta);
        // The offsets centre the rotated w×h rectangle on (cx, cy). The middle output pixel
        // (size/2, size/2) lands exactly on the centre.
        return Warp(f, new double[] { ct * w / size, -st * h / size, cx - 0.5 * (ct * w - st * h),
            st * w / size, ct * h / size, cy - 0.5 * (st * w + ct * h) }, size, false);
    }

    /// <summary>
    /// Consecutive equal strides form one layer, and each repeat adds two anchors per grid cell.
    /// For size 128 and strides {8,16,16,16}, this gives 16·16·2 + 8·8·6 = 896 anchors.
    /// </summary>
    public static float[][] Anchors(int size, int[] strides) {
        var list = new List<float[]>();
        int a = 0;
        while (a < strides.Length) {
            int per = 0, b = a;
            while (b < strides.Length && strides[b] == strides[a]) { per += 2; b++; }
            int grid = (int)Math.Ceiling((double)size / strides[a]);
            for (int y = 0; y < grid; y++)
                for (int x = 0; x < grid; x++)
                    for (int k = 0; k < per; k++) list.Add(new float[] { (x + .5f) / grid, (y + .5f) / grid });
            a = b;
        }
        return list.ToArray();
    }

    /// <summary>
    /// Boxes are [x0, y0, x1, y1]. A zero or negative union gives 0 instead of dividing by it.
    /// </summary>
    static double Iou(double[] a, double[] b) {
        double ix = Math.Max(0, Math.Min(a[2], b[2]) - Math.Max(a[0], b[0])), iy = Math.Max(0, Math.Min(a[3], b[3]) - Math.Max(a[1], b[1]));
        double inter = ix * iy, uni = (a[2] - a[0]) * (a[3] - a[1]) + (b[2] - b[0]) * (b[3] - b[1]) - inter;
        return uni > 0 ? inter / uni : 0;
    }

    /// <summary>
    /// Each row of reg holds stride floats: centre offsets, width, height, then nkp keypoint pairs,
    /// all in input pixels. The i-th anchor goes with the i-th row, so anchors must follow the
    /// model's output order.
    /// </summary>
    public static List<Det> Decode(float[] reg, float[] cls, float[][] anchors, int size, int nkp, int stride, double s, double px, double py) {
        var cand = new List<Det>();
        for (int i = 0; i < anchors.Length; i++) {
            double score = Sigmoid(cls[i]);
            if (score <= 0.5) continue;
            int o = i * stride; var a = anchors[i];
            // Offsets are divided by size and added to the anchor centre, which gives coordinates
            // normalized to the square input.
            double cx = reg[o] / size + a[0], cy = reg[o + 1] / size + a[1], w = reg[o + 2] / size, h = reg[o + 3] / size;
            var kp = new double[nkp][];
            for (int k = 0; k < nkp; k++) kp[k] = new double[] { reg[o + 4 + 2 * k] / size + a[0], reg[o + 5 + 2 * k] / size + a[1] };
            cand.Add(new Det { Score = score, Box = new double[] { cx - w / 2, cy - h / 2, cx + w / 2, cy + h / 2 }, Kp = kp });
        }
        cand.Sort((a, b) => b.Score.CompareTo(a.Score));
        var kept = new List<Det>(); var taken = new bool[cand.Count];
        for (int i = 0; i < cand.Count; i++) {
            if (taken[i]) continue;
            var cluster = new List<Det> { cand[i] }; taken[i] = true;
            // Candidates overlapping the current top-scoring one with IoU above 0.3 join its
            // cluster. Overlap is measured against that top box, not the cluster's running
            // average.
            for (int j = i + 1; j < cand.Count; j++) if (!taken[j] && Iou(cand[i].Box, cand[j].Box) > 0.3) { cluster.Add(cand[j]); taken[j] = true; }
            double ws = 0;
            foreach (var d in cluster) ws += d.Score;
            var box = new double[4]; var kp = new double[nkp][]; for (int k = 0; k < nkp; k++) kp[k] = new double[2];
            foreach (var d in cluster) {
                // Weights are scores divided by the cluster total, so the merged box and keypoints
                // are a score-weighted mean. The reported score stays that of the top candidate.
                double wt = d.Score / ws;
                for (int k = 0; k < 4; k++) box[k] += wt * d.Box[k];
                for (int k = 0; k < nkp; k++) { kp[k][0] += wt * d.Kp[k][0]; kp[k][1] += wt * d.Kp[k][1]; }
            }
            kept.Add(new Det { Score = cluster[0].Score,
                Box = new double[] { (box[0] * size - px) / s, (box[1] * size - py) / s, (box[2] * size - px) / s, (box[3] * size - py) / s },
                Kp = new double[nkp][] });
            Det last = kept[kept.Count - 1];
            for (int k = 0; k < nkp; k++) last.Kp[k] = new double[] { (kp[k][0] * size - px) / s, (kp[k][1] * size - py) / s };
        }
        return kept;
    }
}
