using System;
using System.Collections.Generic;
using System.IO;

// Riconoscimento di corpo, volto e mani con i modelli ONNX di MediaPipe (models/mocap).
// Ogni tracker: rilevatore sull'intero fotogramma, poi i punti sul ritaglio ruotato; il
// ritaglio del fotogramma dopo viene dai punti trovati, il rilevatore torna solo se li perde.

/// <summary>
/// MediaPipe's 33 pose points: Screen (x,y) in frame pixels, World (x,y,z) in metres around the
/// hips, Vis 0..1. The arrays are always full length, also when nothing was found.
/// </summary>
public class PoseResult {
    public bool Ok;
    public double Presence;
    public double[] Screen = new double[33 * 2], World = new double[33 * 3], Vis = new double[33];
}

/// <summary>21 hand points: Screen in frame pixels, World in metres; Conf is the model's hand score.</summary>
public class HandResult {
    public bool Ok;
    public double Conf;
    public double[] Screen = new double[21 * 2], World = new double[21 * 3];
}

/// <summary>
/// The 1€ filter: the cutoff grows with the filtered speed, so a still value is smoothed hard and
/// a moving one follows with little lag. The first value passes unchanged.
/// </summary>
public class OneEuro {
    readonly double minCutoff, beta;
    double x, dx; bool init;
    public OneEuro(double minCutoff, double beta) { this.minCutoff = minCutoff; this.beta = beta; }
    static double Alpha(double cutoff, double dt) { return 1.0 / (1.0 + 1.0 / (2 * Math.PI * cutoff * dt)); }
    public double Filter(double v, double dt) {
        if (!init) { x = v; dx = 0; init = true; return v; }
        if (dt <= 0) return x;
        // La derivata e' filtrata a 1 Hz, poi sceglie il taglio del valore.
        dx += Alpha(1.0, dt) * ((v - x) / dt - dx);
        x += Alpha(minCutoff + beta * Math.Abs(dx), dt) * (v - x);
        return x;
    }
}

public static class Mocap {
    /// <summary>The 52 outputs of MediaPipe's blendshape model, in its order.</summary>
    public static readonly string[] BlendNames = {
        "_neutral", "browDownLeft", "browDownRight", "browInnerUp", "browOuterUpLeft", "browOuterUpRight", "cheekPuff",
        "cheekSquintLeft", "cheekSquintRight", "eyeBlinkLeft", "eyeBlinkRight", "eyeLookDownLeft", "eyeLookDownRight",
        "eyeLookInLeft", "eyeLookInRight", "eyeLookOutLeft", "eyeLookOutRight", "eyeLookUpLeft", "eyeLookUpRight",
        "eyeSquintLeft", "eyeSquintRight", "eyeWideLeft", "eyeWideRight", "jawForward", "jawLeft", "jawOpen", "jawRight",
        "mouthClose", "mouthDimpleLeft", "mouthDimpleRight", "mouthFrownLeft", "mouthFrownRight", "mouthFunnel", "mouthLeft",
        "mouthLowerDownLeft", "mouthLowerDownRight", "mouthPressLeft", "mouthPressRight", "mouthPucker", "mouthRight",
        "mouthRollLower", "mouthRollUpper", "mouthShrugLower", "mouthShrugUpper", "mouthSmileLeft", "mouthSmileRight",
        "mouthStretchLeft", "mouthStretchRight", "mouthUpperUpLeft", "mouthUpperUpRight", "noseSneerLeft", "noseSneerRight" };

    /// <summary>A square crop in frame pixels: centre, side and rotation (Vision.Crop's theta).</summary>
    public class Roi {
        public double Cx, Cy, Size, Theta;
        public float[] Crop(Frame f, int n) { return Vision.Crop(f, Cx, Cy, Size, Size, Theta, n); }
        /// <summary>Maps a point of the n×n crop to the frame, the same map Vision.Crop samples with.</summary>
        public void ToFrame(double lx, double ly, int n, out double fx, out double fy) {
            double u = (lx / n - 0.5) * Size, v = (ly / n - 0.5) * Size, c = Math.Cos(Theta), s = Math.Sin(Theta);
            fx = Cx + c * u - s * v; fy = Cy + s * u + c * v;
        }
        /// <summary>World points turn with the crop, about the camera axis.</summary>
        public void Turn(float[] w, int i, double[] dst) {
            double c = Math.Cos(Theta), s = Math.Sin(Theta);
            dst[i * 3] = c * w[i * 3] - s * w[i * 3 + 1]; dst[i * 3 + 1] = s * w[i * 3] + c * w[i * 3 + 1]; dst[i * 3 + 2] = w[i * 3 + 2];
        }
    }

