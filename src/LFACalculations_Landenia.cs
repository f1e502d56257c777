/*
 * Sets up a model and calculation settings from three integer codes (model, pulse correction and
 * baseline correction) and fits the pulse and response data held in LFAData_Landenia's static
 * fields. Calculate copies settings into a CalculationParams and an adjusted PhysicalParams, and
 * changes layer or diameter values as some models need. It then baseline-corrects the shared
 * response array in place, shifts the pulse and response times by their offsets, and finds the
 * half time. Finally it passes everything to a Calculator, whose diffusivity, standard deviation
 * and fitted curve are written back to LFAData_Landenia. LFAData_Landenia.ReadData must have
 * filled the pulse and response arrays first, since GetCalculationRange and the copy loops index
 * them directly.
 */
using System;
using DiffusivityModel;
using Optimization;

namespace CalcDiffusNoGui
{
    /// <summary>
    /// Builds the model, baseline and pulse settings from the integer codes and runs the fit. The
    /// results go into the static fields of LFAData_Landenia.
    /// </summary>
    class LFACalculations_Landenia
    {
        /// <summary>
        /// When true, Calculate sets m_bFullCalcRange and the min/max bounds from
        /// GetCalculationRange are not copied into the calculation settings.
        /// </summary>
        static bool fullRange = true;
        /// <summary>
        /// Passed both into the calculation settings and, narrowed to float, into
        /// physParamsAdj.BeamRatio.
        /// </summary>
        static double beamRatio = 1.0;

