// Replacement of the maker's Wellenor calculation library (namespace DiffusivityCalculator), written for
// this project: the parameter classes and the one fit engine, which the Landenia replacement uses too.
// See shared/lfa-library.md.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.Optimization;
using DiffusivityModelTT;
using TMathLibTT;

namespace DiffusivityCalculator
{
    public enum Model
    {
        CapeLehmanRC, Radiation, Penetration, InPlaneRC, AxialRC, TwoLayerRC, TwoLayerPenetration, InPlaneTwoLayerRC,
        InPlaneTwoLayerPenetration, ThreeLayerRC, InPlaneTwoLayerSlot_RC, AxialTwoLayerSlot_RC, InPlaneSlotPenetration
    }

    /// <summary>Thickness mm, Cp J/(g K), density g/cm3, diffusivity mm2/s.</summary>
    public class LayerParams
    {
        public double Thickness, Cp, Density, Diffusivity;

        public LayerParams(double thickness, double cp, double density, double diffusivity)
        {
            Thickness = thickness;
            Cp = cp;
            Density = density;
            Diffusivity = diffusivity;
        }
    }

    public class PhysicalParams
    {
        public int UknownLayer;
        public double SpotSize, Diameter, Thickness, D0, D1, D2, D3, Cp, Density, BeamRatio = 1, SpotSizeRatio;
        public List<LayerParams> arrKnownLayers;

        public PhysicalParams() { }

        public PhysicalParams(PhysicalParams other)
        {
            FieldCopy.Copy(other, this);
        }
    }

    public class CalculationParams
    {
        public bool m_bFullCalcRange = true, m_bPulseCorrected, m_bInPlane;
        public float m_fLeftCalcRng, m_fRightCalcRng, m_fHalfTime;
        public double m_fBeamRatio = 1, m_fDetectorRatio;
        public BaselineType m_eBaselineType;
        public PulseCorrection m_ePulseFit;
    }

    public class ModelParameter
    {
        public double Val;
    }

    /// <summary>m_PArray: P0 = a (a_z, held, for the axial models; 0 = start from the half time), P1 = h
    /// (0 = start at Biot 0.01), P2 = a_r, P3 = f (rear-absorbed share) or Rc (0 = start from the half time).</summary>
    public class modelParams
    {
        public Model m_eModel;
        public int m_nUnknownLayer;
        public ModelParameter[] m_PArray = Enumerable.Range(0, 4).Select(i => new ModelParameter()).ToArray();

        public void SetModel(Model model, int unknownLayer)
        {
            m_eModel = model;
            m_nUnknownLayer = unknownLayer;
            foreach (ModelParameter p in m_PArray)
                p.Val = 0;
            if (Calculator.Penetration(model))
                m_PArray[3].Val = 0.05;
        }
    }

    /// <summary>The one result of a fit: R2, {value, standard deviation} of the diffusivity and of the
    /// contact resistance (mm2 K/W), and the fitted curve.</summary>
    public class ProcessResult
    {
        public double GetR2 { get; internal set; } = double.NaN;
        public double[] GetDiffusivity { get; internal set; } = { 0, 0 };
        public double[] GetInterfaceResistance { get; internal set; } = { 0, 0 };
        internal double[] Fit = new double[0];
    }

    /// <summary>Copies the public fields of one parameter object into the same-named fields of another, of
    /// this face or the Landenia one: enums by number, numbers converted, known layers layer by layer.</summary>
    internal static class FieldCopy
    {
        internal static void Copy(object from, object to)
        {
            foreach (FieldInfo target in to.GetType().GetFields())
            {
                object value = from.GetType().GetField(target.Name)?.GetValue(from);
                if (value == null)
                    continue;
                Type type = target.FieldType;
                if (value is IList layers && type.IsGenericType)
                {
                    var list = (IList)Activator.CreateInstance(type);
                    foreach (object layer in layers)
                    {
                        object copy = Activator.CreateInstance(type.GetGenericArguments()[0], 0.0, 0.0, 0.0, 0.0);
                        Copy(layer, copy);
                        list.Add(copy);
                    }
                    value = list;
                }
                else
                    value = type.IsEnum ? Enum.ToObject(type, Convert.ToInt32(value)) : Convert.ChangeType(value, type);
                target.SetValue(to, value);
            }
        }
    }

