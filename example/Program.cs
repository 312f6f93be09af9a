/*
 * Uses the library as a caller would, on data it makes itself: PSMs whose precursor m/z carry a
 * known ppm error are recalibrated by MS1Recalibration, then one fragment spectrum by its
 * peptide's b/y ions and one by reporter ions. Prints the values before and after.
 */
using System;
using System.Collections.Generic;

using RecalibrationLibrary;

namespace RecalibrationExample
{
    public class Program
    {
        public static void Main()
        {
            // MS1: every precursor m/z reads 3 ppm + 0.002 ppm per m/z too high
            List<PSM> psms = new List<PSM>();
            for (int i = 0; i < 5; i++)
            {
                PSM psm = new PSM(i, 0, 2, "PEPTIDEK", 800 + 300 * i, 50);
                psm.PrecursorMZ = Utils.getUpperMassValueForPPM(psm.TheoreticalPrecursorMZ, 3 + 0.002 * psm.TheoreticalPrecursorMZ);
                psms.Add(psm);
            }
            Console.WriteLine("MS1 precursor m/z: theoretical, before, after");
            List<double> before = psms.ConvertAll(psm => psm.PrecursorMZ);
            MS1Recalibration.RecalibrateMasses(psms, 1);
            for (int i = 0; i < psms.Count; i++)
            {
                Console.WriteLine("  {0:F6}  {1:F6}  {2:F6}", psms[i].TheoreticalPrecursorMZ, before[i], psms[i].PrecursorMZ);
            }

            // MS2 by sequence: the b/y ions of PEPTK read 0.005 too high, beside one noise peak
            List<Peak> peaks = new List<Peak>();
            foreach (Fragment ion in MS2Recalibration.generateBAndYIonsList("PEPTK"))
            {
                peaks.Add(new Peak(ion.Mass + 0.005, 1000, 1));
            }
            peaks.Add(new Peak(450.5, 10, 1));
            Print("MS2 by the b/y ions of PEPTK, before", peaks);
            MS2Recalibration.PerformLinearRecalibration(peaks, "PEPTK", MS2RecalibrationMethod.CONSTANT_SHIFT_MEDIAN, false);
            Print("MS2 by the b/y ions of PEPTK, after", peaks);

            // MS2 by reporter ions: each reporter peak reads about 0.002 too high
            List<double> reporters = new List<double> { 126.127726, 127.124761, 128.134436, 129.131471 };
            peaks = new List<Peak> { new Peak(100, 5, 1), new Peak(126.1297, 1000, 1), new Peak(127.1268, 800, 1),
                new Peak(127.5, 50, 1), new Peak(128.1364, 900, 1), new Peak(129.1335, 700, 1), new Peak(300, 10, 1) };
            Print("MS2 by reporter ions, before", peaks);
            MS2Recalibration.PerformLinearRecalibration(peaks, reporters, 0.01, true);
            Print("MS2 by reporter ions, after", peaks);
        }

        private static void Print(string title, List<Peak> peaks)
        {
            Console.WriteLine(title + ":");
            Console.WriteLine("  " + string.Join("  ", peaks.ConvertAll(peak => peak.Position.ToString("F6"))));
        }
    }
}