        /// <summary>
        /// modelNr 0 to 11 picks a model; any other value leaves bCalc false, so nothing is
        /// computed and the result fields keep their earlier values. Unknown pulse or baseline
        /// codes fall back to PulseFit.None and BaselineType.None.
        /// </summary>
        static public void Calculate(int modelNr, int pulseCorrection, int baselineCorrection)
        {
            bool bCalc = false;
            bool bFullRange;
            float fMinRange;
            float fMaxRange;
            // Bounds run from 0 to the last response time, so responsetime must already hold at
            // least one sample.
            GetCalculationRange(out bFullRange, out fMinRange, out fMaxRange);
            
            // The model branches below edit physParamsAdj; models 5 and 6 still take the unknown
            // layer from LFAData_Landenia.physParams itself.
            PhysicalParams physParamsAdj = new PhysicalParams(LFAData_Landenia.physParams);
            modelParams modparams = new modelParams("");
            CalculationParams calcParmsNew = new CalculationParams();
            calcParmsNew.m_bFullCalcRange = bFullRange;
            if (!bFullRange)
            {
                calcParmsNew.m_fLeftCalcRng = fMinRange;
                calcParmsNew.m_fRightCalcRng = fMaxRange;
            }

            // Set for every pulse code; which pulse fit is applied comes from m_ePulseFit, and
            // code 0 gives PulseFit.None.
            calcParmsNew.m_bPulseCorrected = true;
            calcParmsNew.m_eBaselineType = GetBaselineType(baselineCorrection);
            calcParmsNew.m_ePulseFit = GetPulseFit(pulseCorrection);
            calcParmsNew.m_fBeamRatio = beamRatio;

            physParamsAdj.BeamRatio = (float)calcParmsNew.m_fBeamRatio;
            // textBoxSpotRatio is SpotSize / Diameter from the pulse file header, e.g. 10 / 12.5 =
            // 0.8, and goes into both the settings and the physical parameters.
            calcParmsNew.m_fDetectorRatio = LFAData_Landenia.textBoxSpotRatio;
            physParamsAdj.SpotSizeRatio = calcParmsNew.m_fDetectorRatio;
            double d;
            // Models 0 to 2 pass 0 as the second SetModel argument, while the layered models pass
            // an unknown-layer index.
            if (modelNr == 0)
            {
                modparams.SetModel(ModelType.Cowan_Radial, 0);
                bCalc = true;
            }
            else if (modelNr == 1)
            {
                modparams.SetModel(ModelType.Cowan_TotalEmissivity, 0);
                bCalc = true;
            }
            else if (modelNr == 2)
            {
                modparams.SetModel(ModelType.Formula_radial, 0);
                bCalc = true;
            }
            else if (modelNr == 3)
            {
                modparams.SetModel(ModelType.FungF3, 0);
                // FungF3 runs as an in-plane calculation with its first model parameter set to
                // 0.0.
                calcParmsNew.m_bInPlane = true;
                modparams.m_PArray[0].Val = 0.0;
                bCalc = true;
            }
            else if (modelNr == 4)
            {
                modparams.SetModel(ModelType.FungF5, 0);
                // FungF5 seeds its first parameter with axialDiffus, which is 117.5 unless the
                // pulse header gave "#Axial_diffus_T/(mm^2/s)".
                modparams.m_PArray[0].Val = LFAData_Landenia.axialDiffus;
                calcParmsNew.m_bInPlane = true;
                bCalc = true;
            }
            else if (modelNr == 5)
            {
                modparams.SetModel(ModelType.HeatExchange_modified, LFAData_Landenia.physParams.UknownLayer);
                bCalc = true;
            }
            else if (modelNr == 6)
            {
                modparams.SetModel(ModelType.FungW3, LFAData_Landenia.physParams.UknownLayer);
                bCalc = true;
            }
            else if (modelNr == 7)
            {
                // Two-sample model: when the unknown layer is 0, the thickness, Cp, density and
                // diffusivity of known layers 0 and 1 trade places. Otherwise the sample's own
                // thickness, Cp and density are taken from known layer 0.
                if (physParamsAdj.UknownLayer == 0)
                {
                    // swap layers
                    d = physParamsAdj.arrKnownLayers[0].Thickness;
                    physParamsAdj.arrKnownLayers[0].Thickness = physParamsAdj.arrKnownLayers[1].Thickness;
                    physParamsAdj.arrKnownLayers[1].Thickness = d;
                    d = physParamsAdj.arrKnownLayers[0].Cp;
                    physParamsAdj.arrKnownLayers[0].Cp = physParamsAdj.arrKnownLayers[1].Cp;
                    physParamsAdj.arrKnownLayers[1].Cp = d;
                    d = physParamsAdj.arrKnownLayers[0].Density;
                    physParamsAdj.arrKnownLayers[0].Density = physParamsAdj.arrKnownLayers[1].Density;
                    physParamsAdj.arrKnownLayers[1].Density = d;
                    d = physParamsAdj.arrKnownLayers[0].Diffusivity;
                    physParamsAdj.arrKnownLayers[0].Diffusivity = physParamsAdj.arrKnownLayers[1].Diffusivity;
                    physParamsAdj.arrKnownLayers[1].Diffusivity = d;
                }
                else
                {
                    // take 1. layer
                    physParamsAdj.Thickness = physParamsAdj.arrKnownLayers[0].Thickness;
                    physParamsAdj.Cp = physParamsAdj.arrKnownLayers[0].Cp;
                    physParamsAdj.Density = physParamsAdj.arrKnownLayers[0].Density;
                }
                physParamsAdj.UknownLayer = -1;
                // The -1 set just above is also what modelParamsTemp and the Calculator receive
                // later through physParamsAdj.UknownLayer.
                modparams.SetModel(ModelType.FungW3_2sample, physParamsAdj.UknownLayer);
                physParamsAdj.UknownLayer = -1;
                bCalc = true;
            }
            else if (modelNr == 8)
            {
                modparams.SetModel(ModelType.TempDepW, physParamsAdj.UknownLayer);
                bCalc = true;
            }
            else if (modelNr == 9)
            {
                modparams.SetModel(ModelType.TempDepF3V1, physParamsAdj.UknownLayer);
                bCalc = true;
            }
            else if (modelNr == 10)
            {
                modparams.SetModel(ModelType.FungWetting_modified, physParamsAdj.UknownLayer);
                // Orders D0 and D2 so that D0 is the larger one, e.g. D0 = 5 and D2 = 8 become D0
                // = 8 and D2 = 5.
                if (physParamsAdj.D0 < physParamsAdj.D2)
                {
                    d = physParamsAdj.D0;
                    physParamsAdj.D0 = physParamsAdj.D2;
                    physParamsAdj.D2 = d;
                }
                bCalc = true;
            }
            else if (modelNr == 11)
            {
                modparams.SetModel(ModelType.FungWetting_2sample, physParamsAdj.UknownLayer);
                // This seed and m_PArray[2] are carried over into modelParamsTemp below, together
                // with the FungF5 values.
                modparams.m_PArray[0].Val = LFAData_Landenia.axialDiffus;
                if (physParamsAdj.D0 < physParamsAdj.D2)
                {
                    d = physParamsAdj.D0;
                    physParamsAdj.D0 = physParamsAdj.D2;
                    physParamsAdj.D2 = d;
                }
                bCalc = true;
            }
            
            double fHT= 0.0;
            if (bCalc)
            {
                // The static response array is replaced by its baseline-corrected values (except
                // with FoleyLuke), so the half time and the fit use corrected data. A second call
                // starts from the already corrected signal.
                CalculateBaselinedSignal(calcParmsNew.m_eBaselineType, ref LFAData_Landenia.responsetime, ref LFAData_Landenia.response);

                // Every pulse time is shifted by pulseTimeShift and every response time by
                // detectorTimeShift, e.g. 0.002 + 0.0005 = 0.0025. The double arrays go to the
                // Calculator and float copies go to the half-time search.
                float pulseT = (float)LFAData_Landenia.pulseTimeShift;
                float detT = (float)LFAData_Landenia.detectorTimeShift;

                int len = LFAData_Landenia.pulsetime.Length;
                double[] pulseTime = new double[len];
                float[] pulseTimes = new float[len];
                float[] pulseSignalf = new float[len];
                for (int i = 0; i < LFAData_Landenia.pulsetime.Length; i++)
                {
                    pulseTime[i] = LFAData_Landenia.pulsetime[i] + pulseT;
                    pulseTimes[i] = (float)pulseTime[i];
                    pulseSignalf[i] = (float)LFAData_Landenia.pulse[i];
                }
                len = LFAData_Landenia.responsetime.Length;
                double[] responseTime = new double[len];
                float[] respTimef = new float[len];
                float[] respSignalf = new float[len];
                for (int i = 0; i < LFAData_Landenia.responsetime.Length; i++)
                {
                    responseTime[i] = LFAData_Landenia.responsetime[i] + detT;
                    respTimef[i] = (float)responseTime[i];
                    respSignalf[i] = (float)LFAData_Landenia.response[i];
                }

                Dataset pulseDataFloat = new Dataset(pulseTimes, pulseSignalf);
                Dataset respDataFloat = new Dataset(respTimef, respSignalf);
                // The half time found here is stored both in the calculation settings used by the
                // fit and in LFAData_Landenia.halfTime for the output file.
                DiffusivityModel.FindHalfTimeReturnItems resFindHT = DiffusivityModel.Helpers.FindHalfTimeMaxData2(pulseDataFloat, respDataFloat, 1.0f);
                fHT = resFindHT.halftime;
                calcParmsNew.m_fHalfTime = fHT;

                LFAData_Landenia.halfTime = fHT;

                // The model is rebuilt from its type and the adjusted unknown layer. Only FungF5
                // and FungWetting_2sample carry parameter values 0 and 2 over from modparams.
                modelParams modelParamsTemp = new modelParams("");
                modelParamsTemp.SetModel(modparams.m_eModel, physParamsAdj.UknownLayer);
                if (modparams.m_eModel == ModelType.FungF5 || modparams.m_eModel == ModelType.FungWetting_2sample)
                {
                    modelParamsTemp.m_PArray[0].Val = modparams.m_PArray[0].Val;
                    modelParamsTemp.m_PArray[2].Val = modparams.m_PArray[2].Val;
                }
                Calculator calculator = new Calculator(modelParamsTemp, physParamsAdj, calcParmsNew);
                

                // The shifted time arrays are paired with the double signal arrays, including the
                // response as corrected above.
                calculator.SetData(pulseTime, LFAData_Landenia.pulse, responseTime, LFAData_Landenia.response);
                
                // Only Cowan_Radial gets a calculation weight limit here, with arguments 3 and
                // 0.3.
                if (modparams.m_eModel == ModelType.Cowan_Radial)
                    calculator.SetCalcWeightLimit(true, 3, 0.3f);

                // <------ HT limit ---------------
                bool bHTLimit = false;
                if (bHTLimit)
                {
                    try 
                    {
                        int HTLIMITMULT = GetHTLimitMultiplier();
                        float AddWeightAftLimit = GetWeightAfterLimit();
                    }
                    catch(Exception) 
                    {
                        Console.WriteLine("Wrong values of limits!");
                        return;
                    }
                    calculator.SetCalcWeightLimit(true, 3, 0.1f);
                }
                double autoDiffusivity = 0.0;
                bool autoSaveResultsToFile = false;
                int autoIterations = 80;
                int autoExceedLimit = 100;
                int iUse = 5;
                int iUsed = 0;
                // The fit runs with 80 iterations, an exceed limit of 100 and iUse 5, and saves
                // nothing to a file. iUsed is passed by ref so the Calculator can report back
                // through it.
                DiffusivityModel.LFA_ProcessingResult[] calcRes = calculator.Calculate(autoSaveResultsToFile, autoIterations, autoExceedLimit, iUse, ref iUsed);

                bool fCalculate = (calcRes != null);
                // If Calculate returned null, the stored diffusivity is 0.0.
                if (fCalculate)
                {
                    autoDiffusivity = calculator.GetDiffusivity();
                }
                LFAData_Landenia.diffusivity = autoDiffusivity;
                // The standard deviation is element 1 of the value-and-error pair from the last
                // processing step. That step's fitted y and x arrays become responseFit and
                // responseFitTime, which WriteDiffusToFile exports.
                LFAData_Landenia.diffusivityStdDev = calculator.processing[calculator.processing.Length - 1].GetParameterValueAndError(ParameterName.Diffusivity)[1];
                LFAData_Landenia.responseFit = calculator.processing[calculator.processing.Length - 1].optimizationResult.fit.y;
                LFAData_Landenia.responseFitTime = calculator.processing[calculator.processing.Length - 1].optimizationResult.fit.x;
            }
        }