    /// <summary>
    /// Fits the rear-face temperature of a disc of one to three layers (thermal quadrupoles in the Laplace
    /// domain, Stehfest inversion, radial Bessel modes, face losses h) to the detector signal. Times are ms
    /// in the data and s in the model; lengths mm.
    /// </summary>
    public class Calculator
    {
        const int Modes = 40;
        static readonly double[] StehfestV = StehfestWeights(14);

        enum Geometry { Standard, InPlane, Slot }
        static readonly Geometry[] Geometries =
        {
            Geometry.Standard, Geometry.Standard, Geometry.Standard, Geometry.InPlane, Geometry.InPlane, Geometry.Standard,
            Geometry.Standard, Geometry.InPlane, Geometry.InPlane, Geometry.Standard, Geometry.Slot, Geometry.Slot, Geometry.Slot
        };
        static readonly int[] LayerCounts = { 1, 1, 1, 1, 1, 2, 2, 2, 2, 3, 2, 2, 1 };

        class Layer
        {
            public double L, Az, Ar, RhoCp;     // RhoCp in J/(mm3 K), so that Az * RhoCp is W/(mm K)
        }

        readonly modelParams model;
        readonly PhysicalParams phys;
        readonly CalculationParams calc;
        double[] pulseTime, pulse, responseTime, response;
        int inPlaneVer = 1;
        bool weightLimit;
        int weightMult;
        float weightAfter;
        ProcessResult result = new ProcessResult();
        internal readonly List<ProcessResult> Rounds = new List<ProcessResult>();

        // set up by Calculate
        Layer[] layers;
        Layer sample;
        double[] modeWeights, modeK2;   // W_n and (alpha_n / R)^2
        int[] fitted;                   // indices of the fitted response samples
        double[] shiftedTime;           // their model times in s, after the pulse reference t0
        double[][] pulseFactor;         // Laplace transform of the pulse at each fitted time and Stehfest point
        double[] pulseShape, sqrtWeight;
        Vector<double> weightedY;
        double[] bestX;
        double bestSsr;

        public Calculator(modelParams model, PhysicalParams phys, CalculationParams calc)
        {
            this.model = model;
            this.phys = phys;
            this.calc = calc;
        }

        internal static bool Penetration(Model m)
        {
            return m == Model.Penetration || m == Model.TwoLayerPenetration || m == Model.InPlaneTwoLayerPenetration
                || m == Model.InPlaneSlotPenetration;
        }

        bool Axial => model.m_eModel == Model.AxialRC || model.m_eModel == Model.AxialTwoLayerSlot_RC;
        bool ContactModel => model.m_eModel == Model.InPlaneTwoLayerRC;
        internal double[] ResponseTime => responseTime;
        /// <summary>The layers' thermal resistance (mm2 K/W) and heat capacity (J/(mm2 K)) per area.</summary>
        double Resistance => layers.Sum(l => l.L / (l.Az * l.RhoCp));
        double HeatCapacity => layers.Sum(l => l.RhoCp * l.L);

        public void SetData(double[] pulseTime, double[] pulse, double[] responseTime, double[] response)
        {
            this.pulseTime = pulseTime;
            this.pulse = pulse;
            this.responseTime = responseTime;
            this.response = response;
        }

        /// <summary>0: the viewed region is taken at its mean radius; otherwise averaged over its area.</summary>
        public void SetInPlaneVer(int ver)
        {
            inPlaneVer = ver;
        }

        /// <summary>Residuals after mult * half time count with weight w.</summary>
        public void SetCalcWeightLimit(bool on, int mult, float w)
        {
            weightLimit = on;
            weightMult = mult;
            weightAfter = w;
        }

