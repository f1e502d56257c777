// Replacement of the maker's Landenia calculation libraries (namespaces DiffusivityModel and Optimization),
// written for this project: a thin face over the one fit engine of the Wellenor replacement
// (DiffusivityCalculator.Calculator). See shared/lfa-library.md.
using System;
using System.Collections.Generic;
using System.Linq;
using DiffusivityCalculator;
using Optimization;

namespace Optimization
{
    public class Dataset
    {
        public double[] x, y;

        public Dataset(float[] x, float[] y) : this(TMathLibTT.MathLib.ToDouble(x), TMathLibTT.MathLib.ToDouble(y)) { }

        public Dataset(double[] x, double[] y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public class OptimizationResult
    {
        /// <summary>The fitted curve, x in s.</summary>
        public Dataset fit;
    }
}

namespace DiffusivityModel
{
    /// <summary>The first twelve DiffusivityCalculator.Model values, in their order.</summary>
    public enum ModelType
    {
        Cowan_Radial, Cowan_TotalEmissivity, Formula_radial, FungF3, FungF5, HeatExchange_modified, FungW3,
        FungW3_2sample, TempDepW, TempDepF3V1, FungWetting_modified, FungWetting_2sample
    }

    /// <summary>Numbered as DiffusivityModelTT.BaselineType.</summary>
    public enum BaselineType { None, SubtractPreDT, AdjustBothToZero, SubtractPreDTAdjust, FoleyLuke }

    /// <summary>Numbered as DiffusivityModelTT.PulseCorrection.</summary>
    public enum PulseFit { None, Pad, Pad_Whole_II, Pad_Whole_III }

    public enum ParameterName { Diffusivity }

    /// <summary>The Wellenor layer under this face's name.</summary>
    public class LayerParams : DiffusivityCalculator.LayerParams
    {
        public LayerParams(double thickness, double cp, double density, double diffusivity)
            : base(thickness, cp, density, diffusivity) { }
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
        public float m_fLeftCalcRng, m_fRightCalcRng;
        public double m_fBeamRatio = 1, m_fDetectorRatio, m_fHalfTime;
        public BaselineType m_eBaselineType;
        public PulseFit m_ePulseFit;
    }

    public class modelParams
    {
        public ModelType m_eModel;
        public int m_nUnknownLayer;
        public ModelParameter[] m_PArray = new DiffusivityCalculator.modelParams().m_PArray;

        /// <summary>The name is not used by the fit.</summary>
        public modelParams(string name) { }

        public void SetModel(ModelType model, int unknownLayer)
        {
            var engine = new DiffusivityCalculator.modelParams();
            engine.SetModel((Model)model, unknownLayer);
            FieldCopy.Copy(engine, this);
        }
    }

    public static class BaseLineCorrection
    {
        /// <summary>Corrects y in place, as TMathLibTT.BaseLineCorrection does for the same number.</summary>
        public static void CorrectBaseLine(float[] x, float[] y, BaselineType type, float offset, int firstIndex)
        {
            TMathLibTT.BaseLineCorrection.Correct(x, y, (int)type, offset, firstIndex);
        }
    }

    public class FindHalfTimeReturnItems
    {
        public double halftime;
    }

    public static class Helpers
    {
        public static FindHalfTimeReturnItems FindHalfTimeMaxData2(Dataset pulse, Dataset response, float fraction)
        {
            return new FindHalfTimeReturnItems { halftime = TMathLibTT.MathLib.HalfTime(pulse.x, pulse.y, response.x, response.y, 1, fraction) };
        }
    }

    public class LFA_ProcessingResult
    {
        public OptimizationResult optimizationResult;
        readonly double[] diffusivity;

        internal LFA_ProcessingResult(ProcessResult round, double[] responseTime)
        {
            diffusivity = round.GetDiffusivity;
            optimizationResult = new OptimizationResult { fit = new Dataset(responseTime.Select(t => t / 1000).ToArray(), round.Fit) };
        }

        /// <summary>{value, standard deviation}.</summary>
        public double[] GetParameterValueAndError(ParameterName name)
        {
            return diffusivity;
        }
    }

    public class Calculator
    {
        readonly DiffusivityCalculator.Calculator engine;
        /// <summary>One result a fit round, after Calculate.</summary>
        public LFA_ProcessingResult[] processing = new LFA_ProcessingResult[0];

        public Calculator(modelParams model, PhysicalParams phys, CalculationParams calc)
        {
            engine = new DiffusivityCalculator.Calculator(Carry<DiffusivityCalculator.modelParams>(model),
                Carry<DiffusivityCalculator.PhysicalParams>(phys), Carry<DiffusivityCalculator.CalculationParams>(calc));
        }

        static T Carry<T>(object from) where T : new()
        {
            var to = new T();
            FieldCopy.Copy(from, to);
            return to;
        }

        public void SetData(double[] pulseTime, double[] pulse, double[] responseTime, double[] response)
        {
            engine.SetData(pulseTime, pulse, responseTime, response);
        }

        public void SetCalcWeightLimit(bool on, int mult, float w)
        {
            engine.SetCalcWeightLimit(on, mult, w);
        }

        /// <summary>The results of the fit's rounds, or null when the fit fails.</summary>
        public LFA_ProcessingResult[] Calculate(bool save, int maxEval, int maxEvalNext, int rounds, ref int status)
        {
            bool success = engine.Calculate(save, maxEval, maxEvalNext, rounds, ref status);
            processing = engine.Rounds.Select(r => new LFA_ProcessingResult(r, engine.ResponseTime)).ToArray();
            return success ? processing : null;
        }

        public double GetDiffusivity()
        {
            return engine.GetDiffusivity();
        }
    }
}
