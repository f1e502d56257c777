/*
 * Holds the input and output of one run in static fields and reads them from two text exports. The
 * pulse file holds header lines keyed "#..." with geometry, layer and material values, followed by
 * a "##Laser_pulse_data" section. The detector file holds a "##Detector_data" section with the
 * response. ReadData must succeed before LFACalculations_Landenia.Calculate reads these fields and
 * writes the diffusivity, standard deviation, half time and fitted curve back. WriteDiffusToFile
 * then exports those results as comma-separated text. Before parsing, numbers are rewritten from
 * either '.' or ',' decimal marks to the current culture's decimal separator.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using DiffusivityModel;

namespace CalcDiffusNoGui
{
    class LFAData_Landenia
    {
        /// <summary>
        /// Created anew by each FillPulseParameters call and read by Calculate, which works on an
        /// adjusted copy.
        /// </summary>
        public static PhysicalParams physParams;
        private static CalculationParams calcParams;
        private static modelParams modelParams;
        /// <summary>
        /// SpotSize divided by Diameter, set at the end of FillPulseParameters.
        /// </summary>
        static public double textBoxSpotRatio;

        static public double temperature;
        /// <summary>
        /// Set by FillFullCalcRange to 0 and the last response time after each successful response
        /// read.
        /// </summary>
        static double textBoxCalcRngMin;
        static double textBoxCalcRngMax;
        public static double diffusivity;
        public static double diffusivityStdDev;
        public static double[] responseFit;
        public static double[] responseFitTime;
        public static double halfTime;

        /// <summary>
        /// Default seed for the axial diffusivity parameter of models 4 and 11; the
        /// "#Axial_diffus_T/(mm^2/s)" header line replaces it.
        /// </summary>
        static public double axialDiffus = 117.5;
        static public string material = "";
        static public string dbName = "";
        static public int shot = 0;
        /// <summary>
        /// Both shifts are added in Calculate to every pulse time and every response time
        /// respectively.
        /// </summary>
        static public double pulseTimeShift = 0;
        static public double detectorTimeShift = 0;
        /// <summary>
        /// HTMult and valAfterLimit are read only through the HT-limit getters in
        /// LFACalculations_Landenia.
        /// </summary>
        static public int HTMult = 3;
        static public double valAfterLimit = 0;

        /// <summary>
        /// Filled by FillData and null until a read succeeds; a failed read can leave arrays from
        /// an earlier read in place.
        /// </summary>
        static public double[] pulsetime = null;
        static public double[] pulse = null;
        static public double[] responsetime = null;
        static public double[] response = null;
        
        /// <summary>
        /// Doubled backslashes in the paths are collapsed, so text "C:\\data\\p.csv" opens
        /// "C:\data\p.csv". If the pulse read fails, the detector file is not read at all.
        /// </summary>
        static public bool ReadData(string pulseCSVDir, string detectorCSVDir)
        {
            if (!ReadPulse(pulseCSVDir.Replace("\\\\","\\"))) return false;
            if (!ReadResponse(detectorCSVDir.Replace("\\\\", "\\"))) return false;
            return true;
        }
        /// <summary>
        /// Header and data come from the same line list: header values first, then the pulse
        /// series.
        /// </summary>
        private static bool ReadPulse(string pulseCSVDir)
        {
            List<string> arrLines;
            if (!ReadAllLines(out arrLines, pulseCSVDir))return false;
            if (!FillPulseParameters(arrLines))return false;
            if (!FillPulseData(arrLines))return false;
            return true;
        }
        /// <summary>
        /// Returns false when the file cannot be opened or has no lines; the exception is printed,
        /// not rethrown. The reader is disposed when the method ends.
        /// </summary>
        private static bool ReadAllLines(out List<string> lines, string filename)
        {
            lines = new List<string>();
            try
            {
                // Decoded with the windows-1250 code page; the '°' in the "#Sample_temperature/°C"
                // key must decode to match its case label.
                using var reader = new StreamReader(filename, Encoding.GetEncoding("windows-1250"));
                string singleLine = "";
                while ((singleLine = reader.ReadLine()) != null)
                {
                    lines.Add(singleLine);
                }
            }
            catch (Exception e)
            {
                string msg = String.Format("Cannot open file: {0}", e.ToString());
                Console.WriteLine("\n" + msg + "\n");
            }
            // Lines read before an exception are kept, so a read that stops partway still returns
            // true if any line was read.
            return lines.Count > 0;
        }

        private static bool FillPulseParameters(List<string> lines)
        {
            physParams = new PhysicalParams();
            string patternDataBegin = "##Laser_pulse_data";
            // The header field separator is chosen once from the first line: ';' if that line
            // contains one, otherwise ','.
            char[] separator = (lines[0].Contains(';')) ? new char[] { ';' } : new char[] { ',' };
            // Header lines are those before the "##Laser_pulse_data" marker; if the marker is
            // missing the index is -1 and no header line is parsed.
            int beginDataIdx = FindBeginDataIdx(lines, patternDataBegin, 0);
            float fVal;
            float fVal2 = 0.0f;
            string strQuantity = "";
            int nExportVer = 1;
            // Detects the layout: "##Layers" gives version 2, "##Known_layers" gives version 3,
            // neither gives version 1. Either marker creates two placeholder layers with all
            // values -1, and only the first marker found counts.
            foreach (string line in lines)
            {
                if (line == "##Layers")
                {
                    physParams.arrKnownLayers = new List<LayerParams>();
                    LayerParams layerR0 = new LayerParams(-1, -1, -1, -1);
                    physParams.arrKnownLayers.Add(layerR0);
                    LayerParams layerR1 = new LayerParams(-1, -1, -1, -1);
                    physParams.arrKnownLayers.Add(layerR1);
                    nExportVer = 2;
                    break;
                }
                else if (line == "##Known_layers")
                {
                    physParams.arrKnownLayers = new List<LayerParams>();
                    LayerParams layerR1 = new LayerParams(-1, -1, -1, -1);
                    physParams.arrKnownLayers.Add(layerR1);
                    LayerParams layerR2 = new LayerParams(-1, -1, -1, -1);
                    physParams.arrKnownLayers.Add(layerR2);
                    nExportVer = 3;
                    break;
                }
            }
            for (int i = 0; i < beginDataIdx; i++)
            {
                // A second value such as "1.5,2.0" gives values a third element, so the length == 3
                // branches below read layer lines; empty fields after the third are not counted.
                string[] values = lines[i].Split(separator);
                int length = values.Length;
                for (int j = values.Length - 1; j > 2; j--)
                    if (values[j].Length == 0)
                        length--;

                // Lines with fewer than two fields, such as section markers, are skipped.
                if (length < 2)
                    continue;

                // Material and database are kept as raw text, the first field after the key, before
                // the decimal rewriting below changes values[1].
                strQuantity = values[1];
                if(values[0] == "#Material")
                {
                    material = strQuantity;
                }
                if( values[0] == "#Database" )
                {
                    dbName = strQuantity;
                }

                // Under a ';' separator a value like "1,5" first becomes "1.5", and then, under a
                // culture that uses ',', becomes "1,5" again, so TryParse always sees the current
                // culture's mark.
                if (values[1].Contains(","))
                    values[1] = values[1].Replace(',', '.');

                string decimalSeparator = NumberFormatInfo.CurrentInfo.NumberDecimalSeparator;
                values[1] = values[1].Replace('.', decimalSeparator[0]);
                if (!(float.TryParse(values[1], out fVal))) continue;
                if ((length == 3) && !float.TryParse(values[2], out fVal2)) continue;

                // Lines are handled in file order, so "#Unknown_layer" must come before the layer
                // lines for the version-2 branches below to read it.
                switch (values[0])
                {
                    case "#Unknown_layer":
                        // The file counts layers from 1 and the code from 0: a value of 2 becomes
                        // index 1.
                        physParams.UknownLayer = (int)fVal - 1;
                        break;
                    case "#Spotsize":
                        physParams.SpotSize = fVal;
                        break;
                    case "#Diameter/mm":
                        physParams.D3 = fVal;
                        physParams.Diameter = fVal;
                        break;
                    case "#Thickness_RT/mm":
                        physParams.Thickness = fVal;
                        break;
                    case "#D0/mm":
                        physParams.D0 = fVal;
                        break;
                    case "#D1/mm":
                        physParams.D1 = fVal;
                        break;
                    case "#D2/mm":
                        physParams.D2 = fVal;
                        break;
                    case "#Thickness_T/mm":
                    case "# Thickness_T/mm":
                        // A two-field line sets the sample thickness. A three-field line fills the
                        // layers: in version 2 the value for the unknown layer (the second if
                        // UknownLayer is 1, otherwise the first) becomes the sample thickness and
                        // layer 1, and the other goes to layer 0. Version 3 assigns the two values
                        // to layers 0 and 1 in order. Version 1 ignores three-field lines.
                        if (length == 2)
                            physParams.Thickness = fVal;
                        else if (length == 3)
                        {
                            if (nExportVer == 2)
                            {
                                if (physParams.UknownLayer == 1)
                                {
                                    physParams.arrKnownLayers[0].Thickness = fVal;
                                    physParams.Thickness = fVal2;
                                    physParams.arrKnownLayers[1].Thickness = fVal2;
                                }
                                else
                                {
                                    physParams.arrKnownLayers[0].Thickness = fVal2;
                                    physParams.Thickness = fVal;
                                    physParams.arrKnownLayers[1].Thickness = fVal;
                                }
                            }
                            else if (nExportVer == 3)
                            {
                                physParams.arrKnownLayers[0].Thickness = fVal;
                                physParams.arrKnownLayers[1].Thickness = fVal2;
                            }
                        }
                        break;
                    case "#Cp_T/(J/g*K)":
                    case "#Cp_T/(J/(g*K))":
                        // Same layer assignment as thickness, applied to specific heat.
                        if (length == 2)
                            physParams.Cp = fVal;
                        else if (length == 3)
                        {
                            if (nExportVer == 2)
                            {
                                if (physParams.UknownLayer == 1)
                                {
                                    physParams.arrKnownLayers[0].Cp = fVal;
                                    physParams.Cp = fVal2;
                                    physParams.arrKnownLayers[1].Cp = fVal2;
                                }
                                else
                                {
                                    physParams.arrKnownLayers[0].Cp = fVal2;
                                    physParams.Cp = fVal;
                                    physParams.arrKnownLayers[1].Cp = fVal;
                                }
                            }
                            else if (nExportVer == 3)
                            {
                                physParams.arrKnownLayers[0].Cp = fVal;
                                physParams.arrKnownLayers[1].Cp = fVal2;
                            }
                        }
                        break;
                    case "#Density_T/(g/cm^3)":
                        // Same layer assignment as thickness, applied to density.
                        if (length == 2)
                            physParams.Density = fVal;
                        else if (length == 3)
                        {
                            if (nExportVer == 2)
                            {
                                if (physParams.UknownLayer == 1)
                                {
                                    physParams.arrKnownLayers[0].Density = fVal;
                                    physParams.Density = fVal2;
                                    physParams.arrKnownLayers[1].Density = fVal2;
                                }
                                else
                                {
                                    physParams.arrKnownLayers[0].Density = fVal2;
                                    physParams.Density = fVal;
                                    physParams.arrKnownLayers[1].Density = fVal;
                                }
                            }
                            else if (nExportVer == 3)
                            {
                                physParams.arrKnownLayers[0].Density = fVal;
                                physParams.arrKnownLayers[1].Density = fVal2;
                            }
                        }
                            break;
                    case "#Thermal_diffusivity_T/(mm^2/s)":
                        // Only three-field lines are used; unlike the other layer keys, there is
                        // no single-value sample diffusivity.
                        if (length == 3)
                            if (nExportVer == 2) 
                            {
                                if (physParams.UknownLayer == 1)
                                {
                                    physParams.arrKnownLayers[0].Diffusivity = fVal;
                                    physParams.arrKnownLayers[1].Diffusivity = fVal2;
                                }
                                else
                                {
                                    physParams.arrKnownLayers[0].Diffusivity = fVal2;
                                    physParams.arrKnownLayers[1].Diffusivity = fVal;
                                }
                            }
                            else if (nExportVer == 3)
                            {
                                physParams.arrKnownLayers[0].Diffusivity = fVal;
                                physParams.arrKnownLayers[1].Diffusivity = fVal2;
                            }
                        break;
                    case "#Axial_diffus_T/(mm^2/s)":
                        axialDiffus = fVal;
                        break;
                    case "#Sample_temperature/°C":
                        temperature = fVal;
                        break;
                    case "#Shot":
                        shot = (int)fVal;
                        break;
                    
                }
            }
            // In version 3 the stored thickness is the total minus both known layers, e.g. 3.0 -
            // 1.0 - 0.5 = 1.5.
            if (nExportVer == 3)
                physParams.Thickness = physParams.Thickness - physParams.arrKnownLayers[0].Thickness - physParams.arrKnownLayers[1].Thickness;

             // A diameter of 0.1 or less rejects the file, which also keeps the spot-ratio
             // division below away from zero.
             if (physParams.Diameter <= 0.1)
             {
                 Console.WriteLine("Old exported file format - no diameter!");
                 return false;
             }
             textBoxSpotRatio = physParams.SpotSize / physParams.Diameter;

             return true;
        }
        /// <summary>
        /// Returns the index of the first line starting with the pattern plus shiftIdx, or -1 if no
        /// line matches, whatever the shift is.
        /// </summary>
        private static int FindBeginDataIdx(List<string> lines, string pattern, int shiftIdx)
        {
            int idxBeginData = -1;
            for (int i = 0; i < lines.Count; i++)
            {
                if (lines[i].StartsWith(pattern))
                {
                    idxBeginData = i + shiftIdx;
                    break;
                }
            }
            return idxBeginData;
        }
        private static bool FillPulseData(List<string> lines)
        {
            string patternDataBegin = "##Laser_pulse_data";

            // The shift of 2 skips the marker line and the line after it, so parsing starts on the
            // first numeric row.
            int beginDataIdx = FindBeginDataIdx(lines, patternDataBegin, 2);
            if (beginDataIdx < 0)
                return false;

            return FillData(lines, beginDataIdx, out pulsetime, out pulse);
        }
        /// <summary>
        /// Converts the lines from begin onward into x and y arrays. The last line of the file is
        /// left out, because len is Count - begin - 1 (0 when the file ends before that). A line
        /// that fails to parse fails the whole series.
        /// </summary>
        private static bool FillData(List<string> lines, int begin, out double[] x, out double[] y)
        {
            int len = Math.Max(lines.Count - begin - 1, 0);
            x = new double[len];
            y = new double[len];

            double t = 0.0;
            double dSig = 0.0;
            double fShift = 0.0;
            char cDec = '.';
            char cSep = '\t';
            // Works out the decimal mark and field separator from the first data line by counting
            // split parts for each candidate. For each pair that both occur, the one appearing
            // first is taken as the decimal mark when its part count equals the other's or exceeds
            // it by one. For "0,001;2,5", ',' gives 3 parts and ';' gives 2, so ',' is the decimal
            // mark and ';' the separator. Later pairs overwrite earlier ones, and '.' with tab is
            // the default.
            if (len > 0)
            {
                char[] arrSeps = new char[] { ';', ' ', '\t', ',', '.' };
                int[] sepCount = new int[arrSeps.Length];
                for (int i = 0; i < arrSeps.Length; i++)
                {
                    char[] separator = new char[] { arrSeps[i] };
                    string[] values = lines[begin].Split(separator);
                    sepCount[i] = values.Length;
                }
                for (int i = 0; i < sepCount.Length; i++)
                {
                    if (sepCount[i] > 1)
                    {
                        for (int j = i + 1; j < sepCount.Length; j++)
                        {
                            if (sepCount[j] > 1)
                            {
                                int idxj = lines[begin].IndexOf(arrSeps[j]);
                                int idxi = lines[begin].IndexOf(arrSeps[i]);
                                if (idxi < idxj && ((sepCount[i] == sepCount[j] + 1) || (sepCount[i] == sepCount[j])))
                                {
                                    cDec = arrSeps[i];
                                    cSep = arrSeps[j];
                                }
                                else if (idxj < idxi && ((sepCount[j] == sepCount[i] + 1) || (sepCount[j] == sepCount[i])))
                                {
                                    cDec = arrSeps[j];
                                    cSep = arrSeps[i];
                                }
                            }
                        }
                    }
                }
            }

            // Returns false at the first line that will not parse, so no zeros stand in for the
            // lines after it.
            for (int i = 0; i < len; i++)
            {
                if (GetTimeAndSignalFromLine(lines[i + begin], ref t, ref dSig, cDec, cSep))
                {
                    x[i] = t + fShift;
                    y[i] = dSig;
                }
                else
                {
                    Console.WriteLine("\n wrong separators\n");
                    return false;
                }
            }

            return len > 0;
        }
        /// <summary>
        /// Splits on cSep, turns cDec in every field into the culture's decimal mark, and parses
        /// the first two fields as float; extra fields are ignored. Values therefore carry float
        /// precision.
        /// </summary>
        private static bool GetTimeAndSignalFromLine(string line, ref double time, ref double signal, char cDec, char cSep)
        {
            char[] separator = new char[] { cSep };
            string[] values = line.Split(separator);
            // Only debug builds check this; otherwise a line with fewer than two fields falls
            // through to return false.
            System.Diagnostics.Debug.Assert(values.Length >= 2);
            if (values.Length > 1)
            {
                float tVal;
                float dSignal;
                string decimalSeparator = NumberFormatInfo.CurrentInfo.NumberDecimalSeparator;
                for (int j = 0; j < values.Length; j++)
                    values[j] = values[j].Replace(cDec, decimalSeparator[0]);
                if (float.TryParse(values[0], out tVal))
                    time = tVal;
                else
                    return false;
                if (float.TryParse(values[1], out dSignal))
                    signal = dSignal;
                else
                    return false;

                return true;
            }
            return false;
        }

        private static bool ReadResponse(string detectorCSVDir)
        {
            List<string> arrLinesResponse;
            if (!ReadAllLines(out arrLinesResponse, detectorCSVDir)) return false;

            // A missing "##Detector_data" marker fails the read, so no calculation runs on a null
            // response or on the values from an earlier read.
            FillResponseParameters(arrLinesResponse);
            if (!FillResponseData(arrLinesResponse)) return false;
            return true;
        }
        private static void FillResponseParameters(List<string> lines)
        {
        }
        private static bool FillResponseData(List<string> lines)
        {
            string patternDataBegin = "##Detector_data";

            int beginDataIdx = FindBeginDataIdx(lines, patternDataBegin, 2);
            if (beginDataIdx < 0)
                return false;

            // After a successful read, the full calculation range is reset to span the new
            // response times.
            if (FillData(lines, beginDataIdx, out responsetime, out response))
            {
                FillFullCalcRange();
                return true;
            }
            return false;
        }

        private static void FillFullCalcRange()
        {
            textBoxCalcRngMin = 0;
            textBoxCalcRngMax = responsetime[responsetime.Length - 1];
        }

        /// <summary>
        /// With no fit stored, nothing is written and the process exit code is set to 1.
        /// </summary>
        static public void WriteDiffusToFile(string dir)
        {
            if(responseFit == null)
            {
                System.Environment.ExitCode = 1;
                return;
            }
            // en-US formatting writes '.' decimals whatever the machine culture is.
            CultureInfo culInfo = new CultureInfo("en-US");
            // File.CreateText replaces any existing file at that path.
            StreamWriter stwriter = File.CreateText(dir.Replace("\\\\", "\\"));
            stwriter.WriteLine("##General_information");
            stwriter.WriteLine("#Database," + dbName);
            stwriter.WriteLine("#Material," + material);
            stwriter.WriteLine("##Results");
            stwriter.WriteLine("#HalfTime/ms," + halfTime.ToString(culInfo));
            stwriter.WriteLine("#Shot number,#Temperature/°C,#Diffusivity/(mm^2/s),#Std_Dev/(mm^2/s),#Uncertainty/%");
            // The uncertainty column is written as a fixed 0.
            stwriter.WriteLine(shot.ToString() + "," + temperature.ToString(culInfo) + "," + diffusivity.ToString(culInfo) + "," + diffusivityStdDev.ToString(culInfo) + ",0");
            stwriter.WriteLine("");
            stwriter.WriteLine("##Response_fit");
            stwriter.WriteLine("#Time/ms,#Pulse/V");
            // Fit points with NaN values are skipped, and times are multiplied by 1000 to match
            // the ms header, e.g. 0.0025 is written as 2.5.
            for( int i = 0; i < responseFit.Length; i++)
            {
                if (double.IsNaN(responseFit[i]))
                    continue;
                stwriter.WriteLine((responseFitTime[i] * 1000.0).ToString(culInfo) + "," + responseFit[i].ToString(culInfo));
            }
            stwriter.Close();
            
        }
    }
}