        public ProcessResult GetFlashPulseProcess() { return result; }
        public ProcessResult GetFlashPulseProcess2L() { return result; }
        public ProcessResult GetCircularSlotProcess() { return result; }

        public double GetDiffusivity()
        {
            return result.GetDiffusivity[0];
        }

        /// <summary>One value per response sample, NaN outside the fitted range; returns how many are not NaN.</summary>
        public int GetFit(ref double[] fit)
        {
            fit = (double[])result.Fit.Clone();
            return fit.Count(v => !double.IsNaN(v));
        }

        /// <summary>A first round of at most maxEval evaluations, then up to rounds rounds of maxEvalNext from
        /// the best point while the residual falls; status is the number of rounds run. True when the result is
        /// finite and positive. This replacement saves nothing, whatever save says.</summary>
        public bool Calculate(bool save, int maxEval, int maxEvalNext, int rounds, ref int status)
        {
            bestX = Prepare();
            bestSsr = double.PositiveInfinity;
            Rounds.Clear();
            status = 0;
            double before;
            do
            {
                before = bestSsr;
                Minimize(bestX, status == 0 ? maxEval : maxEvalNext, status == 0 ? 0.5 : 0.1);
                Rounds.Add(result = Snapshot());
                status++;
            } while (status <= rounds && bestSsr < before * (1 - 1e-9));
            double value = result.GetDiffusivity[0];
            return double.IsFinite(value) && value > 0;
        }

        /// <summary>Builds layers, radial modes, fitted samples and pulse terms; returns the start point (the
        /// logarithms of the free parameters: a, a_r or Rc first, then h, then f).</summary>
        double[] Prepare()
        {
            Model m = model.m_eModel;
            layers = (phys.arrKnownLayers ?? new List<LayerParams>()).Take(LayerCounts[(int)m] - (ContactModel ? 0 : 1))
                .Select(k => MakeLayer(k.Thickness, k.Cp, k.Density, k.Diffusivity)).ToArray();
            sample = null;
            if (!ContactModel)
            {
                sample = MakeLayer(phys.Thickness, phys.Cp, phys.Density, model.m_PArray[0].Val);
                List<Layer> list = layers.ToList();
                list.Insert(Math.Clamp(model.m_nUnknownLayer, 0, list.Count), sample);
                layers = list.ToArray();
            }
            PrepareModes(Geometries[(int)m]);
            PrepareSamples();

            double length = layers.Sum(l => l.L);
            double aHalf = 0.1388 * length * length / (calc.m_fHalfTime / 1000.0);
            double first;
            if (ContactModel)
            {
                double rTotal = length * length / (aHalf * HeatCapacity);
                first = Start(3, Math.Max(rTotal - Resistance, 0.1 * Resistance));
            }
            else
            {
                first = Axial ? Start(2, aHalf) : Start(0, aHalf);
                sample.Az = Axial ? model.m_PArray[0].Val : first;
            }
            double h = Start(1, 0.01 / Resistance);
            var x0 = new List<double> { Math.Log(first), Math.Log(h) };
            if (Penetration(m))
                x0.Add(Math.Log(Start(3, 0.05)));
            return x0.ToArray();
        }

        double Start(int index, double derived)
        {
            return model.m_PArray[index].Val > 0 ? model.m_PArray[index].Val : derived;
        }

        static Layer MakeLayer(double thickness, double cp, double density, double diffusivity)
        {
            double rhoCp = cp > 0 && density > 0 ? cp * density : 1;
            return new Layer { L = thickness, Az = diffusivity, Ar = diffusivity, RhoCp = rhoCp / 1000 };
        }

