/*
 * Exercises the MS2 recalibrations. One applies a ppm polynomial to peaks. One finds a peak for
 * each reporter inside an absolute m/z window and shifts the whole spectrum by the median or
 * intensity-weighted mean offset. One matches peaks to a peptide's b/y ions and shifts them or
 * fits a line, by the chosen method. Spectra are built from the library's own fragment list plus
 * known offsets, so each expected shift can be worked out by hand. The last tests pin down that
 * fragment list: its order, labels, residues and singly protonated masses.
 */
using System.Collections.Generic;

using MathNet.Numerics.LinearAlgebra;
using Xunit;

namespace RecalibrationLibrary.Tests
{
    public class MS2RecalibrationTests
    {
        private static readonly List<double> Reporters = new List<double> { 126.127726, 127.124761, 128.134436, 129.131471 };

        // Reporter peaks about 0.002 too high, a decoy at 127.119 inside the second window and two
        // peaks outside every window
        private static List<Peak> ReporterSpectrum()
        {
            // The decoy lies 0.005761 from 127.124761, while 127.1268 lies 0.002039 away. The
            // tests expect 127.1268 to be taken despite the decoy's greater intensity. The peaks
            // at 100 and 300 match no reporter.
            return new List<Peak> { new Peak(100, 5, 1), new Peak(126.1297, 1000, 1), new Peak(127.119, 2000, 1),
                new Peak(127.1268, 800, 1), new Peak(128.1364, 900, 1), new Peak(129.1335, 700, 1), new Peak(300, 10, 1) };
        }

        // One peak per b/y ion of the sequence at its mass plus diffs[i], with intensities[i]; a NaN
        // difference leaves that ion out
        private static List<Peak> FragmentSpectrum(string sequence, double[] diffs, double[] intensities)
        {
            List<Fragment> ions = MS2Recalibration.generateBAndYIonsList(sequence);
            List<Peak> peaks = new List<Peak>();
            // Only as many ions as diffs has entries are used, so a short array covers the first
            // ions of the list and leaves the rest out.
            for (int i = 0; i < diffs.Length; i++)
            {
                if (!double.IsNaN(diffs[i]))
                {
                    peaks.Add(new Peak(ions[i].Mass + diffs[i], intensities[i], 1));
                }
            }
            return peaks;
        }

        private static void AssertShiftedAndSorted(List<double> before, List<Peak> after, double shift)
        {
            // Sorting the expected positions means the recalibrated list must come back ordered by
            // position, whatever order the peaks were built in. Every peak, matched or not, must
            // move down by the same shift.
            before.Sort();
            Assert.Equal(before.Count, after.Count);
            for (int i = 0; i < after.Count; i++)
            {
                Assert.Equal(before[i] - shift, after[i].Position, 6);
            }
        }

        [Fact]
        public void PolynomialRecalibration_MovesEveryPeakByFittedPpm()
        {
            // [−2, 0.008] gives +2 ppm at 500, which moves down, and −1 ppm at 125, which moves up
            List<Peak> peaks = new List<Peak> { new Peak(500, 10, 1), new Peak(125, 10, 1) };

            MS2Recalibration.PerformLinearRecalibration(peaks, (Vector)new double[] { -2, 0.008 });

            Assert.Equal(499.999, peaks[0].Position, 9);
            Assert.Equal(125.000125, peaks[1].Position, 9);
        }

        [Fact]
        public void ReporterRecalibration_ShiftsEveryPeakByMedianOffset()
        {
            List<Peak> peaks = ReporterSpectrum();

            MS2Recalibration.PerformLinearRecalibration(peaks, Reporters, 0.01, true);

            // offsets 0.001974, 0.002039, 0.001964, 0.002029: median 0.0020015
            Assert.Equal(126.1276985, peaks[1].Position, 9);
            // The decoy is shifted like every other peak although it takes no part in the median.
            Assert.Equal(127.1169985, peaks[2].Position, 9);
            Assert.Equal(299.9979985, peaks[6].Position, 9);

            // three reporters take the middle offset, 0.001974
            peaks = ReporterSpectrum();
            MS2Recalibration.PerformLinearRecalibration(peaks, Reporters.GetRange(0, 3), 0.01, true);
            Assert.Equal(99.998026, peaks[0].Position, 9);
        }

