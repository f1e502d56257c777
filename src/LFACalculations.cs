/*
 * Runs one diffusivity fit on the pulse and detector data held in LFAData's static fields and
 * stores the results back there. Calculate turns the numeric command-line options into baseline,
 * pulse-correction and model settings, adjusts layer or slot geometry for some models,
 * baseline-corrects the detector signal, shifts both time axes, finds the half time and hands
 * everything to a Calculator. For four in-plane and axial models a failed fit is repeated on
 * unshifted time data. The private helpers map option numbers to enums, convert arrays between
 * double and float, and estimate a zero offset from the samples before time zero. LFAData.ReadData
 * has to succeed first, because the range and every array come from it.
 */
using TMathLibTT;
using DiffusivityModelTT;
using DiffusivityCalculator;

namespace CalcDiffusNoGui
{
    class LFACalculations
    {
        /// <summary>
        /// Read by GetCalculationRange; while it is true, Calculate leaves the left and right
        /// calculation range of calcparam unset.
        /// </summary>
        private static bool fullRange = true;
        /// <summary>
        /// Passed into calcparam and, narrowed to float, into physparam, so both carry the same
        /// beam ratio.
        /// </summary>
        private static double beamRatio = 1.0;
        private static float debugOffset = 0.0f;

        /// <summary>
        /// modelNr selects one of thirteen models (0 to 12), while pulseCorrection and
        /// baselineCorrection are mapped by GetPulseFit and GetBaselineType. The half time,
        /// diffusivity, its spread and the fitted response go back into LFAData for
        /// WriteDiffusToFile.
        /// </summary>
        public static void Calculate(int modelNr, int pulseCorrection, int baselineCorrection)
        {
            bool bFullRange;
            float CalculationRangeLow;
            float CalculationRangeUp;
            
            // The upper bound is the last detector time, so responsetime must be non-empty by now.
            GetCalculationRange(out bFullRange, out CalculationRangeLow, out CalculationRangeUp);

            // -----  get all parameters ----- //
            PhysicalParams physparam = new PhysicalParams(LFAData.physParams);
            modelParams modelparam = new modelParams();
            CalculationParams calcparam = new CalculationParams();
            calcparam.m_bFullCalcRange = bFullRange;
            if (bFullRange == false)
            {
                calcparam.m_fLeftCalcRng = CalculationRangeLow;
                calcparam.m_fRightCalcRng = CalculationRangeUp;
            }

            // The flag is set on every call; which correction applies, including none, is chosen
            // by m_ePulseFit below.
            calcparam.m_bPulseCorrected = true;

            // Numbers outside the mapped ranges fall back to no baseline correction and no pulse
            // correction.
            calcparam.m_eBaselineType = GetBaselineType( baselineCorrection);
            calcparam.m_ePulseFit = GetPulseFit(pulseCorrection);
            calcparam.m_fBeamRatio = beamRatio;
            physparam.BeamRatio = (float)calcparam.m_fBeamRatio;
            
            // textBoxSpotRatio is spot size divided by diameter, computed when the pulse file was
            // read.
            calcparam.m_fDetectorRatio = LFAData.textBoxSpotRatio;
            physparam.SpotSizeRatio = calcparam.m_fDetectorRatio;

            double mytmpDouble = 0.0;

            // Stays false for any modelNr outside 0 to 12, so the whole calculation is skipped;
            // LFAData.responseFit is then not filled, and WriteDiffusToFile sets exit code 1 and
            // writes nothing.
            bool matchingModel = false;
            
            switch (modelNr)
            {
                case 0: modelparam.SetModel(DiffusivityCalculator.Model.CapeLehmanRC, 0); matchingModel = true; break;
                case 1: modelparam.SetModel(DiffusivityCalculator.Model.Radiation, 0); matchingModel = true; break;
                case 2: modelparam.SetModel(DiffusivityCalculator.Model.Penetration, 0); matchingModel = true; break;
                // The in-plane model starts with its first parameter at 0 and marks the
                // calculation as in-plane.
                case 3: modelparam.SetModel(DiffusivityCalculator.Model.InPlaneRC, 0); calcparam.m_bInPlane = true; modelparam.m_PArray[0].Val = 0; matchingModel = true; break;
                // The axial model takes its first parameter from LFAData.axialDiffus, which is
                // 117.5 unless the pulse file gives #Axial_diffus_T.
                case 4: modelparam.SetModel(DiffusivityCalculator.Model.AxialRC, 0); modelparam.m_PArray[0].Val = LFAData.axialDiffus; calcparam.m_bInPlane = true; matchingModel = true; break;
                // Cases 5 and 6 pass the zero-based unknown layer index read from the file, where
                // #Unknown_layer 2 becomes 1.
                case 5: modelparam.SetModel(DiffusivityCalculator.Model.TwoLayerRC, LFAData.physParams.UknownLayer); matchingModel = true; break;
                case 6: modelparam.SetModel(DiffusivityCalculator.Model.TwoLayerPenetration, LFAData.physParams.UknownLayer); matchingModel = true; break;
                case 7:
                    // With unknown layer 0 the two known layers swap thickness, Cp, density and
                    // diffusivity; otherwise the first known layer's thickness, Cp and density
                    // become the sample-level values.
                    if (physparam.UknownLayer == 0)
                    {
                        mytmpDouble = physparam.arrKnownLayers[0].Thickness;
                        physparam.arrKnownLayers[0].Thickness = physparam.arrKnownLayers[1].Thickness;
                        physparam.arrKnownLayers[1].Thickness = mytmpDouble;

                        mytmpDouble = physparam.arrKnownLayers[0].Cp;
                        physparam.arrKnownLayers[0].Cp = physparam.arrKnownLayers[1].Cp;
                        physparam.arrKnownLayers[1].Cp = mytmpDouble;

                        mytmpDouble = physparam.arrKnownLayers[0].Density;
                        physparam.arrKnownLayers[0].Density = physparam.arrKnownLayers[1].Density;
                        physparam.arrKnownLayers[1].Density = mytmpDouble;

                        mytmpDouble = physparam.arrKnownLayers[0].Diffusivity;
                        physparam.arrKnownLayers[0].Diffusivity = physparam.arrKnownLayers[1].Diffusivity;
                        physparam.arrKnownLayers[1].Diffusivity = mytmpDouble;
                    }
                    else
                    {
                        physparam.Thickness = physparam.arrKnownLayers[0].Thickness;
                        physparam.Cp = physparam.arrKnownLayers[0].Cp;
                        physparam.Density = physparam.arrKnownLayers[0].Density;
                    }
                    // The model is set up with layer index -1 rather than the index from the file.
                    physparam.UknownLayer = -1;
                    modelparam.SetModel(DiffusivityCalculator.Model.InPlaneTwoLayerRC, physparam.UknownLayer);
                    physparam.UknownLayer = -1; matchingModel = true;
                    break;
                case 8: modelparam.SetModel(DiffusivityCalculator.Model.InPlaneTwoLayerPenetration, physparam.UknownLayer); matchingModel = true; break;
                case 9: modelparam.SetModel(DiffusivityCalculator.Model.ThreeLayerRC, physparam.UknownLayer); matchingModel = true; break;
                case 10: modelparam.SetModel(DiffusivityCalculator.Model.InPlaneTwoLayerSlot_RC, physparam.UknownLayer); 
                    // Keeps D0 the larger of D0 and D2: with D0 = 2 and D2 = 5 they become 5 and
                    // 2.
                    if (physparam.D0 < physparam.D2)
                    {
                        mytmpDouble = physparam.D0;
                        physparam.D0 = physparam.D2;
                        physparam.D2 = mytmpDouble;
                    }
                    matchingModel = true; 
                    break;
                case 11: modelparam.SetModel(DiffusivityCalculator.Model.AxialTwoLayerSlot_RC, physparam.UknownLayer); modelparam.m_PArray[0].Val = LFAData.axialDiffus;
                    // Same ordering of D0 and D2 as the in-plane slot model, after the axial
                    // diffusivity has been placed in the first parameter.
                    if (physparam.D0 < physparam.D2)
                    {
                        mytmpDouble = physparam.D0;
                        physparam.D0 = physparam.D2;
                        physparam.D2 = mytmpDouble;
                    }
                    matchingModel = true; 
                    break;
                case 12: modelparam.SetModel(DiffusivityCalculator.Model.InPlaneSlotPenetration, physparam.UknownLayer); matchingModel = true; break;
                default: break;
            }

            // -----  calculate with the parameters ----- //
            float HalfTimePos = 0.0f;
            if (matchingModel)
            {
                int nInPlaneVer = 1;
                
                // baseline before calculations
                CalculateBaselinedSignal(calcparam.m_eBaselineType, ref LFAData.responsetime, ref LFAData.response );

                // Each time axis gets its own shift, added to every sample below; the unshifted
                // LFAData time arrays stay available for the retry.
                float timeOffset_CalcPulse = (float) LFAData.pulseTimeShift;
                float timeOffset_CalcSignal = (float) LFAData.detectorTimeShift;

                int arrSize = LFAData.pulsetime.Length;
                double[] doublePulseTime = new double[arrSize];
                float[] Xpulse_floatShifted = new float[arrSize];
                float[] Ypulse_float = new float[arrSize];
                for (int valIdx = 0; valIdx < LFAData.pulsetime.Length; valIdx++)
                {
                    // The shifted double times go to the calculator, while the float copies feed
                    // the half-time search.
                    doublePulseTime[valIdx] = LFAData.pulsetime[valIdx] + timeOffset_CalcPulse;
                    Xpulse_floatShifted[valIdx] = (float)doublePulseTime[valIdx];
                    Ypulse_float[valIdx] = (float)LFAData.pulse[valIdx];
                }

                arrSize = LFAData.responsetime.Length;
                double[] doubleDetTime = new double[arrSize];
                float[] Xresponse_floatShifted = new float[arrSize];
                float[] Yresponse_float = new float[arrSize];
                for (int valIdx = 0; valIdx < LFAData.responsetime.Length; valIdx++)
                {
                    doubleDetTime[valIdx] = LFAData.responsetime[valIdx] + timeOffset_CalcSignal;
                    Xresponse_floatShifted[valIdx] = (float)doubleDetTime[valIdx];
                    Yresponse_float[valIdx] = (float)LFAData.response[valIdx];
                }

                // The float copies of both shifted series go to MathLib with the arguments 1 and
                // 100 as they stand; only the first element of the returned array is used as the
                // half time.
                float[] halfTimeArray = MathLib.FindHalfTimeMaxData2(Xpulse_floatShifted, Ypulse_float, Xresponse_floatShifted, Yresponse_float, 1, 100);
                HalfTimePos = halfTimeArray[0];
                calcparam.m_fHalfTime = HalfTimePos;

                // Stored so WriteDiffusToFile can report it, whether or not the fit below
                // succeeds.
                LFAData.halfTime = HalfTimePos;

                // The Calculator receives a fresh model of the same kind; for the two axial
                // models, parameters 0 and 2 are copied across so that the axial diffusivity set
                // in the switch reaches it.
                modelParams helperModel = new modelParams();
                helperModel.SetModel(modelparam.m_eModel, physparam.UknownLayer);
                if (modelparam.m_eModel == Model.AxialRC || modelparam.m_eModel == Model.AxialTwoLayerSlot_RC)
                {
                    helperModel.m_PArray[0].Val = modelparam.m_PArray[0].Val;
                    helperModel.m_PArray[2].Val = modelparam.m_PArray[2].Val;
                }

                Calculator diffus_calc = new Calculator(helperModel, physparam, calcparam);
                // Shifted times go with the unshifted pulse values and the baseline-corrected
                // response, all in double precision.
                diffus_calc.SetData(doublePulseTime, LFAData.pulse, doubleDetTime, LFAData.response);
                diffus_calc.SetInPlaneVer(nInPlaneVer);

                // Only the standard model gets this weight limit on the first attempt; the retry
                // below uses 0.1 instead of 0.3.
                if (modelparam.m_eModel == Model.CapeLehmanRC)
                    diffus_calc.SetCalcWeightLimit(true, 3, 0.3f);

                double optdiffus = 0.0;

                int simplexMaxFuncEval = 80;
                int afterFirstMaxFuncEval = 100;
                int calcStatus = 0;

                bool calcsuccess = diffus_calc.Calculate(false, simplexMaxFuncEval,
                    afterFirstMaxFuncEval,
                    5, ref calcStatus);

                // Only these four models get a second attempt, and only when the first fails; R²
                // is taken from the flash-pulse process when there is one, otherwise from the
                // circular-slot process.
                if ( (modelparam.m_eModel == Model.InPlaneRC)
                    || (modelparam.m_eModel == Model.AxialRC)
                    || (modelparam.m_eModel == Model.InPlaneTwoLayerSlot_RC)
                    || (modelparam.m_eModel == Model.AxialTwoLayerSlot_RC ))
                {
                    double best_residual2 = 0.0;
                    if (diffus_calc.GetFlashPulseProcess() != null)
                        best_residual2 = diffus_calc.GetFlashPulseProcess().GetR2;
                    else
                        best_residual2 = diffus_calc.GetCircularSlotProcess().GetR2;

                    // The retry rebuilds the physical parameters and the model, feeds the LFAData
                    // time arrays without any shift, and uses in-plane version 0 with a weight
                    // limit of 0.1.
                    if (calcsuccess == false)
                    {
                        // retry with unshifted data
                        physparam = new PhysicalParams(physparam);
                        helperModel = new modelParams();
                        helperModel.SetModel(modelparam.m_eModel, LFAData.physParams.UknownLayer);
                        if (modelparam.m_eModel == Model.AxialRC || modelparam.m_eModel == Model.AxialTwoLayerSlot_RC)
                        {
                            helperModel.m_PArray[0].Val = modelparam.m_PArray[0].Val;
                            helperModel.m_PArray[2].Val = modelparam.m_PArray[2].Val;
                        }
                        Calculator diffusnoRC_calc = new Calculator(helperModel, physparam, calcparam);
                        diffusnoRC_calc.SetData(LFAData.pulsetime, LFAData.pulse, LFAData.responsetime, LFAData.response);
                        diffusnoRC_calc.SetInPlaneVer(0);
                        diffusnoRC_calc.SetCalcWeightLimit(true, 3, 0.1f);
                        bool calcsuccess2 = diffusnoRC_calc.Calculate(false, simplexMaxFuncEval,
                            afterFirstMaxFuncEval,
                            5, ref calcStatus);

                        double best_residual = 0.0;
                        if (diffusnoRC_calc.GetFlashPulseProcess() != null)
                            best_residual = diffusnoRC_calc.GetFlashPulseProcess().GetR2;
                        else
                            best_residual = diffusnoRC_calc.GetCircularSlotProcess().GetR2;

                        // Inside this branch the first attempt has already failed, so the retry
                        // replaces it whenever the retry succeeds; otherwise the first calculator
                        // stays and supplies the fit and the spread.
                        if ((calcsuccess2 == true) && ((calcsuccess == false) || ((calcsuccess == true) && (best_residual > best_residual2))))
                        {
                            diffus_calc = diffusnoRC_calc;
                            calcsuccess = calcsuccess2;
                        }
                    }
                }

                // On failure optdiffus stays 0.0, and that is what LFAData.diffusivity receives.
                if (calcsuccess)
                {
                    optdiffus = diffus_calc.GetDiffusivity();                    
                    
                    // For this two-layer model the reported value is the first interface
                    // resistance divided by 1e6, so 3.2e6 is written as 3.2.
                    if (modelparam.m_eModel == Model.InPlaneTwoLayerRC)
                        optdiffus = diffus_calc.GetFlashPulseProcess2L().GetInterfaceResistance[0] / 1e6;
                }

                LFAData.diffusivity = optdiffus;
                // The spread is taken from the flash-pulse process, or the circular-slot process where
                // there is none, even when the calculation did not succeed.
                LFAData.diffusivityStdDev = (diffus_calc.GetFlashPulseProcess() ?? diffus_calc.GetCircularSlotProcess()).GetDiffusivity[1];
                // Fills LFAData.responseFit; WriteDiffusToFile aligns it with the end of the
                // detector time axis.
                diffus_calc.GetFit(ref LFAData.responseFit);
            } // if matchingModel   
        }