        private static void GetCalculationRange(out bool bFull, out float fMin, out float fMax)
        {
            bFull = fullRange;
            fMin = 0;
            fMax = (float)LFAData_Landenia.responsetime[LFAData_Landenia.responsetime.Length - 1];
        }
        /// <summary>
        /// Codes 0 to 4 map to baseline types; any other code returns None, the same as 0.
        /// </summary>
        private static BaselineType GetBaselineType(int nr)
        {
            switch (nr) {
                case 0:
                    return BaselineType.None;
                case 1:
                    return BaselineType.SubtractPreDT;
                case 2:
                    return BaselineType.AdjustBothToZero;
                case 3:
                    return BaselineType.SubtractPreDTAdjust;
                case 4:
                    return BaselineType.FoleyLuke;
                default:
                    return BaselineType.None;
            }
        }
        /// <summary>
        /// Codes 0 to 3 map to pulse fits; any other code returns None, the same as 0.
        /// </summary>
        private static PulseFit GetPulseFit(int nr)
        {
            switch (nr)
            {
                case 0:
                    return PulseFit.None;
                case 1:
                    return PulseFit.Pad;
                case 2:
                    return PulseFit.Pad_Whole_II;
                case 3:
                    return PulseFit.Pad_Whole_III;
                default:
                    return PulseFit.None;
            }
            
        }
        private static PulseFit ConvertLfaModelPulseFit2DiffusivityModel(PulseFit ePulseType)
        {
            // Returns the same member for the four listed values and None for any other.
            switch (ePulseType)
            {
                case PulseFit.None:
                    return PulseFit.None;
                case PulseFit.Pad:
                    return PulseFit.Pad;
                case PulseFit.Pad_Whole_II:
                    return PulseFit.Pad_Whole_II;
                case PulseFit.Pad_Whole_III:
                    return PulseFit.Pad_Whole_III;
                default:
                    return PulseFit.None;
            }
        }