        [Fact]
        public void ReporterRecalibration_ShiftsEveryPeakByIntensityWeightedOffset()
        {
            List<Peak> peaks = ReporterSpectrum();

            // With false, the weights are the matched peaks' intensities, 3400 in all; the decoy's
            // 2000 stays out of the sum.
            MS2Recalibration.PerformLinearRecalibration(peaks, Reporters, 0.01, false);

            // offsets weighted by intensities 1000, 800, 900, 700: 0.0019979706
            Assert.Equal(126.1277020294, peaks[1].Position, 9);
            Assert.Equal(299.9980020294, peaks[6].Position, 9);
        }

        [Fact]
        public void ReporterRecalibration_LeavesPeaksWhenReporterIsMissing()
        {
            List<Peak> peaks = ReporterSpectrum();
            // Removing 129.1335 leaves the fourth reporter with no peak in its window.
            peaks.RemoveAt(5);

            MS2Recalibration.PerformLinearRecalibration(peaks, Reporters, 0.01, true);

            // With one reporter unmatched, no peak moves, not even the three that did match.
            Assert.Equal(126.1297, peaks[1].Position);
            Assert.Equal(300, peaks[5].Position);
        }

        [Fact]
        public void PerformLinearRecalibrationTEST_ReturnsMatchingOrNullWhenReporterIsMissing()
        {
            Peak[] matching = MS2Recalibration.PerformLinearRecalibrationTEST(ReporterSpectrum(), Reporters, 0.01);

            Assert.Equal(new[] { 126.1297, 127.1268, 128.1364, 129.1335 }, System.Array.ConvertAll(matching, peak => peak.Position));

            List<Peak> peaks = ReporterSpectrum();
            peaks.RemoveAt(5);
            Assert.Null(MS2Recalibration.PerformLinearRecalibrationTEST(peaks, Reporters, 0.01));
        }

        // PEPTK gives b1, y4, b2, y3, b3, y2, b4, y1; b1, y4 and b2 are matched, with differences
        // +0.002, +0.005, −0.003 and intensities 100, 10000, 100, beside a noise peak at 450.5
        [Theory]
        [InlineData(MS2RecalibrationMethod.CONSTANT_SHIFT_AVERAGE, false, 0.004 / 3)]
        [InlineData(MS2RecalibrationMethod.CONSTANT_SHIFT_AVERAGE, true, 49.9 / 10200)]
        [InlineData(MS2RecalibrationMethod.CONSTANT_SHIFT_MEDIAN, false, 0.002)]
        [InlineData(MS2RecalibrationMethod.CONSTANT_SHIFT_MEDIAN, true, 0.005)]
        [InlineData(MS2RecalibrationMethod.NONE, true, 0)]
        public void SequenceRecalibration_ShiftsEveryPeakBySequenceOffset(MS2RecalibrationMethod method, bool useWeighting, double shift)
        {
            // y4, four residues long, lies above b2, so the peaks start out of position order and
            // the helper's sort checks that recalibration reorders them.
            List<Peak> peaks = FragmentSpectrum("PEPTK", new[] { 0.002, 0.005, -0.003 }, new double[] { 100, 10000, 100 });
            peaks.Add(new Peak(450.5, 10, 1));
            List<double> before = peaks.ConvertAll(peak => peak.Position);

            // Average: (0.002 + 0.005 − 0.003)/3. Weighted by 100, 10000 and 100, it becomes
            // 49.9/10200. The median of three is 0.002, while the weighted median falls on the
            // 10000-intensity 0.005. NONE leaves positions alone but still sorts.
            MS2Recalibration.PerformLinearRecalibration(peaks, "PEPTK", method, useWeighting);

            AssertShiftedAndSorted(before, peaks, shift);
        }

