// Replacement of the maker's Wellenor math library (namespace TMathLibTT), written for this project:
// half time, pulse centre of gravity and baseline correction. See shared/lfa-library.md.
using System;
using System.Linq;
using MathNet.Numerics;

namespace TMathLibTT
{
    /// <summary>Baseline corrections, numbered as DiffusivityModelTT.BaselineType.</summary>
    public enum BLCorrectionType { None, Linear, Horizontal, Offset, Vertical }

    public class BaseLineCorrection
    {
        /// <summary>Corrects y in place: None and Offset subtract offset, Linear the least-squares line
        /// through the pre-trigger samples (x &lt; 0), Horizontal their mean; Vertical changes nothing.</summary>
        public void CorrectBaseLine(float[] x, float[] y, BLCorrectionType type, float offset)
        {
            Correct(x, y, (int)type, offset, 0);
        }

        /// <summary>The correction by number; the pre-trigger samples are looked for from index first on.</summary>
        internal static void Correct(float[] x, float[] y, int type, float offset, int first)
        {
            double[] xs = MathLib.ToDouble(x.Skip(first).ToArray()), ys = MathLib.ToDouble(y.Skip(first).ToArray());
            double intercept = 0, slope = 0;
            switch ((BLCorrectionType)type)
            {
                case BLCorrectionType.None:
                case BLCorrectionType.Offset:
                    intercept = offset;
                    break;
                case BLCorrectionType.Linear:
                    (intercept, slope) = Fit.Line(xs.Where(t => t < 0).ToArray(), ys.Where((v, i) => xs[i] < 0).ToArray());
                    break;
                case BLCorrectionType.Horizontal:
                    intercept = PreTriggerMean(xs, ys);
                    break;
                default:
                    return;
            }
            for (int i = 0; i < y.Length; i++)
                y[i] -= (float)(intercept + slope * x[i]);
        }

        /// <summary>Mean of the samples before the trigger (x &lt; 0); the first sample where there is none.</summary>
        internal static double PreTriggerMean(double[] x, double[] y)
        {
            double[] pre = y.Where((v, i) => x[i] < 0).ToArray();
            return pre.Length > 0 ? pre.Average() : y[0];
        }
    }

    public static class MathLib
    {
        /// <summary>Returns the half time (ms) at index 0: see HalfTime.</summary>
        public static float[] FindHalfTimeMaxData2(float[] xPulse, float[] yPulse, float[] xResp, float[] yResp, int smooth, int percent)
        {
            return new[] { (float)HalfTime(ToDouble(xPulse), ToDouble(yPulse), ToDouble(xResp), ToDouble(yResp), smooth, percent / 100.0) };
        }

        /// <summary>Time from the pulse's centre of gravity to the last time the response, as a moving
        /// average of smooth points, rises through half of fraction of its rise above the pre-trigger
        /// mean (the last upward crossing, searched from the end, so that an early jump does not count),
        /// interpolated linearly; NaN when it never does.</summary>
        internal static double HalfTime(double[] xPulse, double[] yPulse, double[] xResp, double[] yResp, int smooth, double fraction)
        {
            int half = Math.Max(smooth, 1) / 2;
            double[] s = yResp.Select((v, i) =>
            {
                int from = Math.Max(0, i - half), to = Math.Min(yResp.Length - 1, i + half);
                return yResp.Skip(from).Take(to - from + 1).Average();
            }).ToArray();
            double baseline = BaseLineCorrection.PreTriggerMean(xResp, s);
            double level = baseline + 0.5 * fraction * (s.Max() - baseline);
            for (int i = s.Length - 1; i > 0; i--)
                if (s[i] >= level && s[i - 1] < level)
                    return xResp[i - 1] + (level - s[i - 1]) / (s[i] - s[i - 1]) * (xResp[i] - xResp[i - 1])
                        - CentreOfGravity(xPulse, yPulse);
            return double.NaN;
        }

        /// <summary>The pulse above its pre-trigger mean (negative parts set to 0), scaled to unit sum.</summary>
        internal static double[] PulseWeights(double[] x, double[] y)
        {
            double baseline = BaseLineCorrection.PreTriggerMean(x, y);
            double[] w = y.Select(v => Math.Max(v - baseline, 0)).ToArray();
            double sum = w.Sum();
            return w.Select(v => v / sum).ToArray();
        }

        internal static double CentreOfGravity(double[] x, double[] y)
        {
            return PulseWeights(x, y).Select((w, i) => w * x[i]).Sum();
        }

        internal static double[] ToDouble(float[] values)
        {
            return Array.ConvertAll(values, v => (double)v);
        }
    }
}