        /// <summary>
        /// Returns the full-range flag and a range from 0 to the last detector time.
        /// </summary>
        private static void GetCalculationRange(out bool bFull, out float fMin, out float fMax)
        {
            bFull = fullRange;
            fMin = 0.0f;
            fMax = (float)LFAData.responsetime[LFAData.responsetime.Length-1];
        }

        /// <summary>
        /// Maps baseline options 0 to 4 to the calculator's baseline enum; any other number gives
        /// NoBL.
        /// </summary>
        private static BaselineType GetBaselineType(int nr)
        {
            switch(nr)
            {
                //NoBaselineCorrection
                case 0: return BaselineType.NoBL;
                // LinearBaseline
                case 1: return BaselineType.LinearBL;
                //Horizontal
                case 2: return BaselineType.HorizontalBL;
                //BaselineOffset
                case 3: return BaselineType.Offset;
                // VerticalBaseline
                case 4: return BaselineType.VerticalBL;
                default: return BaselineType.NoBL;
            }
        }

        /// <summary>
        /// Maps pulse-correction options 0 to 3; any other number gives no pulse correction.
        /// </summary>
        private static PulseCorrection GetPulseFit(int nr)
        {
            switch (nr)
            {
                //NoPulseFit
                case 0: return PulseCorrection.Noe_PCorr;
                //exp fit
                case 1: return PulseCorrection.Exp_PCorr;
                //numerical fit
                case 2: return PulseCorrection.Num_PCorr;
                //CG (center of gravity) shift
                case 3: return PulseCorrection.CGShift_PCorr;
                default: return PulseCorrection.Noe_PCorr;
            }
        }