        /// <summary>
        /// With FoleyLuke nothing is changed here. Otherwise the zero offset is computed only for
        /// None and SubtractPreDTAdjust and passed to the correction. signal is then replaced by
        /// the corrected float copy, so it keeps float precision.
        /// </summary>
        private static void CalculateBaselinedSignal(BaselineType eBLType, ref double[] time, ref double[] signal)
        {
            float fBaseline = 0.0f;
            // Both arrays are converted to float because CalcZeroOffset and
            // BaseLineCorrection.CorrectBaseLine work on float arrays; time itself is never
            // reassigned.
            float[] fTime = Double2FloatArray(time);
            float[] fSignal = Double2FloatArray(signal);
            if (eBLType == BaselineType.FoleyLuke)
            {
            }
            else
            {
                if (eBLType == BaselineType.None ||
                    eBLType == BaselineType.SubtractPreDTAdjust)
                    fBaseline = CalcZeroOffset(fTime, fSignal);
                BaseLineCorrection.CorrectBaseLine(fTime, fSignal, eBLType, fBaseline, 0);
                signal = Float2DoubleArray(fSignal);
            }
        }
        private static double[] Float2DoubleArray(float[] arrF)
        {
            double[] arrD = new double[arrF.Length];
            for (int i = 0; i < arrF.Length; i++)
                arrD[i] = arrF[i];
            return arrD;
        }
        private static float[] Double2FloatArray(double[] arrFD)
        {
            float[] arrF = new float[arrFD.Length];
            for (int i = 0; i < arrF.Length; i++)
                arrF[i] = (float)arrFD[i];
            return arrF;
        }
        /// <summary>
        /// Finds the last sample with negative time, then averages up to ten samples ending five
        /// samples before it. With 20 negative times (indices 0 to 19) it averages indices 14 down
        /// to 5. With 8 negative times only indices 2, 1 and 0 are used. With no negative time the
        /// index is -1, cnt stays 0 and 0 is returned.
        /// </summary>
        private static float CalcZeroOffset(float[] X, float[] Y)
        {
            float fBaseline = 0.0f;
            int idxPulseStart = 0;
            while ((idxPulseStart < X.Length) && (X[idxPulseStart] < 0.0))
                idxPulseStart++;
            idxPulseStart--;
            double fSumBaseline = 0.0;
            int cnt = 0;
            for (int i = 0; i < 10; i++)
            {
                if (idxPulseStart - i - 5 < 0)
                    break;
                fSumBaseline += Y[idxPulseStart - i - 5];
                cnt++;
            }
            if (cnt > 0)
                fBaseline = (float)fSumBaseline / cnt;
            return fBaseline;
        }

        /// <summary>
        /// Reads the shared HTMult static, which defaults to 3.
        /// </summary>
        private static int GetHTLimitMultiplier()
        {
            return LFAData_Landenia.HTMult;
        }
        /// <summary>
        /// Reads valAfterLimit and narrows it from double to float.
        /// </summary>
        private static float GetWeightAfterLimit()
        {
            return (float)LFAData_Landenia.valAfterLimit;
        }
    }
}
