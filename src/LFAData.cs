/*
 * Holds one measurement as static state shared by reading, calculation and output, and reads it
 * from two delimited text files. ReadData reads the pulse file first, taking sample parameters
 * from its header lines and the pulse series from after a marker line, then reads the detector
 * series from the second file after its own marker. LFACalculations.Calculate reads the values
 * parsed here and writes the half time, diffusivity, spread and fitted response back into the
 * result fields. WriteDiffusToFile then writes those results and the fit as comma-separated text
 * in en-US number format, so reading, calculating and writing have to run in that order.
 */
using System;
using System.Collections.Generic;
using System.Text;

using TMathLibTT;
using DiffusivityCalculator;
using System.IO;

namespace CalcDiffusNoGui
{
    class LFAData
    {
        /// <summary>
        /// Rebuilt on each pulse-file read; Calculate builds its own PhysicalParams from it.
        /// </summary>
        public static DiffusivityCalculator.PhysicalParams physParams;
        private static CalculationParams calcParams;
        private static modelParams modelParams;
        
        /// <summary>
        /// Used by the axial models as their first parameter when the pulse file has no
        /// #Axial_diffus_T line.
        /// </summary>
        public static double axialDiffus = 117.5;                        //Axial_diffus_T

        /// <summary>
        /// Spot size divided by diameter, set at the end of FillPulseParameters.
        /// </summary>
        public static double textBoxSpotRatio;
        public static double temperature;              //Sample_temperature/°C
        /// <summary>
        /// Set to 0 and to the last detector time by FillFullCalcRange.
        /// </summary>
        private static double textBoxCalcRngMin;
        private static double textBoxCalcRngMax;

        /// <summary>
        /// Results
        /// </summary>

        public static double diffusivity;
        public static double diffusivityStdDev;

        public static string material = "";
        public static string dbName = "";

        public static int shot = 0;
        /// <summary>
        /// Added to every pulse and detector time by Calculate before the first fit; both start at
        /// 0.
        /// </summary>
        public static double pulseTimeShift = 0;
        public static double detectorTimeShift = 0;
        /// <summary>
        /// Set by Calculate through GetFit; if it is still null, WriteDiffusToFile sets exit code 1
        /// instead of writing.
        /// </summary>
        public static double[] responseFit = null;
        public static double[] responseFitTime = null;

        public static int HTMult = 3;
        public static double valAfterLimit = 0;
        /// <summary>
        /// Half time found by Calculate and written to the results section.
        /// </summary>
        public static double halfTime;

        public static double[] pulsetime = null;             //time [ms]
        public static double[] pulse = null;                 //Pulsewave
        public static double[] responsetime = null;          //time [ms]
        public static double[] response = null;              //Detectorwave

        /// <summary>
        /// Doubled backslashes in each path become single ones; the detector file is read only if
        /// the pulse file was read, and both must succeed for true.
        /// </summary>
        public static bool ReadData(string pulseCSVDir, string detectorCSVDir)
        {
            if (!ReadPulse(pulseCSVDir.Replace("\\\\","\\")))
                return false;
            else
                if (!ReadResponse(detectorCSVDir.Replace("\\\\", "\\")))
                    return false;
                else
                    return true;
        }

        /// <summary>
        /// Fails when the file yields no lines, when the diameter check in the parameter step
        /// fails, or when no pulse series can be parsed.
        /// </summary>
        private static bool ReadPulse(string pulseCSVDir)
        {
            List<string> lines;
            if (!ReadAllLines(out lines, pulseCSVDir))
                return false;
            else
                if (!FillPulseParameters(lines))
                    return false;
                else
                    if (!FillPulseData(lines))
                        return false;
                    else
                        return true;
        }

        /// <summary>
        /// Reads every line as windows-1252, which needs the code-page provider registered in Main.
        /// An exception is printed and swallowed; the result is true only when at least one line
        /// was read, so an empty or unopenable file gives false.
        /// </summary>
        private static bool ReadAllLines(out List<string> lines, string filename)
        {
            lines = new List<string>();

            try
            {
                using StreamReader readfile = new StreamReader(filename, Encoding.GetEncoding("windows-1252"));
                string line = "";
                while ((line = readfile.ReadLine()) != null)
                {
                    lines.Add(line);
                }
            }
            catch (Exception ex)
            {
                string message = string.Format("Cannot open file: {0}", ex.ToString());

                Console.WriteLine( "\n" + message + "\n" );
            }

            return lines.Count > 0;
        }

