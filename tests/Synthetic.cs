using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using CalcDiffusNoGui;

namespace CalcDiffusNoGui.Tests
{
    /// <summary>Data made by the tests themselves, and a run of the program as a user starts it.</summary>
    static class Synthetic
    {
        public const string SingleLayer = "#Thickness_RT/mm,1.0\n#Cp_T/(J/g*K),0.9\n#Density_T/(g/cm^3),2.7\n";
        public static readonly double[] DetectorTimes = Enumerable.Range(0, 441).Select(i => -10 + 0.25 * i).ToArray();
        public static readonly double[] ShortPulseTimes = Enumerable.Range(0, 61).Select(i => -0.2 + 0.02 * i).ToArray();

        public static double Flash(double t)
        {
            return Math.Abs(t) < 1e-6 ? 1 : 0;
        }

        /// <summary>Parker's adiabatic rear-face curve of a single layer (a mm2/s, L mm, t ms); with sign 1 the
        /// front-face curve.</summary>
        public static double Parker(double a, double L, double t, double sign = -1)
        {
            return t <= 0 ? 0 : 1 + 2 * Enumerable.Range(1, 100).Sum(n => Math.Pow(sign, n) * Math.Exp(-n * n * Math.PI * Math.PI * a * t / 1000 / (L * L)));
        }

        /// <summary>Rear-face curve of layers in series after a flash at t = 0, no losses, by explicit finite
        /// volumes; rc (mm2 K/W) between the first two layers; rhoCp in J/(cm3 K).</summary>
        public static Func<double, double> Layered(double[] L, double[] a, double[] rhoCp, double rc)
        {
            const int perLayer = 40;
            int n = L.Length * perLayer;
            double[] cap = Enumerable.Range(0, n).Select(i => rhoCp[i / perLayer] / 1000 * L[i / perLayer] / perLayer).ToArray();
            Func<int, double> half = i => L[i / perLayer] / perLayer / 2 / (a[i / perLayer] * rhoCp[i / perLayer] / 1000);
            double[] g = Enumerable.Range(0, n - 1).Select(i => 1 / (half(i) + half(i + 1) + (i == perLayer - 1 ? rc : 0))).ToArray();
            double dt = 0.4 * Enumerable.Range(0, n).Min(i => cap[i] / ((i > 0 ? g[i - 1] : 0) + (i < n - 1 ? g[i] : 0)));
            var T = new double[n];
            T[0] = 1 / cap[0];
            return Sampled(dt * 1000, () =>
            {
                double[] flow = Enumerable.Range(0, n - 1).Select(i => g[i] * (T[i] - T[i + 1]) * dt).ToArray();
                for (int i = 0; i < n - 1; i++)
                {
                    T[i] -= flow[i] / cap[i];
                    T[i + 1] += flow[i] / cap[i + 1];
                }
                return T[n - 1];
            });
        }

        /// <summary>Rear-face curve of a disc (R 5 mm, L 1 mm, a 10 mm2/s, insulated) heated at the front inside
        /// radius 1.5 mm and viewed on the ring 2.5 to 3.5 mm, by explicit axisymmetric finite volumes.</summary>
        public static Func<double, double> InPlane()
        {
            const int nr = 100, nz = 20;
            double a = 10, dr = 0.05, dz = 0.05, dt = 0.2 * dz * dz / a;
            var T = new double[nz, nr];
            var next = new double[nz, nr];
            for (int i = 0; i < 30; i++)
                T[0, i] = 1;
            return Sampled(dt * 1000, () =>
            {
                for (int z = 0; z < nz; z++)
                    for (int i = 0; i < nr; i++)
                    {
                        double c = T[z, i], axial = (z > 0 ? T[z - 1, i] : c) - 2 * c + (z < nz - 1 ? T[z + 1, i] : c);
                        double outward = i < nr - 1 ? (T[z, i + 1] - c) * (i + 1) : 0, inward = i > 0 ? (c - T[z, i - 1]) * i : 0;
                        next[z, i] = c + a * dt * (axial / (dz * dz) + (outward - inward) / ((i + 0.5) * dr * dr));
                    }
                Array.Copy(next, T, T.Length);
                double sum = 0, weight = 0;
                for (int i = 50; i < 70; i++)
                {
                    sum += T[nz - 1, i] * (i + 0.5);
                    weight += i + 0.5;
                }
                return sum / weight;
            });
        }

        static Func<double, double> Sampled(double dtMs, Func<double> step)
        {
            var rear = new List<double> { 0 };
            for (double t = 0; t < 102; t += dtMs)
                rear.Add(step());
            return t =>
            {
                if (t <= 0)
                    return 0;
                int k = (int)(t / dtMs);
                return rear[k] + (rear[k + 1] - rear[k]) * (t / dtMs - k);
            };
        }

        /// <summary>Writes the pulse and the detector file and returns their paths and the output path.</summary>
        public static string[] Files(string header, double[] pulseTimes, Func<double, double> pulse, Func<double, double> detector)
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            Func<IEnumerable<double>, Func<double, double>, string> rows = (times, f) =>
                string.Join("\n", times.Select(t => string.Format(CultureInfo.InvariantCulture, "{0:F3},{1:F7}", t, f(t)))) + "\n";
            string[] paths = { Path.Combine(dir, "pulse.csv"), Path.Combine(dir, "detector.csv"), Path.Combine(dir, "out.csv") };
            File.WriteAllText(paths[0], "#Material,Test\n#Shot,1\n#Diameter/mm,10.0\n#Spotsize,8.0\n#D0/mm,3.0\n#D1/mm,5.0\n#D2/mm,7.0\n"
                + header + "##Laser_pulse_data\n#Time/ms,#Pulse/V\n" + rows(pulseTimes, pulse));
            File.WriteAllText(paths[1], "##Detector_data\n#Time/ms,#Detector/V\n" + rows(DetectorTimes, detector));
            return paths;
        }

        /// <summary>Runs Main as a fresh process would (no earlier fit) and returns the output file's lines, or
        /// null when none was written.</summary>
        public static string[] Run(string family, string model, string pulseCorrection, string baseline, string[] files)
        {
            LFAData.responseFit = null;
            LFAData_Landenia.responseFit = null;
            Environment.ExitCode = 0;
            Start(family, model, pulseCorrection, baseline, files[0], files[1], files[2]);
            return File.Exists(files[2]) ? File.ReadAllLines(files[2]) : null;
        }

        public static void Start(params string[] args)
        {
            typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
        }

        /// <summary>What the action prints to the console.</summary>
        public static string Printed(Action action)
        {
            var console = new StringWriter();
            Console.SetOut(console);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
            }
            return console.ToString();
        }

        public static double Diffusivity(string[] output)
        {
            return double.Parse(output[6].Split(',')[2], CultureInfo.InvariantCulture);
        }
    }
}