    /// <summary>
    /// MediaPipe's rotation: the direction (x0,y0)→(x1,y1) is turned to point at target (0 =
    /// right, π/2 = up in the image).
    /// </summary>
    public static double Angle(double x0, double y0, double x1, double y1, double target) {
        return Vision.NormAngle(target - Math.Atan2(-(y1 - y0), x1 - x0));
    }

    /// <summary>Crop centred on (x0,y0), side = scale times the distance to (x1,y1) (pose alignment points).</summary>
    public static Roi Align(double x0, double y0, double x1, double y1, double target, double scale) {
        return new Roi { Cx = x0, Cy = y0, Size = scale * Math.Sqrt((x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0)), Theta = Angle(x0, y0, x1, y1, target) };
    }

    /// <summary>
    /// Crop around points (stride doubles apart, x then y) in the frame turned by theta: the
    /// bounding box there, moved by shiftY of its height toward the crop's top, squared on its
    /// long side and scaled.
    /// </summary>
    public static Roi Around(double[] p, int stride, int count, double theta, double scale, double shiftY) {
        double c = Math.Cos(theta), s = Math.Sin(theta), u0 = double.MaxValue, u1 = double.MinValue, v0 = double.MaxValue, v1 = double.MinValue;
        for (int i = 0; i < count; i++) {
            double x = p[i * stride], y = p[i * stride + 1], u = c * x + s * y, v = -s * x + c * y;
            u0 = Math.Min(u0, u); u1 = Math.Max(u1, u); v0 = Math.Min(v0, v); v1 = Math.Max(v1, v);
        }
        double cu = (u0 + u1) / 2, cv = (v0 + v1) / 2 + shiftY * (v1 - v0);
        return new Roi { Cx = c * cu - s * cv, Cy = s * cu + c * cv, Size = Math.Max(u1 - u0, v1 - v0) * scale, Theta = theta };
    }

    /// <summary>Runs a detector on the whole frame, letterboxed to n×n (range -1..1, or 0..1 when !symmetric).</summary>
    public static List<Vision.Det> Detect(OnnxModel m, Frame f, int n, float[][] anchors, int nkp, bool symmetric) {
        double s, px, py;
        float[] inp = Vision.Letterbox(f, n, out s, out px, out py);
        // Il rilevatore dei palmi vuole i valori 0..1.
        if (!symmetric) for (int i = 0; i < inp.Length; i++) inp[i] = (inp[i] + 1) / 2;
        int stride = 4 + 2 * nkp;
        // Uscita 0: box e punti per ancora; uscita 1: il punteggio (logit) per ancora.
        float[][] o = m.Run(inp, new long[] { 1, n, n, 3 }, new[] { 0, 1 }, new[] { anchors.Length * stride, anchors.Length });
        return Vision.Decode(o[0], o[1], anchors, n, nkp, stride, s, px, py);
    }
}

/// <summary>
/// Body: pose_detector.onnx (224, 2254 anchors, 4 key points) then pose_landmarks.onnx (256 crop:
/// 39×5 points, presence, …, 39×3 world points).
/// </summary>
public sealed class PoseTracker : IDisposable {
    const int DetN = 224, LmN = 256;
    readonly OnnxModel det, lm;
    readonly float[][] anchors = Vision.Anchors(DetN, new[] { 8, 16, 32, 32, 32 });
    Mocap.Roi track;

    public PoseTracker(string dir, int threads) {
        det = new OnnxModel(Path.Combine(dir, "pose_detector.onnx"), threads);
        lm = new OnnxModel(Path.Combine(dir, "pose_landmarks.onnx"), threads);
    }

    public void Reset() { track = null; }

    public PoseResult Process(Frame f) {
        // Perso il corpo seguito, si riprova subito con il rilevatore.
        bool tracked = track != null;
        PoseResult r = Run(f, track);
        return r.Ok || !tracked ? r : Run(f, null);
    }

