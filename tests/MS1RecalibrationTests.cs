/*
 * Checks MS1 precursor recalibration in two ways. An order-1 fit over PSMs with a known linear ppm
 * error should return that line and, applied in place, restore each theoretical m/z. Fixed
 * coefficients applied to PrecursorInfo entries and to PSMs should move each m/z down by the ppm
 * the line gives at that m/z. Both PSM-based tests draw their data from one helper, so the error
 * model is defined once.
 */
using System.Collections.Generic;

using MathNet.Numerics.LinearAlgebra;
using Xunit;

namespace RecalibrationLibrary.Tests
{
    public class MS1RecalibrationTests
    {
        // PSMs whose precursor m/z read 3 ppm + 0.002 ppm per m/z too high
        private static List<PSM> PsmsWithLinearError()
        {
            List<PSM> psms = new List<PSM>();
            for (int i = 0; i < 5; i++)
            {
                PSM psm = new PSM(i, 0, 2, "PEPTIDEK", 800 + 300 * i, 50);
                // The error grows with m/z. At the lowest theoretical m/z, 401.007276, it is about
                // 3.802 ppm; at the highest, 1001.007276, about 5.002 ppm.
                psm.PrecursorMZ = Utils.getUpperMassValueForPPM(psm.TheoreticalPrecursorMZ, 3 + 0.002 * psm.TheoreticalPrecursorMZ);
                psms.Add(psm);
            }
            return psms;
        }

        [Fact]
        public void RecalibrateMasses_BringsPrecursorsBackToTheoreticalMZ()
        {
            List<PSM> psms = PsmsWithLinearError();

            List<PSM> result = MS1Recalibration.RecalibrateMasses(psms, 1);

            // The list is corrected in place and handed back, not copied.
            Assert.Same(psms, result);
            foreach (PSM psm in psms)
            {
                Assert.Equal(psm.TheoreticalPrecursorMZ, psm.PrecursorMZ, 5);
            }
        }

        [Fact]
        public void CalculateLinearRegressionFunction_ReturnsLineLowestDegreeFirst()
        {
            double[] coeff = MS1Recalibration.CalculateLinearRegressionFunction(PsmsWithLinearError(), 1);

            Assert.Equal(2, coeff.Length);
            Assert.Equal(3, coeff[0], 3);
            Assert.Equal(0.002, coeff[1], 6);
        }

        [Fact]
        public void PerformLinearRecalibration_MovesPrecursorsAndPsmsByFittedPpm()
        {
            // [−2, 0.004] gives +2 ppm at 1000, which moves down, and −1 ppm at 250, which moves up
            Vector coeff = (Vector)new double[] { -2, 0.004 };
            List<PrecursorInfo> spectra = new List<PrecursorInfo> { new PrecursorInfo(1, 1000, 2), new PrecursorInfo(2, 250, 2) };
            MS1Recalibration.PerformLinearRecalibration(spectra, coeff);
            Assert.Equal(999.998, spectra[0].PrecursorMZ, 9);
            Assert.Equal(250.00025, spectra[1].PrecursorMZ, 9);

            // The expected 999.998 is exactly +2 ppm off the observed 1000. Taking the line at the
            // theoretical 1000.007276 would miss at 9 places, so the move is computed from
            // PrecursorMZ.
            PSM psm = new PSM(3, 1000, 2, "PEPTIDEK", 1998, 50);
            List<PSM> psms = MS1Recalibration.PerformLinearRecalibration(new List<PSM> { psm }, coeff);
            Assert.Same(psm, psms[0]);
            Assert.Equal(999.998, psm.PrecursorMZ, 9);
        }
    }
}