        /// <summary>W_n = H_n V_n / J0(alpha_n)^2 with alpha_0 = 0 and the zeros of J1; H_n and V_n the averages
        /// of J0(alpha_n r / R) over the heated and the viewed region. Modes of no weight are left out.</summary>
        void PrepareModes(Geometry geometry)
        {
            double R = phys.Diameter / 2;
            double[] heated, viewed;   // inner and outer radius
            if (geometry == Geometry.Standard)
            {
                heated = new[] { 0, phys.BeamRatio * R };
                viewed = new[] { 0, phys.SpotSizeRatio * R };
            }
            else if (geometry == Geometry.InPlane)
            {
                heated = new[] { 0, phys.D0 / 2 };
                viewed = new[] { phys.D1 / 2, phys.D2 / 2 };
            }
            else
            {
                heated = new[] { phys.D2 / 2, phys.D0 / 2 };
                viewed = new[] { 0, phys.D1 / 2 };
            }
            var weights = new List<double>();
            var k2 = new List<double>();
            for (int n = 0; n <= Modes; n++)
            {
                double alpha = n == 0 ? 0 : BesselJ1Zero(n);
                double w = RegionAverage(alpha, heated, R, true) * RegionAverage(alpha, viewed, R, inPlaneVer != 0)
                    / Math.Pow(SpecialFunctions.BesselJ(0, alpha), 2);
                if (n > 0 && !(Math.Abs(w) > 1e-12))
                    continue;
                weights.Add(w);
                k2.Add(alpha * alpha / (R * R));
            }
            modeWeights = weights.ToArray();
            modeK2 = k2.ToArray();
        }

        static double BesselJ1Zero(int n)
        {
            double beta = (n + 0.25) * Math.PI, x = beta - 3 / (8 * beta);
            for (int i = 0; i < 6; i++)
            {
                double j1 = SpecialFunctions.BesselJ(1, x);
                x -= j1 / (SpecialFunctions.BesselJ(0, x) - j1 / x);
            }
            return x;
        }

        /// <summary>Average of J0(alpha r / R) over the ring between the radii (area-weighted, or at the mean
        /// radius); a region of zero size is a point.</summary>
        static double RegionAverage(double alpha, double[] radii, double R, bool area)
        {
            double r1 = radii[0], r2 = radii[1];
            if (alpha == 0)
                return 1;
            if (!area || r2 <= r1)
                return SpecialFunctions.BesselJ(0, alpha * (area ? r1 : (r1 + r2) / 2) / R);
            Func<double, double> integral = r => r * R * SpecialFunctions.BesselJ(1, alpha * r / R) / alpha;
            return (integral(r2) - integral(r1)) / ((r2 * r2 - r1 * r1) / 2);
        }

        /// <summary>Fitted samples (t &gt; 0, within the calculation range), their weights, and the pulse
        /// correction as a reference time t0 and a Laplace factor.</summary>
        void PrepareSamples()
        {
            fitted = Enumerable.Range(0, responseTime.Length).Where(i => responseTime[i] > 0 && (calc.m_bFullCalcRange
                || (responseTime[i] >= calc.m_fLeftCalcRng && responseTime[i] <= calc.m_fRightCalcRng))).ToArray();
            double[] w = MathLib.PulseWeights(pulseTime, pulse);
            double cog = w.Select((v, i) => v * pulseTime[i]).Sum();
            int first = Array.FindIndex(w, v => v > 0), last = Array.FindLastIndex(w, v => v > 0);
            PulseCorrection correction = calc.m_bPulseCorrected ? calc.m_ePulseFit : PulseCorrection.Noe_PCorr;
            double t0 = 0;
            if (correction == PulseCorrection.CGShift_PCorr)
                t0 = cog;
            else if (correction == PulseCorrection.Num_PCorr)
                t0 = pulseTime[first];
            double tau = cog / 2 / 1000;
            shiftedTime = fitted.Select(i => (responseTime[i] - t0) / 1000).ToArray();
            pulseFactor = shiftedTime.Select(t => StehfestV.Select((v, k) =>
            {
                double p = (k + 1) * Math.Log(2) / t;
                if (correction == PulseCorrection.Exp_PCorr)
                    return 1 / ((1 + p * tau) * (1 + p * tau));
                if (correction == PulseCorrection.Num_PCorr)
                    return w.Select((wi, i) => wi * Math.Exp(-p * (pulseTime[i] - t0) / 1000)).Sum();
                return 1.0;
            }).ToArray()).ToArray();

            pulseShape = fitted.Select(i => Interpolate(pulseTime, w, first, last, responseTime[i])).ToArray();
            sqrtWeight = fitted.Select(i => weightLimit && responseTime[i] > weightMult * calc.m_fHalfTime
                ? Math.Sqrt(weightAfter) : 1.0).ToArray();
            weightedY = Vector<double>.Build.Dense(fitted.Length, j => sqrtWeight[j] * response[fitted[j]]);
        }

