/*
 * Corrects precursor m/z values by fitting each PSM's ppm error (observed versus theoretical m/z)
 * as a polynomial in observed m/z, then moving every precursor by the fitted ppm at its own
 * position. RecalibrateMasses runs the fit and then the correction over the same PSMs. The
 * correction changes the objects passed in and returns the same list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra;

namespace RecalibrationLibrary
{
    public class MS1Recalibration
    {
        public static List<PSM> RecalibrateMasses(List<PSM> psms, int degreeOfPolynomial)
        {
            // Coefficients come back lowest degree first, the order both correction loops expect.
            double[] coeff = CalculateLinearRegressionFunction(psms, degreeOfPolynomial);
            return PerformLinearRecalibration(psms, (Vector)coeff);
        }

        public static double[] CalculateLinearRegressionFunction(List<PSM> psms, int degreeOfPolynomial)
        {
	        //calculation of regression curve for PPM error distribution
	        Vector xVal = new Vector(psms.Count);
	        Vector yVal = new Vector(psms.Count);
            for (int i=0; i<psms.Count; i++)
	        {
		        xVal[i]= psms[i].PrecursorMZ;
                // y is the ppm error of observed against theoretical m/z, so the fitted curve
                // predicts ppm error from observed m/z.
                yVal[i] = Utils.getDifferenceInPPM(xVal[i], psms[i].TheoreticalPrecursorMZ);
	        }
            Vector coeff = Utils.PolynomialRegression(xVal, yVal, degreeOfPolynomial);
	        return (double[]) coeff;
        }


        public static List<PSM> PerformLinearRecalibration(List<PSM> psms, Vector coeff)

        {
	        // The list holds the same PSM objects, so the corrected values land on them directly.
	        List<PrecursorInfo> spectra = new List<PrecursorInfo>(psms.Count);
	        for (int i=0; i<psms.Count; i++)
	        {
		        spectra.Add(psms[i]);
	        }
	        //perform linear recalibration
	        spectra = PerformLinearRecalibration(spectra, coeff);
	        for (int i=0; i<spectra.Count; i++)
	        {
		        psms[i].PrecursorMZ = spectra[i].PrecursorMZ;
	        }
	        return psms;
        }

        public static List<PrecursorInfo> PerformLinearRecalibration(List<PrecursorInfo> spectra, Vector coeff)
        {
            for (int i = 0; i < spectra.Count; i++)
            {
                double actualpos = spectra[i].PrecursorMZ;
                double factor = 0;
                //calculate the factor the precursor should be adjusted by
                for (int j = 0; j < coeff.Length; j++)
                {
                    factor += (coeff[j] * Math.Pow(actualpos, j));
                }
                // Both branches compute m·(1 − factor/1e6): coefficients [2, 0.001] at 1000 give 3
                // ppm, so 1000 becomes 999.997.
                double recalMass = Utils.getLowerMassValueForPPM(actualpos, factor);
                if (factor < 0)
                {
                    recalMass = Utils.getUpperMassValueForPPM(actualpos, -factor);
                }
                spectra[i].PrecursorMZ = recalMass;

            }
            return spectra;
        }

    }
}