        /// <summary>
        /// Replaces signal with a baseline-corrected version of the detector data; time is passed
        /// by reference but left as it is.
        /// </summary>
        private static void CalculateBaselinedSignal(BaselineType eBLType, ref double[] time, ref double[] signal )
        {
            float fOffset = 0.0f;

            float[] Xfl_detector = Double2FloatArray(time);
            float[] Yfl_detector = Double2FloatArray(signal);

            // A vertical baseline leaves the signal untouched here.
            if (eBLType == BaselineType.VerticalBL)
                return;

            // The no-baseline and offset modes pass a level estimated from the samples before time
            // zero; the linear and horizontal modes pass an offset of 0.
            if (eBLType == BaselineType.NoBL || eBLType == BaselineType.Offset)
                fOffset = CalcZeroOffset(Xfl_detector, Yfl_detector);

            var mathBlCor = new BaseLineCorrection();
            // The cast carries the enum value over by its underlying number.
            mathBlCor.CorrectBaseLine(Xfl_detector, Yfl_detector, (BLCorrectionType)eBLType, fOffset);

            // The returned signal has passed through float, so it keeps only about seven
            // significant digits.
            signal = Float2DoubleArray(Yfl_detector);
        }

        /// <summary>
        /// Widens each float to double, keeping the length.
        /// </summary>
        private static double[] Float2DoubleArray(float[] arrF)
        {
            double[] retVals = new double[arrF.Length];
            for (int i = 0; i < arrF.Length; i++)
                retVals[i] = arrF[i];

            return retVals;
        }