        static double Interpolate(double[] x, double[] y, int first, int last, double t)
        {
            for (int i = first; i < last; i++)
                if (t >= x[i] && t <= x[i + 1])
                    return y[i] + (y[i + 1] - y[i]) * (t - x[i]) / (x[i + 1] - x[i]);
            return 0;
        }

        /// <summary>Rear-face response at the fitted samples for the free parameters x (logarithms).</summary>
        double[] Rear(double[] x)
        {
            double first = Math.Exp(x[0]), h = Math.Exp(x[1]), f = x.Length > 2 ? Math.Exp(x[2]) : 0;
            double rc = ContactModel ? first : 0;
            if (sample != null)
            {
                sample.Ar = first;
                if (!Axial)
                    sample.Az = first;
            }
            var theta = new double[shiftedTime.Length];
            for (int j = 0; j < theta.Length; j++)
            {
                double t = shiftedTime[j];
                if (t <= 0)
                    continue;
                double sum = 0;
                for (int k = 0; k < StehfestV.Length; k++)
                {
                    double p = (k + 1) * Math.Log(2) / t, modes = 0;
                    for (int n = 0; n < modeWeights.Length; n++)
                        modes += modeWeights[n] * Laplace(p, modeK2[n], h, 1 - f, f, rc);
                    sum += StehfestV[k] * pulseFactor[j][k] * modes;
                }
                theta[j] = sum * Math.Log(2) / t;
            }
            return theta;
        }

        /// <summary>Rear-face temperature of one radial mode in the Laplace domain: the product of the layer
        /// matrices, each scaled by e^(-kL), with the contact resistance rc after the first layer; energy qf
        /// absorbed at the front, qr at the rear, losses h on both faces.</summary>
        double Laplace(double p, double k2Radial, double h, double qf, double qr, double rc)
        {
            double A = 1, B = 0, C = 0, D = 1, scale = 0;
            for (int i = 0; i < layers.Length; i++)
            {
                Layer l = layers[i];
                double k = Math.Sqrt(p / l.Az + l.Ar / l.Az * k2Radial), lk = l.Az * l.RhoCp * k;
                double e = Math.Exp(-2 * k * l.L), c = (1 + e) / 2, s = (1 - e) / 2;
                (A, B, C, D) = (A * c + B * lk * s, A * s / lk + B * c, C * c + D * lk * s, C * s / lk + D * c);
                scale += k * l.L;
                if (i == 0)
                {
                    B += A * rc;
                    D += C * rc;
                }
            }
            return (qf * Math.Exp(-scale) + (D + h * B) * qr) / (C + h * (A + D) + h * h * B);
        }

        /// <summary>The linear part for one trial, rows weighted: the response curve, a constant and, for the
        /// radiation model, the pulse itself (light passing through).</summary>
        Matrix<double> Basis(double[] theta)
        {
            int columns = model.m_eModel == Model.Radiation ? 3 : 2;
            return Matrix<double>.Build.Dense(theta.Length, columns,
                (j, c) => sqrtWeight[j] * (c == 0 ? theta[j] : c == 1 ? 1 : pulseShape[j]));
        }

        /// <summary>Weighted residual sum of squares, with amplitude and offset solved by least squares.</summary>
        double Residual(double[] x, out Vector<double> coef, out double[] theta)
        {
            theta = Rear(x);
            Matrix<double> basis = Basis(theta);
            coef = basis.QR().Solve(weightedY);
            double ssr = (basis * coef - weightedY).L2Norm();
            return double.IsFinite(ssr) ? ssr * ssr : double.PositiveInfinity;
        }

