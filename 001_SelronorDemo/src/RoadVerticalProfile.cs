/*
 * Fits a height profile over a sampled floor by solving a banded least-squares system that
 * balances closeness to the floor against bending. It then pins each sample that falls below the
 * floor and solves again until none does. The matrix is assembled once and copied on every pass,
 * so pinning changes only the copies.
 */
using System;

namespace Selronor.Demo {
  /// <summary>
  /// Fits a smooth vertical centreline above measured ground.
  /// A second-difference penalty smooths the profile while an active-set
  /// constraint keeps levels at or above the sampled floor.
  /// </summary>
  internal static class RoadVerticalProfile {
    public static float[] Fit(float[] distance, float[] floor, float radius,
                              bool pinEnds = false) {
      var n = floor.Length;
      var result = (float[])floor.Clone();
      // Fewer than three samples have no second difference, so a copy of the floor is returned.
      if (n < 3) return result;

      var diagonal = new double[n];
      var upper1 = new double[n];
      var upper2 = new double[n];
      var right = new double[n];
      for (var i = 0; i < n; i++) {
        // Each sample's fit weight is half the spacing to its neighbours. The 0.05 minimum keeps
        // repeated or decreasing distances from zeroing or negating a weight.
        var back = i > 0 ? Math.Max(.05, distance[i] - distance[i - 1]) : 0;
        var forward = i + 1 < n ? Math.Max(.05, distance[i + 1] - distance[i]) : 0;
        var localSpan = Math.Max(.05, (back + forward) / 2);
        diagonal[i] = localSpan;
        right[i] = localSpan * floor[i];
      }

      // The curvature weight grows with the fourth power of the radius.
      var curvatureWeight = Math.Pow(radius, 4);
      for (var i = 1; i < n - 1; i++) {
        var back = Math.Max(.05, distance[i] - distance[i - 1]);
        var forward = Math.Max(.05, distance[i + 1] - distance[i]);
        // These are second-difference coefficients for uneven spacing; with both gaps equal to 1
        // they are 1, -2 and 1.
        var curve = 2 / (back + forward);
        var a = curve / back;
        var b = -curve * (1 / back + 1 / forward);
        var c = curve / forward;
        var weightedB = curvatureWeight * (back + forward) / 2;
        // Adds the weighted outer product of (a, b, c) to the symmetric band, where upper1[i]
        // holds entry (i-1, i) and upper2[i] holds entry (i-2, i).
        diagonal[i - 1] += weightedB * a * a;
        diagonal[i] += weightedB * b * b;
        diagonal[i + 1] += weightedB * c * c;
        upper1[i] += weightedB * a * b;
        upper1[i + 1] += weightedB * b * c;
        upper2[i + 1] += weightedB * a * c;
      }

      var active = new bool[n];
      if (pinEnds) active[0] = active[n - 1] = true;
      var solution = new double[n];
      // Each pass either pins at least one more sample or stops, so n + 1 passes suffice, with a
      // cap of 96. The final clamp lifts any sample still below the floor.
      for (var iteration = 0; iteration < Math.Min(n + 1, 96); iteration++) {
        var d = (double[])diagonal.Clone();
        var u1 = (double[])upper1.Clone();
        var u2 = (double[])upper2.Clone();
        var b = (double[])right.Clone();
        for (var i = 0; i < n; i++) {
          // A pinned row becomes an identity row equal to its floor value. Its couplings are moved
          // to the right-hand side and zeroed on both sides, which keeps the system symmetric.
          if (active[i]) {
            d[i] = 1; b[i] = floor[i];
          } else {
            // Move the contribution of adjacent fixed points to the right-hand side.
            if (i > 0 && active[i - 1]) b[i] -= upper1[i] * floor[i - 1];
            if (i + 1 < n && active[i + 1]) b[i] -= upper1[i + 1] * floor[i + 1];
            if (i > 1 && active[i - 2]) b[i] -= upper2[i] * floor[i - 2];
            if (i + 2 < n && active[i + 2]) b[i] -= upper2[i + 2] * floor[i + 2];
          }
          if (i > 0 && (active[i] || active[i - 1])) u1[i] = 0;
          if (i > 1 && (active[i] || active[i - 2])) u2[i] = 0;
        }
        // Performs an in-place LDLᵀ factorisation of the five-band matrix with forward
        // substitution. A non-positive or NaN pivot, for example one arising from NaN input,
        // throws.
        for (var i = 0; i < n; i++) {
          if (i > 1) u2[i] /= d[i - 2];
          if (i > 0)
            u1[i] = (u1[i] - (i > 1 ? u2[i] * d[i - 2] * u1[i - 1] : 0)) / d[i - 1];
          d[i] -= (i > 0 ? u1[i] * u1[i] * d[i - 1] : 0) +
                  (i > 1 ? u2[i] * u2[i] * d[i - 2] : 0);
          if (d[i] <= 0 || double.IsNaN(d[i]))
            throw new InvalidOperationException("Invalid road profile matrix");
          b[i] -= (i > 0 ? u1[i] * b[i - 1] : 0) +
                  (i > 1 ? u2[i] * b[i - 2] : 0);
        }
        for (var i = n - 1; i >= 0; i--)
          solution[i] = b[i] / d[i] -
                        (i + 1 < n ? u1[i + 1] * solution[i + 1] : 0) -
                        (i + 2 < n ? u2[i + 2] * solution[i + 2] : 0);

        var changed = false;
        // Pinned samples are never released.
        for (var i = 0; i < n; i++)
          if (!active[i] && solution[i] < floor[i] - 1e-5) {
            active[i] = true; changed = true;
          }
        if (!changed) break;
      }
      for (var i = 0; i < n; i++)
        result[i] = (float)Math.Max(floor[i], solution[i]);
      return result;
    }
  }
}