        private static float[] Double2FloatArray(double[] arrFD)
        {
            float[] retVals = new float[arrFD.Length];
            for (int i = 0; i < arrFD.Length; i++)
                retVals[i] = (float)arrFD[i];

            return retVals;
        }

        /// <summary>
        /// Averages up to ten signal samples lying five to fourteen positions before the last
        /// sample with negative time. If the first 30 times are negative, the last negative index
        /// is 29, and Y[24] down to Y[15] are averaged.
        /// </summary>
        private static float CalcZeroOffset(float[] X, float[] Y)
        {
            float m_fZeroOffset = 0.0f;
            int negTimeIdx = 0;
            while (negTimeIdx < X.Length && X[negTimeIdx] < 0.0f)
                negTimeIdx++;

            // Steps back to the last negative-time sample; with no negative times this becomes -1,
            // and every window index is then skipped.
            negTimeIdx--;
            double fOffset = 0.0;
            int count = 0;
            for (int i = 0; i < 10; i++)
            {
                // Indices below zero are skipped, so a short section before time zero yields fewer
                // than ten samples.
                if (negTimeIdx - 5 - i < 0)
                    continue;

                fOffset += Y[negTimeIdx - 5 - i];
                count++;
            }
            // With no usable samples the offset stays 0.
            if (count > 0)
                m_fZeroOffset = (float)fOffset / count;
            
            return m_fZeroOffset;
        }
    }
}