        private static bool FillPulseParameters(List<string> lines)
        {
            // A new parameter set replaces any earlier one, so values from a previous file do not
            // carry over.
            physParams = new DiffusivityCalculator.PhysicalParams();
            
            string HeaderEndString = "##Laser_pulse_data";

            char[] cSep = null;
            // Header fields are split on ';' if the first line contains one, else on ','.
            if (lines[0].Contains(";"))
                cSep = new char[] { ';' };
            else
                cSep = new char[] { ',' };

            // Index of the marker line itself; if the marker is absent this is -1, and the
            // parameter loop below parses nothing.
            int iDataBeginIdx = FindBeginDataIdx(lines, HeaderEndString, 0);

            float fAnalogVal;
            float fAnalogVal2 = 0;
            string sValue = "";
            int nExportVer = 1;
            // The first of the two layer markers found anywhere in the file sets the export
            // version and creates two placeholder layers; with neither, the version stays 1 and no
            // layer list is created here.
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
            // Find parameters
            for (int iLine = 0; iLine < iDataBeginIdx; iLine++)
            {
                // Layer lines carry two values, so CountOfValues is 3 for them; empty fields after
                // the third are not counted.
                string[] sLines = lines[iLine].Split(cSep);
                int CountOfValues = sLines.Length;
                for (int i = sLines.Length - 1; i > 2; i--)
                    if (sLines[i].Length == 0)
                        CountOfValues--;
                // Lines with only a key are skipped.
                if (CountOfValues < 2)
                    continue;

                sValue = sLines[1];

                // Material and database are kept as raw text, the first field after the key. They
                // are read before the decimal conversion below.
                if (sLines[0] == "#Material")
                {
                    material = sValue;
                }
                if (sLines[0] == "#Database")
                {
                    dbName = sValue;
                }

                // Decimal commas become points, and points then become the current culture's
                // decimal separator, so "0,9" and "0.9" both parse as 0.9 under any culture. When
                // the field separator is ',', a decimal comma would already have split the field,
                // so this mainly serves ';' files.
                if (sLines[1].Contains(","))
                    sLines[1] = sLines[1].Replace(',', '.');

                string decimalSeparator = System.Globalization.NumberFormatInfo.CurrentInfo.NumberDecimalSeparator;
                sLines[1] = sLines[1].Replace('.', decimalSeparator[0]);

                // Lines whose first value is not a number, such as the material and database
                // lines, stop here.
                if (!float.TryParse(sLines[1], out fAnalogVal))
                    continue;

                // With two values, the second must parse too, or the whole line is ignored.
                if ((CountOfValues == 3) && (!float.TryParse(sLines[2], out fAnalogVal2)))
                    continue;

                switch (sLines[0])
                {
                    case "#Unknown_layer":
                        // The file numbers layers from 1, so #Unknown_layer 2 gives index 1.
                        physParams.UknownLayer = (int)fAnalogVal - 1;
                        break;
                    case "#Spotsize":
                        physParams.SpotSize = fAnalogVal;
                        break;
                    case "#Diameter/mm":
                        // The diameter also fills D3.
                        physParams.D3 = fAnalogVal;
                        physParams.Diameter = fAnalogVal;
                        break;
                    case "#Thickness_RT/mm":
                        physParams.Thickness = fAnalogVal;
                        break;
                    case "#D0/mm":
                        physParams.D0 = fAnalogVal;
                        break;
                    case "#D1/mm":
                        physParams.D1 = fAnalogVal;
                        break;
                    case "#D2/mm":
                        physParams.D2 = fAnalogVal;
                        break;
                    case "#Thickness_T/mm":
                    case "# Thickness_T/mm":
                        // In version 2 the mapping depends on UknownLayer, so #Unknown_layer must
                        // come before these lines to take effect. With unknown layer index 1, the
                        // first value is known layer 0 and the second is the sample value, also
                        // stored as layer 1; otherwise the two values swap roles. In version 3 the
                        // two values go to the known layers in order.
                        if (CountOfValues == 2)
                            physParams.Thickness = fAnalogVal;
                        else if (CountOfValues == 3)
                            if (nExportVer == 2)
                            {
                                if (physParams.UknownLayer == 1)
                                {
                                    physParams.arrKnownLayers[0].Thickness = fAnalogVal;
                                    physParams.Thickness = fAnalogVal2;
                                    physParams.arrKnownLayers[1].Thickness = fAnalogVal2;
                                }
                                else
                                {
                                    physParams.arrKnownLayers[0].Thickness = fAnalogVal2;
                                    physParams.Thickness = fAnalogVal;
                                    physParams.arrKnownLayers[1].Thickness = fAnalogVal;
                                }
                            }
                            else if (nExportVer == 3)
                            {
                                physParams.arrKnownLayers[0].Thickness = fAnalogVal;
                                physParams.arrKnownLayers[1].Thickness = fAnalogVal2;
                            }
                        break;
                    case "#Cp_T/(J/g*K)":
                    case "#Cp_T/(J/(g*K))":
                        if (CountOfValues == 2)
                            physParams.Cp = fAnalogVal;
                        else if (CountOfValues == 3)
                            if (nExportVer == 2)
                            {
                                if (physParams.UknownLayer == 1)
                                {
                                    physParams.arrKnownLayers[0].Cp = fAnalogVal;
                                    physParams.Cp = fAnalogVal2;
                                    physParams.arrKnownLayers[1].Cp = fAnalogVal2;
                                }
                                else
                                {
                                    physParams.arrKnownLayers[0].Cp = fAnalogVal2;
                                    physParams.Cp = fAnalogVal;
                                    physParams.arrKnownLayers[1].Cp = fAnalogVal;
                                }
                            }
                            else if (nExportVer == 3)
                            {
                                physParams.arrKnownLayers[0].Cp = fAnalogVal;
                                physParams.arrKnownLayers[1].Cp = fAnalogVal2;
                            }
                        break;
                    case "#Density_T/(g/cm^3)":
                        if (CountOfValues == 2)
                            physParams.Density = fAnalogVal;
                        else if (CountOfValues == 3)
                            if (nExportVer == 2)
                            {
                                if (physParams.UknownLayer == 1)
                                {
                                    physParams.arrKnownLayers[0].Density = fAnalogVal;
                                    physParams.Density = fAnalogVal2;
                                    physParams.arrKnownLayers[1].Density = fAnalogVal2;
                                }
                                else
                                {
                                    physParams.arrKnownLayers[0].Density = fAnalogVal2;
                                    physParams.Density = fAnalogVal;
                                    physParams.arrKnownLayers[1].Density = fAnalogVal;
                                }
                            }
                            else if (nExportVer == 3)
                            {
                                physParams.arrKnownLayers[0].Density = fAnalogVal;
                                physParams.arrKnownLayers[1].Density = fAnalogVal2;
                            }
                        break;
                    case "#Thermal_diffusivity_T/(mm^2/s)":
                        // Diffusivity is read only from lines with two values, and it fills the
                        // known layers, not the sample itself.
                        if (CountOfValues == 3)
                            if (nExportVer == 2)
                            {
                                if (physParams.UknownLayer == 1)
                                {
                                    physParams.arrKnownLayers[0].Diffusivity = fAnalogVal;
                                    physParams.arrKnownLayers[1].Diffusivity = fAnalogVal2;
                                }
                                else
                                {
                                    physParams.arrKnownLayers[0].Diffusivity = fAnalogVal2;
                                    physParams.arrKnownLayers[1].Diffusivity = fAnalogVal;
                                }
                            }
                            else if (nExportVer == 3)
                            {
                                physParams.arrKnownLayers[0].Diffusivity = fAnalogVal;
                                physParams.arrKnownLayers[1].Diffusivity = fAnalogVal2;
                            }
                        break;
                    case "#Axial_diffus_T/(mm^2/s)":
                        axialDiffus = fAnalogVal;
                        break;
                    case "#Sample_temperature/°C":
                        temperature = fAnalogVal;
                        break;
                    case "#Shot":
                        shot = (int)fAnalogVal;
                        break;
                }
            }

            // In the known-layers format the thickness read is the total. The two known layers are
            // subtracted to leave the unknown layer, so 3.0 - 1.0 - 0.5 gives 1.5 mm.
            if (nExportVer == 3)
                    physParams.Thickness = physParams.Thickness - physParams.arrKnownLayers[0].Thickness - physParams.arrKnownLayers[1].Thickness;

            // A diameter of 0.1 mm or less fails the read, which also keeps the spot ratio below
            // from dividing by zero.
            if (physParams.Diameter <= 0.1)
            {
                Console.WriteLine("Old exported file format - no diameter!");
                return false;
            }

            // For example, a spot size of 10 and a diameter of 12.5 give a ratio of 0.8.
            textBoxSpotRatio = physParams.SpotSize / physParams.Diameter;

            return true;
        }

