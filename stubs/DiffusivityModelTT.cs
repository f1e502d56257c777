// Replacement of the maker's Wellenor model library (namespace DiffusivityModelTT), written for this
// project: the baseline and pulse-correction choices. See shared/lfa-library.md.
namespace DiffusivityModelTT
{
    public enum BaselineType { NoBL, LinearBL, HorizontalBL, Offset, VerticalBL }

    /// <summary>None; the shape t e^(-t/tau); the measured pulse; an instantaneous pulse at the pulse's
    /// centre of gravity.</summary>
    public enum PulseCorrection { Noe_PCorr, Exp_PCorr, Num_PCorr, CGShift_PCorr }
}