    PoseResult Run(Frame f, Mocap.Roi roi) {
        var r = new PoseResult();
        track = null;
        if (roi == null) {
            List<Vision.Det> ds = Mocap.Detect(det, f, DetN, anchors, 4, true);
            if (ds.Count == 0) return r;
            // Centro sul bacino (punto 0), lato 2×1,25 volte la distanza dal punto 1, che sta in alto.
            double[][] k = ds[0].Kp;
            roi = Mocap.Align(k[0][0], k[0][1], k[1][0], k[1][1], Math.PI / 2, 2.5);
        }
        float[][] o = lm.Run(roi.Crop(f, LmN), new long[] { 1, LmN, LmN, 3 }, new[] { 0, 1, 4 }, new[] { 39 * 5, 1, 39 * 3 });
        r.Presence = o[1][0];
        if (r.Presence < 0.5) return r;
        for (int i = 0; i < 33; i++) {
            roi.ToFrame(o[0][i * 5], o[0][i * 5 + 1], LmN, out r.Screen[i * 2], out r.Screen[i * 2 + 1]);
            r.Vis[i] = Vision.Sigmoid(o[0][i * 5 + 3]);
            roi.Turn(o[2], i, r.World);
        }
        // I punti 33 e 34 sono quelli di allineamento: danno il ritaglio del prossimo fotogramma.
        double x0, y0, x1, y1;
        roi.ToFrame(o[0][33 * 5], o[0][33 * 5 + 1], LmN, out x0, out y0);
        roi.ToFrame(o[0][34 * 5], o[0][34 * 5 + 1], LmN, out x1, out y1);
        track = Mocap.Align(x0, y0, x1, y1, Math.PI / 2, 2.5);
        r.Ok = true;
        return r;
    }

    public void Dispose() { det.Dispose(); lm.Dispose(); }
}

/// <summary>
/// Face: face_detector.onnx (128, 896 anchors, 6 key points), face_landmarks.onnx (256 crop: 478×3
/// points, presence logit), face_blendshapes.onnx (146 points in frame pixels → 52 weights).
/// </summary>
public sealed class FaceTracker : IDisposable {
    const int DetN = 128, LmN = 256;
    // I 146 punti (su 478) che legge il modello delle espressioni, nel suo ordine.
    static readonly int[] BlendPts = {
        0, 1, 4, 5, 6, 7, 8, 10, 13, 14, 17, 21, 33, 37, 39, 40, 46, 52, 53, 54, 55, 58, 61, 63, 65, 66, 67, 70, 78, 80,
        81, 82, 84, 87, 88, 91, 93, 95, 103, 105, 107, 109, 127, 132, 133, 136, 144, 145, 146, 148, 149, 150, 152, 153, 154, 155, 157, 158, 159, 160,
        161, 162, 163, 168, 172, 173, 176, 178, 181, 185, 191, 195, 197, 234, 246, 249, 251, 263, 267, 269, 270, 276, 282, 283, 284, 285, 288, 291, 293, 295,
        296, 297, 300, 308, 310, 311, 312, 314, 317, 318, 321, 323, 324, 332, 334, 336, 338, 356, 361, 362, 365, 373, 374, 375, 377, 378, 379, 380, 381, 382,
        384, 385, 386, 387, 388, 389, 390, 397, 398, 400, 402, 405, 409, 415, 454, 466, 468, 469, 470, 471, 472, 473, 474, 475, 476, 477 };
    readonly OnnxModel det, lm, bs;
    readonly float[][] anchors = Vision.Anchors(DetN, new[] { 8, 16, 16, 16 });
    Mocap.Roi track;
    double[] rest;
    volatile bool calib;

    public FaceTracker(string dir, int threads) {
        det = new OnnxModel(Path.Combine(dir, "face_detector.onnx"), threads);
        lm = new OnnxModel(Path.Combine(dir, "face_landmarks.onnx"), threads);
        bs = new OnnxModel(Path.Combine(dir, "face_blendshapes.onnx"), threads);
    }

    /// <summary>
    /// The next face found becomes the head's rest. It only sets a flag, so it is safe while the
    /// worker is inside Process.
    /// </summary>
    public void Calibrate() { calib = true; }

    public void Reset() { track = null; rest = null; calib = false; }

    public FaceResult Process(Frame f) {
        bool tracked = track != null;
        FaceResult r = Run(f, track);
        return r.Ok || !tracked ? r : Run(f, null);
    }

