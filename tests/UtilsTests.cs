/*
 * Checks the shared helpers one by one: the score cut that picks confident PSMs, polynomial least
 * squares, the ppm conversions, the residue-mass lookup and PSM construction.
 */
using System;
using System.Collections.Generic;

using MathNet.Numerics.LinearAlgebra;
using Xunit;

namespace RecalibrationLibrary.Tests
{
    public class UtilsTests
    {
        private static List<PSM> PsmsWithScores(params double[] scores)
        {
            // The PSMs differ only in score, so only the score decides the cut.
            return new List<double>(scores).ConvertAll(score => new PSM(0, 500, 2, "PEPTIDEK", 998, score));
        }

        [Fact]
        public void FindConfidentPSMs_KeepsScoresAtLeastMeanPlus1645Sd()
        {
            // nine zeros and 100: mean 10, sd 30, threshold 59.35
            List<PSM> psms = PsmsWithScores(0, 0, 0, 0, 0, 0, 0, 0, 0, 100);
            Assert.Equal(new[] { psms[9] }, Utils.findConfidentPSMs(psms));

            // +∞ counts as 400 (mean 40, sd 120, threshold 237.4) and passes on its real score
            psms = PsmsWithScores(0, 0, 0, 0, 0, 0, 0, 0, 0, double.PositiveInfinity);
            Assert.Equal(new[] { psms[9] }, Utils.findConfidentPSMs(psms));

            // The mean is 20, so 30 would pass only with a standard deviation below about 6.1. The
            // spread of 10, 20, 30 is larger, so nothing is kept.
            Assert.Empty(Utils.findConfidentPSMs(PsmsWithScores(10, 20, 30)));
        }

        [Fact]
        public void PolynomialRegression_FitsCoefficientsLowestDegreeFirst()
        {
            // y = 1 + 2x + 3x²
            Vector coeff = Utils.PolynomialRegression(new Vector(new double[] { 1, 2, 3, 4 }), new Vector(new double[] { 6, 17, 34, 57 }), 2);

            // Four points and degree 2 give three coefficients, and since the points lie on the
            // curve the fit is exact to 9 places.
            Assert.Equal(3, coeff.Length);
            Assert.Equal(1, coeff[0], 9);
            Assert.Equal(2, coeff[1], 9);
            Assert.Equal(3, coeff[2], 9);
        }

        [Fact]
        public void PolynomialRegression_ThrowsOnVectorsOfDifferentLength()
        {
            // The mismatch is expected to surface as IndexOutOfRangeException, so callers must
            // match the lengths themselves.
            Assert.Throws<IndexOutOfRangeException>(() => Utils.PolynomialRegression(new Vector(3), new Vector(2), 1));
        }

        [Fact]
        public void PpmHelpers_AreRelativeToTheSecondMassAndMirrorEachOther()
        {
            // (500.001 − 500)/500 × 10^6 = 2, so the second argument is the reference. The bounds
            // scale the first argument by 1 ∓ 5 × 10^−6.
            Assert.Equal(2, Utils.getDifferenceInPPM(500.001, 500), 9);
            Assert.Equal(999.995, Utils.getLowerMassValueForPPM(1000, 5), 9);
            Assert.Equal(1000.005, Utils.getUpperMassValueForPPM(1000, 5), 9);
        }

        [Fact]
        public void GetAAMass_KnowsUppercaseCodesOnly()
        {
            Assert.Equal(128.094963, Utils.getAAMass('K'));
            // Unknown characters, lowercase included, give −1 rather than an exception, so callers
            // must check for it.
            Assert.Equal(-1, Utils.getAAMass('k'));
            Assert.Equal(-1, Utils.getAAMass('X'));
        }

        [Fact]
        public void PSM_TheoreticalMZAddsOneProtonPerCharge()
        {
            PSM psm = new PSM(0, 500, 2, "PEPTIDEK", 1000, 10);
            // (1000 + 2 × 1.007276)/2 = 501.007276: the mass plus one proton per charge, divided
            // by the charge.
            Assert.Equal(501.007276, psm.TheoreticalPrecursorMZ, 9);
            // a copy keeps the peptide and its theoretical m/z
            PSM copy = new PSM(psm);
            Assert.Equal("PEPTIDEK", copy.Sequence);
            Assert.Equal(501.007276, copy.TheoreticalPrecursorMZ, 9);
        }
    }
}