        /// <summary>
        /// Returns the index of the first line starting with pattern plus shiftIdx, or -1 when no
        /// line matches; the shift is not added to -1.
        /// </summary>
        private static int FindBeginDataIdx(List<string> lines, string pattern, int shiftIdx)
        {
            int iDataBeginIdx = -1;
            for (int i = 0; i < lines.Count; i++)
            {
                if (lines[i].StartsWith(pattern))
                {
                    iDataBeginIdx = i + shiftIdx;
                    break;
                }
            }

            return iDataBeginIdx;
        }

        private static bool FillPulseData(List<string> lines)
        {
            string HeaderEndString = "##Laser_pulse_data";

            // A shift of 2 skips the marker line and the line after it, so the data start on the
            // line after that.
            int iDataBeginIdx = FindBeginDataIdx(lines, HeaderEndString, 2);
            if (iDataBeginIdx < 0)
                return false;

            return FillData(lines, iDataBeginIdx, out pulsetime, out pulse);
        }

        private static bool FillData(List<string> lines, int begin, out double[] x, out double[] y)
        {
            // The last line of the file is left out of the count. For example, 100 lines with data
            // starting at index 10 gives 89 rows; a file that ends before that gives none.
            int count = Math.Max(lines.Count - begin - 1, 0);
            x = new double[count];
            y = new double[count];
            double fAnalogVal = 0.0;
            double fAnalogVal1 = 0.0;

            double fTimeOffset = 0.0;

            // Defaults kept when no pair of candidates qualifies below: decimal point and tab.
            char Decsep = '.';
            char cSep = '\t';

            // determine separators - start
            if (count > 0)
            {
                // Only the first data row is examined; each candidate is scored by how many fields
                // it splits that row into.
                char[] arrCharSep = { ';', ' ', '\t', ',', '.' };
                int[] arrSepCount = new int[arrCharSep.Length];

                for (int i = 0; i < arrCharSep.Length; i++)
                {
                    char[] cFSep = new char[1] { arrCharSep[i] };
                    string[] lineArray = lines[begin].Split(cFSep);
                    arrSepCount[i] = lineArray.Length;
                }

                // For each pair that both split the row, the character appearing earlier in the
                // row becomes the decimal separator and the later one the field separator,
                // provided the earlier one gives the same number of fields or one more. In
                // "0,5;1,2" the ',' gives 3 fields and the ';' gives 2, and ',' comes first, so
                // ',' is decimal and ';' separates. Later qualifying pairs overwrite earlier ones.
                for (int i = 0; i < arrSepCount.Length; i++)
                {
                    if (arrSepCount[i] <= 1)
                        continue;

                    for (int j = (i + 1); j < arrSepCount.Length; j++)
                    {
                        if (arrSepCount[j] <= 1)
                            continue;

                        // idxSepI holds the position of character j, and idxSepJ that of character
                        // i.
                        int idxSepI = lines[begin].IndexOf(arrCharSep[j]);
                        int idxSepJ = lines[begin].IndexOf(arrCharSep[i]);

                        if ((idxSepJ < idxSepI) && ((arrSepCount[i] == (arrSepCount[j] + 1)) || (arrSepCount[i] == (arrSepCount[j]))))
                        {
                            Decsep = arrCharSep[i];
                            cSep = arrCharSep[j];
                        }
                        else if ((idxSepI < idxSepJ) && ((arrSepCount[j] == (arrSepCount[i] + 1)) || (arrSepCount[j] == (arrSepCount[i]))))
                        {
                            Decsep = arrCharSep[j];
                            cSep = arrCharSep[i];
                        }
                    }
                }
            }
            // determine separators - end

            for (int i = 0; i < count; i++)
            {
                // A row that fails to parse fails the whole series, so no zeros stand in for the
                // rows after it.
                if (GetTimeAndSignalFromLine(lines[i + begin], ref fAnalogVal, ref fAnalogVal1, Decsep, cSep))
                {
                    x[i] = fAnalogVal + fTimeOffset;
                    y[i] = fAnalogVal1;
                }
                else
                {
                    Console.WriteLine("\n wrong separators\n");
                    return false;
                }
            }

            // An empty series returns false even though no row failed.
            return (count > 0);
        }