        void Minimize(double[] start, int maxEval, double step)
        {
            var objective = ObjectiveFunction.Value(v =>
            {
                double ssr = Residual(v.ToArray(), out _, out _);
                if (ssr < bestSsr)
                {
                    bestSsr = ssr;
                    bestX = v.ToArray();
                }
                return double.IsFinite(ssr) ? ssr : double.MaxValue;
            });
            try
            {
                new NelderMeadSimplex(1e-12, maxEval).FindMinimum(objective, Vector<double>.Build.Dense(start),
                    Vector<double>.Build.Dense(start.Length, step));
            }
            catch (MaximumIterationsException)
            {
                // the best point so far is kept in bestX
            }
        }

        /// <summary>The result at the best point: values, standard deviations from the covariance of the
        /// weighted fit (s^2 (J^T J)^-1, J over the free parameters and the linear ones), R2 and curve.</summary>
        ProcessResult Snapshot()
        {
            double ssr = Residual(bestX, out Vector<double> coef, out double[] theta);
            Matrix<double> basis = Basis(theta);
            Matrix<double> jacobian = Matrix<double>.Build.Dense(theta.Length, bestX.Length + basis.ColumnCount);
            for (int i = 0; i < bestX.Length; i++)
            {
                double[] x = (double[])bestX.Clone();
                x[i] += 1e-4;
                double[] moved = Rear(x);
                for (int j = 0; j < theta.Length; j++)
                    jacobian[j, i] = sqrtWeight[j] * coef[0] * (moved[j] - theta[j]) / 1e-4;
            }
            jacobian.SetSubMatrix(0, bestX.Length, basis);
            double s2 = ssr / Math.Max(theta.Length - jacobian.ColumnCount, 1);
            Matrix<double> covariance = jacobian.TransposeThisAndMultiply(jacobian).PseudoInverse() * s2;
            double value = Math.Exp(bestX[0]), deviation = value * Math.Sqrt(covariance[0, 0]);

            var r = new ProcessResult();
            r.Fit = Enumerable.Repeat(double.NaN, responseTime.Length).ToArray();
            double sst = 0, ssrPlain = 0, mean = fitted.Average(i => response[i]);
            Vector<double> prediction = basis * coef;
            for (int j = 0; j < fitted.Length; j++)
            {
                r.Fit[fitted[j]] = prediction[j] / sqrtWeight[j];
                ssrPlain += Math.Pow(response[fitted[j]] - r.Fit[fitted[j]], 2);
                sst += Math.Pow(response[fitted[j]] - mean, 2);
            }
            r.GetR2 = 1 - ssrPlain / sst;
            if (ContactModel)
            {
                // one layer of the whole thickness with the same total resistance and heat capacity
                double length = layers.Sum(l => l.L);
                double a = length * length / ((Resistance + value) * HeatCapacity);
                r.GetInterfaceResistance = new[] { value, deviation };
                r.GetDiffusivity = new[] { a, a * deviation / (Resistance + value) };
            }
            else
                r.GetDiffusivity = new[] { value, deviation };
            return r;
        }

        static double[] StehfestWeights(int n)
        {
            var v = new double[n];
            for (int k = 1; k <= n; k++)
            {
                for (int j = (k + 1) / 2; j <= Math.Min(k, n / 2); j++)
                    v[k - 1] += Math.Pow(j, n / 2) * SpecialFunctions.Factorial(2 * j) / (SpecialFunctions.Factorial(n / 2 - j)
                        * SpecialFunctions.Factorial(j) * SpecialFunctions.Factorial(j - 1) * SpecialFunctions.Factorial(k - j)
                        * SpecialFunctions.Factorial(2 * j - k));
                v[k - 1] *= (k + n / 2) % 2 == 0 ? 1 : -1;
            }
            return v;
        }
    }
}
