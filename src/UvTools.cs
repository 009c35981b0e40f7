/*
 * Computes per-face UV coordinates for an EMesh, stored in e.FUV as one array per face with two
 * values (u, v) per corner, in step with e.F. Every mapping first calls EnsureUv and treats a null
 * face set as all faces. Planar and Box project corners, then Normalize fits the selection into
 * 0..1. Cylinder and Sphere derive u from the angle around Y. Smart floods faces into islands,
 * projects each onto its own plane, and Pack scales all islands by one factor and lays them out in
 * rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public static class UvTools {
  public static void EnsureUv(EMesh e) {
    // A rebuild replaces every face's UVs with zeroed arrays, not only the missing ones.
    if (e.FUV == null || e.FUV.Count != e.F.Count) {
      e.FUV = new System.Collections.Generic.List<double[]>();
      foreach (int[] f in e.F) e.FUV.Add(new double[f.Length * 2]);
    }
  }

  private static System.Collections.Generic.HashSet<int> All(EMesh e) {
    System.Collections.Generic.HashSet<int> s = new System.Collections.Generic.HashSet<int>();
    for (int i = 0; i < e.F.Count; i++) s.Add(i);
    return s;
  }

  private static void Bounds(EMesh e, System.Collections.Generic.HashSet<int> fs, out double u0, out double v0, out double u1, out double v1) {
    // With an empty set the outputs stay at MaxValue/MinValue; Normalize returns before that case.
    v0 = u0 = double.MaxValue; v1 = u1 = double.MinValue;
    foreach (int f in fs) {
      double[] uv = e.FUV[f];
      for (int i = 0; i < uv.Length / 2; i++) {
        u0 = Math.Min(u0, uv[i * 2]); u1 = Math.Max(u1, uv[i * 2]);
        v0 = Math.Min(v0, uv[i * 2 + 1]); v1 = Math.Max(v1, uv[i * 2 + 1]);
      }
    }
  }

  // Normalize: fit the selected pieces into 0..1 preserving aspect.
  public static void Normalize(EMesh e, System.Collections.Generic.HashSet<int> fs) {
    if (fs == null) fs = All(e);
    if (fs.Count == 0) return;
    double u0, v0, u1, v1;
    Bounds(e, fs, out u0, out v0, out u1, out v1);
    // The clamp avoids division by zero for a flat selection. Example: u 2..6 and v 1..3 give s =
    // 1/4, so u maps to 0..1 and v to 0..0.5, keeping aspect.
    double du = Math.Max(1e-12, u1 - u0), dv = Math.Max(1e-12, v1 - v0);
    double s = 1.0 / Math.Max(du, dv);
    foreach (int f in fs) {
      double[] uv = e.FUV[f];
      for (int i = 0; i < uv.Length / 2; i++) { uv[i * 2] = (uv[i * 2] - u0) * s; uv[i * 2 + 1] = (uv[i * 2 + 1] - v0) * s; }
    }
  }

  private static void Basis(V3 n, out V3 a, out V3 b) {
    // The helper axis is chosen away from n so the cross product cannot vanish; a and b are
    // perpendicular to n and to each other.
    V3 h = Math.Abs(n.Y) < 0.9 ? new V3(0, 1, 0) : new V3(1, 0, 0);
    a = h.Cross(n).Unit(); b = n.Cross(a).Unit();
  }

  // World-image projection: planar mapping computed from a chosen view basis (u right, v up).
  public static void Planar(EMesh e, System.Collections.Generic.HashSet<int> fs, V3 uAxis, V3 vAxis) {
    EnsureUv(e);
    if (fs == null) fs = All(e);
    foreach (int f in fs) {
      int[] idx = e.F[f]; double[] uv = e.FUV[f];
      // These are raw dot products; Normalize afterwards removes their offset and absolute scale.
      for (int i = 0; i < idx.Length; i++) { V3 p = e.V[idx[i]]; uv[i * 2] = p.Dot(uAxis); uv[i * 2 + 1] = p.Dot(vAxis); }
    }
    Normalize(e, fs);
  }

  // Box: each face projected by its dominant normal axis.
  public static void Box(EMesh e, System.Collections.Generic.HashSet<int> fs) {
    EnsureUv(e);
    if (fs == null) fs = All(e);
    foreach (int f in fs) {
      int[] idx = e.F[f]; V3 n = e.Normal(idx);
      double ax = Math.Abs(n.X), ay = Math.Abs(n.Y), az = Math.Abs(n.Z);
      double[] uv = e.FUV[f];
      for (int i = 0; i < idx.Length; i++) {
        V3 p = e.V[idx[i]];
        // Ties favour X, then Y. The u (or v) sign depends on which way the normal points along
        // the dominant axis.
        if (ax >= ay && ax >= az) { uv[i * 2] = n.X > 0 ? -p.Z : p.Z; uv[i * 2 + 1] = p.Y; }
        else if (ay >= ax && ay >= az) { uv[i * 2] = p.X; uv[i * 2 + 1] = n.Y > 0 ? -p.Z : p.Z; }
        else { uv[i * 2] = n.Z > 0 ? p.X : -p.X; uv[i * 2 + 1] = p.Y; }
      }
    }
    Normalize(e, fs);
  }

  /// <summary>
  /// Shifts a by whole turns to lie within half a turn of refA. Example: refA 0.98, a 0.02 becomes
  /// 1.02, so a face crossing the seam does not span the whole texture.
  /// </summary>
  private static double Wrap(double a, double refA) { while (a - refA > 0.5) a -= 1; while (a - refA < -0.5) a += 1; return a; }

  // Cylinder: u = angle around Y, v = height; caps get a planar patch.
  public static void Cylinder(EMesh e, System.Collections.Generic.HashSet<int> fs) {
    EnsureUv(e);
    if (fs == null) fs = All(e);
    System.Collections.Generic.List<int> caps = new System.Collections.Generic.List<int>(), wall = new System.Collections.Generic.List<int>();
    // Faces whose normal has |Y| above 0.9 are treated as caps; the rest form the wall.
    foreach (int f in fs) { V3 n = e.Normal(e.F[f]); if (Math.Abs(n.Y) > 0.9) caps.Add(f); else wall.Add(f); }
    foreach (int f in wall) {
      int[] idx = e.F[f]; double[] uv = e.FUV[f]; double refA = 0;
      for (int i = 0; i < idx.Length; i++) {
        V3 p = e.V[idx[i]];
        // Atan2(X, Z)/2π lies in -0.5..0.5; adding 0.5 gives 0..1, measured around Y from -Z.
        double a = Math.Atan2(p.X, p.Z) / (2 * Math.PI) + 0.5;
        if (i == 0) refA = a; else a = Wrap(a, refA);
        uv[i * 2] = a; uv[i * 2 + 1] = p.Y;
      }
    }
    double v0 = double.MaxValue, v1 = double.MinValue;
    foreach (int f in wall) { double[] uv = e.FUV[f]; for (int i = 0; i < uv.Length / 2; i++) { v0 = Math.Min(v0, uv[i * 2 + 1]); v1 = Math.Max(v1, uv[i * 2 + 1]); } }
    double span = Math.Max(1e-12, v1 - v0);
    // With caps present, the wall is squeezed into v 0.30..1.0, leaving the bottom band for the
    // cap patches.
    double band = caps.Count > 0 ? 0.30 : 0.0, scale = 1.0 - band;
    foreach (int f in wall) { double[] uv = e.FUV[f]; for (int i = 0; i < uv.Length / 2; i++) uv[i * 2 + 1] = band + (uv[i * 2 + 1] - v0) / span * scale; }
    foreach (int side in new[] { 0, 1 }) {
      System.Collections.Generic.List<int> cs = caps.Where(fi => (e.Normal(e.F[fi]).Y > 0) == (side == 1)).ToList();
      if (cs.Count == 0) continue;
      double cx0 = double.MaxValue, cz0 = double.MaxValue, cx1 = double.MinValue, cz1 = double.MinValue;
      foreach (int f in cs) foreach (int vi in e.F[f]) { V3 p = e.V[vi]; cx0 = Math.Min(cx0, p.X); cx1 = Math.Max(cx1, p.X); cz0 = Math.Min(cz0, p.Z); cz1 = Math.Max(cz1, p.Z); }
      double span2 = Math.Max(1e-12, Math.Max(cx1 - cx0, cz1 - cz0));
      // Each cap set is scaled uniformly to at most 0.28 in the band. Downward caps start at u 0,
      // upward caps at u 0.3. Example: X −1..1 on the top cap gives span2 2, so X = 1 maps to u
      // 0.58.
      double cst = 0.28, off = side * 0.3;
      foreach (int f in cs) {
        int[] idx = e.F[f]; double[] uv = e.FUV[f];
        for (int i = 0; i < idx.Length; i++) { V3 p = e.V[idx[i]]; uv[i * 2] = off + (p.X - cx0) / span2 * cst; uv[i * 2 + 1] = (p.Z - cz0) / span2 * cst; }
      }
    }
  }

  // Sphere: lat/long.
  public static void Sphere(EMesh e, System.Collections.Generic.HashSet<int> fs) {
    EnsureUv(e);
    if (fs == null) fs = All(e);
    foreach (int f in fs) {
      int[] idx = e.F[f]; double[] uv = e.FUV[f]; double refA = 0;
      for (int i = 0; i < idx.Length; i++) {
        V3 p = e.V[idx[i]]; double len = Math.Max(1e-12, Math.Sqrt(p.Dot(p)));
        double a = Math.Atan2(p.X, p.Z) / (2 * Math.PI) + 0.5;
        if (i == 0) refA = a; else a = Wrap(a, refA);
        // Latitude −90°..90° maps to v 0..1; the clamp guards rounding past ±1. u is not
        // normalized here, so wrapped values can exceed 1.
        uv[i * 2] = a; uv[i * 2 + 1] = 0.5 + Math.Asin(Math.Max(-1, Math.Min(1, p.Y / len))) / Math.PI;
      }
    }
  }

  // Smart: group by crease angle, project each to its own plane, pack the islands.
  public static int Smart(EMesh e, System.Collections.Generic.HashSet<int> fs, double angleDeg) {
    EnsureUv(e);
    if (fs == null) fs = All(e);
    if (fs.Count == 0) return 0;
    System.Collections.Generic.Dictionary<long, System.Collections.Generic.List<int>> edgeFaces = new System.Collections.Generic.Dictionary<long, System.Collections.Generic.List<int>>();
    // Only faces in the selection are recorded, so islands never grow across unselected faces.
    foreach (int fi in fs) { int[] f = e.F[fi]; for (int k = 0; k < f.Length; k++) { long ek = EMesh.EK(f[k], f[(k + 1) % f.Length]); System.Collections.Generic.List<int> l; if (!edgeFaces.TryGetValue(ek, out l)) { l = new System.Collections.Generic.List<int>(); edgeFaces[ek] = l; } l.Add(fi); } }
    // When any seams exist, only seams split islands and the angle test is skipped.
    bool useSeams = e.Seams != null && e.Seams.Count > 0;
    // Example: angleDeg 60 gives cos 0.5, so neighbours more than 60° apart are rejected.
    double cos = Math.Cos(angleDeg * Math.PI / 180.0);
    System.Collections.Generic.Dictionary<int, V3> nrm = new System.Collections.Generic.Dictionary<int, V3>();
    foreach (int fi in fs) nrm[fi] = e.Normal(e.F[fi]);
    System.Collections.Generic.HashSet<int> visited = new System.Collections.Generic.HashSet<int>();
    System.Collections.Generic.List<Island> islands = new System.Collections.Generic.List<Island>();
    foreach (int start in fs) {
      if (visited.Contains(start)) continue;
      Island isl = new Island(); System.Collections.Generic.Queue<int> q = new System.Collections.Generic.Queue<int>(); q.Enqueue(start); visited.Add(start);
      V3 refN = nrm[start];
      while (q.Count > 0) {
        int fi = q.Dequeue(); isl.Faces.Add(fi); int[] f = e.F[fi];
        for (int k = 0; k < f.Length; k++) {
          long ek = EMesh.EK(f[k], f[(k + 1) % f.Length]);
          if (useSeams && e.Seams.Contains(ek)) continue;
          foreach (int nb in edgeFaces[ek]) {
            if (nb == fi || visited.Contains(nb)) continue;
            // A neighbour must be within the angle of both the current face and the island's
            // running normal, which stops gradual curvature from chaining into one island.
            bool crease = !useSeams && (nrm[fi].Dot(nrm[nb]) < cos || nrm[nb].Dot(refN.Unit()) < cos);
            if (crease) continue;
            // refN sums the normals of joined faces, so the reference drifts toward the island's
            // average direction.
            refN += nrm[nb]; visited.Add(nb); q.Enqueue(nb);
          }
        }
      }
      islands.Add(isl);
    }
    foreach (Island isl in islands) {
      V3 avg = new V3(0, 0, 0);
      // The fan-triangulated polygon area weights each normal. Example: a unit square facing its
      // normal adds ar = 1.
      foreach (int fi in isl.Faces) { int[] f = e.F[fi]; V3 n = e.Normal(f); double ar = 0; for (int k = 1; k + 1 < f.Length; k++) ar += (e.V[f[k]] - e.V[f[0]]).Cross(e.V[f[k + 1]] - e.V[f[0]]).Dot(n) * 0.5; avg += n * Math.Abs(ar); }
      // A vanishing weighted sum falls back to +Y so Basis still receives a unit vector.
      V3 islandN = avg.Dot(avg) < 1e-18 ? new V3(0, 1, 0) : avg.Unit();
      V3 u, v; Basis(islandN, out u, out v);
      double lo0 = double.MaxValue, lo1 = double.MaxValue, hi0 = double.MinValue, hi1 = double.MinValue;
      foreach (int fi in isl.Faces) { int[] f = e.F[fi]; double[] uv = e.FUV[fi]; for (int k = 0; k < f.Length; k++) { V3 p = e.V[f[k]]; double a = p.Dot(u), b = p.Dot(v); uv[k * 2] = a; uv[k * 2 + 1] = b; lo0 = Math.Min(lo0, a); hi0 = Math.Max(hi0, a); lo1 = Math.Min(lo1, b); hi1 = Math.Max(hi1, b); } }
      // Shifts the island so its minimum corner sits at the origin before packing.
      foreach (int fi in isl.Faces) { double[] uv = e.FUV[fi]; for (int k = 0; k < uv.Length / 2; k++) { uv[k * 2] -= lo0; uv[k * 2 + 1] -= lo1; } }
      // The minimum size keeps degenerate islands from having zero extent in Pack.
      isl.W = Math.Max(1e-9, hi0 - lo0); isl.H = Math.Max(1e-9, hi1 - lo1);
    }
    Pack(e, islands);
    return islands.Count;
  }

  /// <summary>
  /// Faces lists member face indices; W and H are the local extents; X and Y are the placed origin
  /// in the atlas.
  /// </summary>
  private class Island { public System.Collections.Generic.List<int> Faces = new System.Collections.Generic.List<int>(); public double W, H, X, Y; }

  private static void Pack(EMesh e, System.Collections.Generic.List<Island> islands) {
    double margin = 0.004;
    // Tallest islands go first, so each shelf row's height is set by its first island.
    System.Collections.Generic.List<Island> order = islands.OrderByDescending(i => i.H).ToList();
    System.Func<double, bool> Fits = scale => {
      double px = 0, py = 0, prow = 0;
      foreach (Island isl in order) {
        double w = isl.W * scale + margin, h = isl.H * scale + margin;
        if (w > 1.0 + 1e-9 || h > 1.0 + 1e-9) return false;
        if (px + w > 1.0 + 1e-9) { px = 0; py += prow; prow = 0; }
        if (py + h > 1.0 + 1e-9) return false;
        px += w; prow = Math.Max(prow, h);
      }
      return true;
    };
    double lo = 1e-6, hi = 1e6;
    // A geometric bisection over 1e-6..1e6 runs for 60 steps. lo always holds the largest tested
    // scale that fit, or 1e-6 if none did.
    for (int it = 0; it < 60; it++) { double mid = Math.Sqrt(lo * hi); if (Fits(mid)) lo = mid; else hi = mid; }
    double s = lo;
    double cx = 0, cy = 0, row = 0;
    foreach (Island isl in order) {
      double w = isl.W * s + margin, h = isl.H * s + margin;
      if (cx + w > 1.0 + 1e-9) { cx = 0; cy += row; row = 0; }
      // The island is inset by half a margin inside its slot, leaving a full margin between
      // neighbours.
      isl.X = cx + margin / 2; isl.Y = cy + margin / 2;
      cx += w; row = Math.Max(row, h);
      // This repeats the row layout from Fits with the final scale and writes the scaled, offset
      // UVs.
      foreach (int fi in isl.Faces) { double[] uv = e.FUV[fi]; for (int k = 0; k < uv.Length / 2; k++) { uv[k * 2] = isl.X + uv[k * 2] * s; uv[k * 2 + 1] = isl.Y + uv[k * 2 + 1] * s; } }
    }
  }
}