    FaceResult Run(Frame f, Mocap.Roi roi) {
        var r = new FaceResult { Pts = new double[478 * 3], Blend = new float[52] };
        track = null;
        if (roi == null) {
            List<Vision.Det> ds = Mocap.Detect(det, f, DetN, anchors, 6, true);
            if (ds.Count == 0) return r;
            // Il riquadro del volto ingrandito 1,5 volte, ruotato sulla linea degli occhi (punti 0 e 1).
            double[] b = ds[0].Box; double[][] k = ds[0].Kp;
            roi = new Mocap.Roi { Cx = (b[0] + b[2]) / 2, Cy = (b[1] + b[3]) / 2, Size = 1.5 * Math.Max(b[2] - b[0], b[3] - b[1]),
                                  Theta = Mocap.Angle(k[0][0], k[0][1], k[1][0], k[1][1], 0) };
        }
        float[][] o = lm.Run(roi.Crop(f, LmN), new long[] { 1, LmN, LmN, 3 }, new[] { 0, 1 }, new[] { 478 * 3, 1 });
        r.Presence = Vision.Sigmoid(o[1][0]);
        if (r.Presence < 0.5) return r;
        for (int i = 0; i < 478; i++) {
            roi.ToFrame(o[0][i * 3], o[0][i * 3 + 1], LmN, out r.Pts[i * 3], out r.Pts[i * 3 + 1]);
            r.Pts[i * 3 + 2] = o[0][i * 3 + 2] * roi.Size / LmN;
        }
        var bin = new float[146 * 2];
        for (int i = 0; i < 146; i++) { bin[i * 2] = (float)r.Pts[BlendPts[i] * 3]; bin[i * 2 + 1] = (float)r.Pts[BlendPts[i] * 3 + 1]; }
        r.Blend = bs.Run(bin, new long[] { 1, 146, 2 }, new[] { 0 }, new[] { 52 })[0];
        r.Head = Head(r.Pts);
        track = Mocap.Around(r.Pts, 3, 478, Mocap.Angle(r.Pts[33 * 3], r.Pts[33 * 3 + 1], r.Pts[263 * 3], r.Pts[263 * 3 + 1], 0), 1.5, 0);
        r.Ok = true;
        return r;
    }

    /// <summary>
    /// Head rotation in the scene frame (x right, y up, z toward the camera): X from the right eye's
    /// outer corner (33) to the left one (263), Y from the chin (152) to the forehead (10). Without
    /// a calibration a face looking straight at the camera is the rest.
    /// </summary>
    double[] Head(double[] p) {
        Func<int, V3> P = i => new V3(p[i * 3], -p[i * 3 + 1], -p[i * 3 + 2]);
        V3 up = (P(10) - P(152)).Unit(), x = P(263) - P(33);
        V3 X = (x - up * x.Dot(up)).Unit(), Z = X.Cross(up).Unit();
        double[] t, q, s;
        Rig.Decompose(new double[] { X.X, X.Y, X.Z, 0, up.X, up.Y, up.Z, 0, Z.X, Z.Y, Z.Z, 0, 0, 0, 0, 1 }, out t, out q, out s);
        if (calib) { rest = q; calib = false; }
        return rest == null ? q : Rig.QNorm(Rig.QMul(q, Rig.QInv(rest)));
    }

    public void Dispose() { det.Dispose(); lm.Dispose(); bs.Dispose(); }
}

/// <summary>
/// Hands: palm_detector.onnx (192, 2016 anchors, 7 key points, range 0..1), hand_landmarks.onnx
/// (224 crop: 21×3 points, hand score, handedness, 21×3 world points).
/// </summary>
public sealed class HandTracker : IDisposable {
    const int DetN = 192, LmN = 224;
    readonly OnnxModel det, lm;
    readonly float[][] anchors = Vision.Anchors(DetN, new[] { 8, 16, 16, 16 });
    readonly Mocap.Roi[] track = new Mocap.Roi[2];

    public HandTracker(string dir, int threads) {
        det = new OnnxModel(Path.Combine(dir, "palm_detector.onnx"), threads);
        lm = new OnnxModel(Path.Combine(dir, "hand_landmarks.onnx"), threads);
    }

    public void Reset() { track[0] = track[1] = null; }

    /// <summary>The palms in the frame, in frame pixels.</summary>
    public List<Vision.Det> Palms(Frame f) { return Mocap.Detect(det, f, DetN, anchors, 7, false); }