        /// <summary>
        /// Splits on cSep, turns cDec into the current culture's decimal separator and parses the
        /// first two fields as time and signal; further fields are ignored. Values pass through
        /// float, so they keep only float precision in the double results. A row with fewer than
        /// two fields returns false and trips the assertion in debug builds.
        /// </summary>
        private static bool GetTimeAndSignalFromLine(string line, ref double time, ref double signal, char cDec, char cSep)
        {
            char[] cFSep = new char[1] { cSep };
            string[] lineArray = line.Split(cFSep);

            System.Diagnostics.Debug.Assert(lineArray.Length >= 2);
            if (lineArray.Length > 1)
            {
                float fTemp;
                float fTemp2;

                string decimalSeparator = System.Globalization.NumberFormatInfo.CurrentInfo.NumberDecimalSeparator;

                for (int i = 0; i < lineArray.Length; i++)
                    lineArray[i] = lineArray[i].Replace(cDec, decimalSeparator[0]);

                if (float.TryParse(lineArray[0], out fTemp))
                    time = fTemp;
                else
                    return false;

                if (float.TryParse(lineArray[1], out fTemp2))
                    signal = fTemp2;
                else
                    return false;

                return true;
            }
            else
                return false;
        }

        private static bool ReadResponse(string detectorCSVDir)
        {
            List<string> lines;
            if (!ReadAllLines(out lines, detectorCSVDir))
                return false;

            // A missing detector data marker fails the read, so no calculation runs on a null
            // responsetime.
            FillResponseParameters(lines);
            if (!FillResponseData(lines))
                return false;

            return true;
        }