        [Fact]
        public void SequenceRecalibration_LinearRegressionLandsFragmentsOnTheirMasses()
        {
            // differences 0.001 + 0.00001 per m/z of the observed position fit a line exactly
            List<Fragment> ions = MS2Recalibration.generateBAndYIonsList("PEPTK");
            List<Peak> peaks = new List<Peak>();
            foreach (Fragment ion in ions)
            {
                // Dividing by 1 − 0.00001 makes the position p satisfy p − mass = 0.001 +
                // 0.00001·p, so the offset is exactly linear in the observed position.
                peaks.Add(new Peak((ion.Mass + 0.001) / (1 - 0.00001), 1000, 1));
            }
            MS2Recalibration.PerformLinearRecalibration(peaks, "PEPTK", MS2RecalibrationMethod.LINEAR_REGRESSION, false);
            AssertShiftedAndSorted(ions.ConvertAll(ion => ion.Mass), peaks, 0);

            // with weighting, intensity 2 gives no copies, so two outliers 0.01 off the line carry
            // no weight and keep their offset
            peaks = new List<Peak>();
            List<double> expected = new List<double>();
            for (int i = 0; i < ions.Count; i++)
            {
                double outlier = i == 1 ? 0.01 : i == 5 ? -0.01 : 0;
                peaks.Add(new Peak((ions[i].Mass + 0.001) / (1 - 0.00001) + outlier, outlier == 0 ? 1000 : 2, 1));
                expected.Add(ions[i].Mass + outlier);
            }
            MS2Recalibration.PerformLinearRecalibration(peaks, "PEPTK", MS2RecalibrationMethod.LINEAR_REGRESSION, true);
            // The line is fitted from the intensity-1000 peaks and applied to all of them, so each
            // outlier ends at its ion mass plus its own 0.01 or −0.01.
            AssertShiftedAndSorted(expected, peaks, 0);
        }

        [Fact]
        public void SequenceRecalibration_FewerThanTwoMatchesOnlySortsByPosition()
        {
            // Only y4 is placed on an ion, at +0.005. With one match the expected shift is zero
            // although that offset is known, yet the unsorted peaks still come back sorted.
            List<Peak> peaks = FragmentSpectrum("PEPTK", new[] { double.NaN, 0.005 }, new double[] { 0, 1000 });
            peaks.Add(new Peak(98.5, 10, 1));
            peaks.Add(new Peak(300, 500, 1));
            List<double> before = peaks.ConvertAll(peak => peak.Position);

            MS2Recalibration.PerformLinearRecalibration(peaks, "PEPTK", MS2RecalibrationMethod.CONSTANT_SHIFT_AVERAGE, false);

            AssertShiftedAndSorted(before, peaks, 0);
        }

        [Fact]
        public void GenerateBAndYIonsList_GivesLabelsResiduesAndMasses()
        {
            List<Fragment> ions = MS2Recalibration.generateBAndYIonsList("PEK");

            // Ions alternate b and y, with b1 paired with the longest y, so b_i is followed by
            // y_(n−i) and a sequence of n residues gives 2(n−1) entries.
            Assert.Equal(new[] { "b1", "y2", "b2", "y1" }, ions.ConvertAll(ion => ion.IonType));
            Assert.Equal(new[] { "P", "EK", "PE", "K" }, ions.ConvertAll(ion => ion.Sequence));
            Assert.Equal(98.060040, ions[0].Mass, 6);
            Assert.Equal(276.155397, ions[1].Mass, 6);
            Assert.Equal(227.102633, ions[2].Mass, 6);
            Assert.Equal(147.112804, ions[3].Mass, 6);
        }

        [Fact]
        public void GetMassForChargeState_GivesMZOfTheSinglyProtonatedFragment()
        {
            Fragment b2 = MS2Recalibration.generateBAndYIonsList("PEK")[2];

            Assert.Equal(227.102633, b2.getMassForChargeState(1), 6);
            // 114.054955 is (227.102633 + 1.007276)/2. The stored mass already holds one proton,
            // and each further charge adds one before dividing.
            Assert.Equal(114.054955, b2.getMassForChargeState(2), 6);
        }
    }
}