    /// <summary>
    /// Element 0 is the hand at pose point 15, element 1 the one at 16. A hand not followed from
    /// the last frame is looked for at its pose wrist: the nearest palm, else the pose's own hand
    /// points.
    /// </summary>
    public HandResult[] Process(Frame f, PoseResult pose) {
        var res = new[] { new HandResult(), new HandResult() };
        List<Vision.Det> palms = null;
        for (int side = 0; side < 2; side++) {
            for (int pass = 0; pass < 2 && !res[side].Ok; pass++) {
                Mocap.Roi roi = pass == 0 ? track[side] : null;
                if (pass == 0 && roi == null) continue;
                track[side] = null;
                if (roi == null) {
                    int w = 15 + side;
                    if (pose == null || !pose.Ok || pose.Vis[w] < 0.5) break;
                    if (palms == null) palms = Palms(f);
                    roi = FromPalm(palms, pose.Screen[w * 2], pose.Screen[w * 2 + 1]) ?? FromPose(pose, side);
                }
                Run(f, roi, res[side], side);
            }
        }
        return res;
    }

    static Mocap.Roi FromPalm(List<Vision.Det> palms, double wx, double wy) {
        Vision.Det best = null; double bd = double.MaxValue;
        foreach (Vision.Det d in palms) {
            // Il punto 0 del palmo e' il polso: vale se dista dal polso del corpo meno del riquadro.
            double dd = Math.Sqrt((d.Kp[0][0] - wx) * (d.Kp[0][0] - wx) + (d.Kp[0][1] - wy) * (d.Kp[0][1] - wy));
            if (dd < bd && dd < Math.Max(d.Box[2] - d.Box[0], d.Box[3] - d.Box[1])) { bd = dd; best = d; }
        }
        if (best == null) return null;
        palms.Remove(best);
        // Ruotato dal polso al medio (punto 2), spostato di mezzo riquadro verso le dita, 2,6 volte.
        double[] b = best.Box; double h = b[3] - b[1];
        double th = Mocap.Angle(best.Kp[0][0], best.Kp[0][1], best.Kp[2][0], best.Kp[2][1], Math.PI / 2);
        return new Mocap.Roi { Cx = (b[0] + b[2]) / 2 + 0.5 * h * Math.Sin(th), Cy = (b[1] + b[3]) / 2 - 0.5 * h * Math.Cos(th),
                               Size = 2.6 * Math.Max(b[2] - b[0], h), Theta = th };
    }

    static Mocap.Roi FromPose(PoseResult p, int side) {
        // Il medio sta a un terzo tra indice (19/20) e mignolo (17/18); il ritaglio e' centrato li'.
        double[] s = p.Screen; int w = 15 + side, pk = 17 + side, ix = 19 + side;
        double mx = (2 * s[ix * 2] + s[pk * 2]) / 3, my = (2 * s[ix * 2 + 1] + s[pk * 2 + 1]) / 3;
        Mocap.Roi r = Mocap.Align(mx, my, s[w * 2], s[w * 2 + 1], 0, 2.7);
        r.Theta = Mocap.Angle(s[w * 2], s[w * 2 + 1], mx, my, Math.PI / 2);
        return r;
    }

    void Run(Frame f, Mocap.Roi roi, HandResult h, int side) {
        float[][] o = lm.Run(roi.Crop(f, LmN), new long[] { 1, LmN, LmN, 3 }, new[] { 0, 1, 3 }, new[] { 21 * 3, 1, 21 * 3 });
        h.Conf = o[1][0];
        if (h.Conf < 0.5) return;
        for (int i = 0; i < 21; i++) {
            roi.ToFrame(o[0][i * 3], o[0][i * 3 + 1], LmN, out h.Screen[i * 2], out h.Screen[i * 2 + 1]);
            roi.Turn(o[2], i, h.World);
        }
        // Prossimo ritaglio: dai punti della mano, ruotato dal polso (0) al medio (9), 2 volte, un po' verso le dita.
        track[side] = Mocap.Around(h.Screen, 2, 21, Mocap.Angle(h.Screen[0], h.Screen[1], h.Screen[18], h.Screen[19], Math.PI / 2), 2.0, -0.1);
        h.Ok = true;
    }

    public void Dispose() { det.Dispose(); lm.Dispose(); }
}
