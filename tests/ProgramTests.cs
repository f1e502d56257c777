/*
 * Drives the program end to end: each test writes synthetic pulse and detector files with the
 * Synthetic helpers, runs Main with a family, model, pulse correction and baseline argument, and
 * checks fixed fields of the output file against bands around the values that generated the data.
 * Run first clears both classes' static fit and the exit code. Some tests read parsed parameters
 * or corrected responses straight from those static fields. Others feed broken files or bad
 * arguments and check that no output file is written and what is printed.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;
using static CalcDiffusNoGui.Tests.Synthetic;

namespace CalcDiffusNoGui.Tests
{
    /// <summary>The program keeps its state in static fields, so every test that runs it is in one collection.</summary>
    [Collection("static program state")]
    public class ProgramTests
    {
        /// <summary>
        /// The first column is the front layer and the second the rear one; rho·Cp gives 0.75·3.0 =
        /// 2.25 and 0.5·6.0 = 3.0 J/(cm3 K), the values Layered is given below.
        /// </summary>
        const string TwoLayers = "#Unknown_layer,2\n##Layers\n#Thickness_T/mm,0.5,1.0\n#Cp_T/(J/g*K),0.75,0.5\n"
            + "#Density_T/(g/cm^3),3.0,6.0\n#Thermal_diffusivity_T/(mm^2/s),20.0,5.0\n";

        [Theory]
        [InlineData("0")]
        [InlineData("1")]
        public void SingleLayerModel0RecoversParkerDiffusivity(string family)
        {
            // A 0.2 offset is added, so the fit has to handle a non-zero pre-trigger level.
            string[] output = Run(family, "0", "0", "0", Files(SingleLayer, ShortPulseTimes, Flash, t => 0.2 + Parker(10, 1, t)));

            Assert.InRange(Diffusivity(output), 9.8, 10.2);
            // The band brackets Parker's half-rise time 0.1388·L²/a, which is 13.88 ms for L = 1
            // mm and a = 10 mm2/s.
            Assert.InRange(double.Parse(output[4].Split(',')[1], CultureInfo.InvariantCulture), 13.6, 14.2);
            // 0.25 ms is the spacing of DetectorTimes.
            Assert.InRange(double.Parse(output[10].Split(',')[0], CultureInfo.InvariantCulture), 0.249, 0.251);   // in ms
        }

        [Theory]
        [InlineData("0")]
        [InlineData("1")]
        public void TwoLayerModel5RecoversTheUnknownRearLayer(string family)
        {
            // The data use a rear diffusivity of 8, not the 5.0 in the header, so the band 7.6 to
            // 8.4 passes only if the value is fitted rather than copied.
            var rear = Layered(new[] { 0.5, 1.0 }, new[] { 20.0, 8.0 }, new[] { 2.25, 3.0 }, 0);

            Assert.InRange(Diffusivity(Run(family, "5", "0", "0", Files(TwoLayers, ShortPulseTimes, Flash, rear))), 7.6, 8.4);
        }

        [Fact]
        public void Model7ReportsTheContactResistanceInSquareMetreKelvinPerWatt()
        {
            // Sets the header's rear diffusivity to the 8.0 the data are generated with.
            string header = "#D0/mm,10.0\n" + TwoLayers.Replace("20.0,5.0", "20.0,8.0");   // the whole face heated
            // rc = 10 mm2 K/W is 10e-6 m2 K/W, hence the band of 9.5e-6 to 10.5e-6.
            var rear = Layered(new[] { 0.5, 1.0 }, new[] { 20.0, 8.0 }, new[] { 2.25, 3.0 }, 10);

            Assert.InRange(Diffusivity(Run("0", "7", "0", "0", Files(header, ShortPulseTimes, Flash, rear))), 9.5e-6, 10.5e-6);
        }

        [Fact]
        public void InPlaneModel3RecoversTheDiffusivity()
        {
            Assert.InRange(Diffusivity(Run("0", "3", "0", "0", Files(SingleLayer, ShortPulseTimes, Flash, InPlane()))), 9.7, 10.3);
        }

        [Theory]
        [InlineData("0", "13")]
        [InlineData("1", "12")]
        public void UnknownModelWritesNoFileAndExitsWithOne(string family, string model)
        {
            // Each family gets a model number it does not accept.
            string[] output = Run(family, model, "0", "0", Files(SingleLayer, ShortPulseTimes, Flash, t => Parker(10, 1, t)));

            Assert.Null(output);
            Assert.Equal(1, Environment.ExitCode);
            // The exit code belongs to the process, so it is reset for the tests that follow.
            Environment.ExitCode = 0;
        }

        [Fact]
        public void PenetrationModel2FitsDataWhoseEarlyJumpTopsHalfTheRise()
        {
            // At the first sample after the trigger (0.25 ms), the front-face sum is about 11.3,
            // so 10 % of it adds about 1.1, more than half of the final rise of 0.9 + 0.1 = 1.
            string[] files = Files(SingleLayer, ShortPulseTimes, Flash, t => 0.9 * Parker(10, 1, t) + 0.1 * Parker(10, 1, t, 1));   // 10 % absorbed at the rear

            Assert.InRange(Diffusivity(Run("0", "2", "0", "0", files)), 9.8, 10.2);
        }

        [Fact]
        public void NumericalPulseCorrectionRecoversTheDiffusivityOfALongPulse()
        {
            // Covers −1 to 8 ms in 0.05 ms steps. The 120 samples from 0 to 5.95 ms form a 6 ms
            // rectangular pulse.
            double[] pulseTimes = Enumerable.Range(0, 181).Select(i => -1 + 0.05 * i).ToArray();
            double[] lit = pulseTimes.Where(t => t >= 0 && t < 6).ToArray();
            // Averaging Parker curves shifted by each lit sample gives the rear-face response to
            // that long pulse.
            string[] files = Files(SingleLayer, pulseTimes, t => t >= 0 && t < 6 ? 1 : 0, t => lit.Average(s => Parker(10, 1, t - s)));

            Assert.InRange(Diffusivity(Run("0", "0", "2", "0", files)), 9.8, 10.2);
            // Without the correction, the delayed rise pushes the result below 9.5.
            Assert.InRange(Diffusivity(Run("0", "0", "0", "0", files)), 0, 9.5);
        }

        [Theory]
        [InlineData("0")]
        [InlineData("1")]
        public void LinearBaselineRemovesASlopedPreTriggerDrift(string family)
        {
            // The drift of 0.004 per ms adds 0.04 across the pre-trigger span from −10 to 0 ms.
            string[] files = Files(SingleLayer, ShortPulseTimes, Flash, t => 0.5 + 0.004 * t + Parker(10, 1, t));

            Assert.InRange(Diffusivity(Run(family, "0", "0", "1", files)), 9.8, 10.2);
            double[] corrected = family == "0" ? LFAData.response : LFAData_Landenia.response;
            // The first 40 detector samples are the pre-trigger ones, from −10 to −0.25 ms.
            Assert.InRange(corrected.Take(40).Max(Math.Abs), 0, 1e-4);
        }

        [Fact]
        public void LayerSectionsFillTheKnownLayers()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            string[] layers = Files(TwoLayers, ShortPulseTimes, Flash, t => 0);
            string[] known = Files("#Unknown_layer,2\n#Thickness_RT/mm,3.0\n##Known_layers\n#Thickness_T/mm,1.0,0.5\n"
                + "#Cp_T/(J/g*K),0.75,0.5\n#Density_T/(g/cm^3),3.0,8.0\n#Thermal_diffusivity_T/(mm^2/s),20.0,4.0\n", ShortPulseTimes, Flash, t => 0);

            Assert.True(LFAData.ReadData(layers[0], layers[1]) && LFAData_Landenia.ReadData(layers[0], layers[1]));
            // The two classes' physParams differ in type, so dynamic reads the same members from
            // both.
            foreach (dynamic p in new object[] { LFAData.physParams, LFAData_Landenia.physParams })
            {
                Assert.Equal(new[] { 0.5, 0.75, 3.0, 20.0 }, new double[] { p.arrKnownLayers[0].Thickness, p.arrKnownLayers[0].Cp, p.arrKnownLayers[0].Density, p.arrKnownLayers[0].Diffusivity });
                Assert.Equal(new[] { 1.0, 0.5, 6.0 }, new double[] { p.Thickness, p.Cp, p.Density });
            }
            Assert.True(LFAData.ReadData(known[0], known[1]) && LFAData_Landenia.ReadData(known[0], known[1]));
            foreach (dynamic p in new object[] { LFAData.physParams, LFAData_Landenia.physParams })
            {
                Assert.Equal(new[] { 0.5, 0.5, 8.0, 4.0 }, new double[] { p.arrKnownLayers[1].Thickness, p.arrKnownLayers[1].Cp, p.arrKnownLayers[1].Density, p.arrKnownLayers[1].Diffusivity });
                Assert.Equal(1.5, (double)p.Thickness, 6);
            }
        }

        [Theory]
        [InlineData("0", "no marker")]
        [InlineData("1", "no marker")]
        [InlineData("0", "no rows")]
        [InlineData("1", "no rows")]
        [InlineData("0", "a bad row")]
        [InlineData("1", "a bad row")]
        public void DetectorFileWithoutItsMarkerOrWithoutEveryRowIsNotRead(string family, string fault)
        {
            string[] files = Files(SingleLayer, ShortPulseTimes, Flash, t => Parker(10, 1, t));
            string text = File.ReadAllText(files[1]);
            // The three faults: remove the marker line, cut the text off at the first row
            // (−10.000), or make the value at 50.000 ms unparsable.
            File.WriteAllText(files[1], fault == "no marker" ? text.Replace("##Detector_data\n", "")
                : fault == "no rows" ? text.Remove(text.IndexOf("-10.000")) : text.Replace("\n50.000,", "\n50.000,x"));
            string[] output = null;

            Assert.Contains("Error: Could not read Data!", Printed(() => output = Run(family, "0", "0", "0", files)));
            Assert.Null(output);
        }

        [Fact]
        public void WrongArgumentCountPrintsTheManual()
        {
            // Record.Exception swallows that failure, so only the printed text is checked.
            Assert.Contains("7 arguments needed.", Printed(() => Record.Exception(() => Start())));   // then waits for a key, which fails on redirected input
        }
    }
}
