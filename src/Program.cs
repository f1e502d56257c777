/*
 * Command-line entry point that checks for seven arguments and parses the data type, model,
 * pulse-correction and baseline options. It then reads the two input files, runs the calculation
 * and writes the result file. Data type 0 uses LFAData and LFACalculations; data type 1 uses a
 * second reader and calculator pair with the same three calls in the same order.
 */
using System;

namespace CalcDiffusNoGui
{
    class Program
    {
        /// <summary>
        /// 
        ///  args 0: 0 for LFAData, 1 for LFAData_Landenia
        /// 
        /// </summary>
        static void Main(string[] args)
        {
            // The data files are read as windows-1252 and windows-1250.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            // With any other argument count, the usage text is printed and the program waits for a
            // key before ending.
            if (args.Length != 7)
            {
                Console.WriteLine("Manual:");
                Console.WriteLine("7 arguments needed.");
                Console.WriteLine("Argument 1: 0 for Wellenor, 1 for Landenia");
                Console.WriteLine("Argument 2: model.  0: Standard/CapeLehman; 1: Radiation/Transparent; 2: Penetration ,... see enum");
                Console.WriteLine("Argument 3: Pulse correction.  0: none, 1: exponential, 2: numerical, 3: CG_Shift");
                Console.WriteLine("Argument 4: Baseline correction. 0: none, 1: linear, 2: horizontal, 3: offset, 4: vertical");
                Console.WriteLine("Argument 5: Directory of pulse csv. Relative");
                Console.WriteLine("Argument 6: Directory of detector csv. Relative");
                Console.WriteLine("Argument 7: Output file. Relative");
                Console.WriteLine("example: CalcDiffusNoGui.exe 0 0 1 1 \"input\\PulseData.csv\" \"input\\DetectorData.csv\" output\\file.csv");
                Console.ReadKey();
            }
            else
            {
                int modelNr;
                // The model number is parsed before the data type, so a bad model argument is
                // reported first.
                if (!Int32.TryParse(args[1], out modelNr)){
                    Console.WriteLine("model argument not integer");
                    return;
                }
                int dataType;
                if (!Int32.TryParse(args[0], out dataType))
                {
                    Console.WriteLine("first argument not integer");
                    return;
                }
                int pulseCorrection;
                if (!Int32.TryParse(args[2], out pulseCorrection))
                {
                    Console.WriteLine("Pulse correction argument not integer");
                    return;
                }
                int baselineCorrection;
                // A non-integer baseline option prints a message, and nothing is read or
                // calculated; the earlier parse failures return directly.
                if (!Int32.TryParse(args[3], out baselineCorrection))
                {
                    Console.WriteLine("Baseline correction argument not integer");
                }
                else if (dataType == 0)
                {
                    // Relative paths in arguments 5 and 6 resolve against the working directory,
                    // and the calculation runs only after both files were read.
                    if (!LFAData.ReadData(args[4], args[5]))
                    {
                            Console.WriteLine("Error: Could not read Data!");
                    }
                    else
                    {
                                // Calculate must run before WriteDiffusToFile, which needs the
                                // fitted response that Calculate produces.
                                LFACalculations.Calculate(modelNr, pulseCorrection, baselineCorrection);
                                LFAData.WriteDiffusToFile(args[6]);
                    }
                }
                else if (dataType == 1)
                {
                    if (!LFAData_Landenia.ReadData(args[4], args[5]))
                    {
                        Console.WriteLine("Error: Could not read Data!");
                    }
                    else
                    {
                        LFACalculations_Landenia.Calculate(modelNr, pulseCorrection, baselineCorrection);
                        LFAData_Landenia.WriteDiffusToFile(args[6]);
                    }
                }
                else
                {
                    // Any data type other than 0 or 1 ends here without reading any files.
                    Console.WriteLine("first argument not 0 or 1");
                }
            }
            
        }
    }
}