        private static void FillResponseParameters(List<string> lines)
        {
        }

        private static bool FillResponseData(List<string> lines)
        {
            // Same layout as the pulse series: the marker, one more line, then the data.
            string HeaderEndString = "##Detector_data";

            int iDataBeginIdx = FindBeginDataIdx(lines, HeaderEndString, 2);
            if (iDataBeginIdx < 0)
                return false;

            if (FillData(lines, iDataBeginIdx, out responsetime, out response))
            {
                // Only a parsed series sets the range fields, since their maximum is the last
                // detector time.
                FillFullCalcRange();
                return true;
            }
            else
                return false;
        }

        private static void FillFullCalcRange()
        {
            textBoxCalcRngMin = 0.0;
            textBoxCalcRngMax = responsetime[responsetime.Length - 1];
        }
        
        /// <summary>
        /// Without a fitted response, sets the process exit code to 1 and writes no file.
        /// </summary>
        public static void WriteDiffusToFile(string dir)
        {
            if (responseFit == null)
            {
                System.Environment.ExitCode = 1;
                return;
            }

            // en-US keeps '.' as the decimal separator, so the commas between fields stay
            // unambiguous.
            System.Globalization.CultureInfo myCIintl = new System.Globalization.CultureInfo("en-US");

            // Overwrites any existing file at the path, after the same backslash handling as
            // ReadData.
            StreamWriter file = System.IO.File.CreateText(dir.Replace("\\\\", "\\"));

            file.WriteLine("##General_information");
            file.WriteLine("#Database," + dbName);
            file.WriteLine("#Material," + material);
            file.WriteLine("##Results");
            file.WriteLine("#HalfTime/ms," + halfTime.ToString(myCIintl));
            // The uncertainty column is always written as 0.
            file.WriteLine("#Shot number,#Temperature/°C,#Diffusivity/(mm^2/s),#Std_Dev/(mm^2/s),#Uncertainty/%");
            file.WriteLine(shot.ToString()
                + "," + temperature.ToString(myCIintl)
                + "," + diffusivity.ToString(myCIintl)
                + "," + diffusivityStdDev.ToString(myCIintl)
                + ",0");
            file.WriteLine("");
            file.WriteLine("##Response_fit");
            file.WriteLine("#Time/ms,#Pulse/V");

            // Aligns the fit with the end of the detector time axis: 1000 times and 800 fit values
            // pair fit[0] with responsetime[200]. These times are the unshifted LFAData values.
            int offset = responsetime.Length - responseFit.Length;

            for (int i = 0; i < responseFit.Length; i++)
            {
                // NaN fit values are left out, so the row count can be below responseFit.Length.
                if (double.IsNaN(responseFit[i]))
                    continue;

                // Stops once the index would pass the end of the time axis.
                if (responsetime.Length <= (i + offset))
                    break;

                file.WriteLine(responsetime[i + offset].ToString(myCIintl)
                    + "," + responseFit[i].ToString(myCIintl));
            }
            file.Close();
        }

    }
}
