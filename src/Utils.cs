/*
 * Holds residue and particle masses, the ppm arithmetic used by both recalibration classes, a
 * score filter for PSMs and a least-squares polynomial fit. PolynomialRegression stores its inputs
 * and order in static fields and builds each design-matrix row through VandermondeRow, which reads
 * that stored order, so rows are valid only within a call that has just set it. The masses are
 * mutable public static fields, so changing one alters every later ion and m/z calculation.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra;


namespace RecalibrationLibrary
{
    public class Utils
    {
        //fix masses
	    //those dould be added to a separate file in order to read in masses from parameter files
	    //masses are taken from http://education.expasy.org/student_projects/pspt/Mass_spectrometry/masses.htm
	    public static double Neutron = 1.0033548;
	    public static double Proton = 1.007276;
	    public static double Electron = 0.000549;
            /// <summary>
            /// Residue masses are added once per character by getAAMass; Ile and Leu share one
            /// value.
            /// </summary>
            public static double Ala  = 71.037114;
	    public static double Arg  = 156.101111;
            public static double Asn  = 114.042927;
	    public static double Asp  = 115.026943;
	    public static double Cys  = 103.009185;
	    public static double Glu  = 129.042593;
	    public static double Gln  = 128.058578;
	    public static double Gly  = 57.021464;
	    public static double His  = 137.058912;
	    public static double Ile  = 113.084064;
            public static double Leu  = 113.084064;
	    public static double Lys  = 128.094963;
	    public static double Met  = 131.040485;
	    public static double Phe  = 147.068414;
	    public static double Pro  = 97.052764;
	    public static double Ser  = 87.032028;
	    public static double Thr  = 101.047679;
	    public static double Trp  = 186.079313;
	    public static double Tyr  = 163.063329;
	    public static double Val  = 99.068414;
	    /// <summary>
	    /// NTerm and CTerm enter only the y-ion base in MS2Recalibration.
	    /// </summary>
	    public static double NTerm=  1.007825;
	    public static double CTerm = 17.00274;
        
        // returns the mass of the provided amino acid or -1 if the
		// character is not a known amino acid
		public static double getAAMass(char c)
		{

			// Only uppercase one-letter codes match; a lowercase or any other character gives −1.
			switch (c)
			{
				case 'A':
					return Ala;
				case 'R':
					return Arg;
				case 'N':
					return Asn;
				case 'D':
					return Asp;
				case 'C':
					return Cys;
				case 'E':
					return Glu;
				case 'Q':
					return Gln;
				case 'G':
					return Gly;
				case 'H':
					return His;
				case 'I':
					return Ile;
				case 'L':
					return Leu;
				case 'K':
					return Lys;
				case 'M':
					return Met;
				case 'F':
					return Phe;
				case 'P':
					return Pro;
				case 'S':
					return Ser;
				case 'T':
					return Thr;
				case 'W':
					return Trp;
				case 'Y':
					return Tyr;
				case 'V':
					return Val;
			}
			return -1;
		}

        // calculates the relative difference of mass 1 and mass 2 in ppm
        public static double getDifferenceInPPM(double mass1, double mass2)
        {
            // Relative to mass2: 500.001 against 500 gives +2 ppm.
            return ((mass1 - mass2) / mass2) * 1000000.0;
        }

        // returns the lower value m' of a given mass m where getCoveredPPM(m,m') = relMass
        // i.e. adjusts the provided mass by a certain ppm to calculate the lowest possible mass
        // which is covered by the adjusted mass
        public static double getLowerMassValueForPPM(double mass, double ppm)
        {
            // Mass 1000 with 5 ppm gives 999.995; a negative ppm moves the mass up instead.
            return mass - ((ppm / 1000000.0) * mass);
        }

        // returns the upper value m' of a given mass m where getCoveredPPM(m,m') = relMass
        // i.e. adjusts the provided mass by a certain ppm to calculate the highest possible mass
        // which is covered by the adjusted mass
        public static double getUpperMassValueForPPM(double mass, double ppm)
        {
            // Mirror of the lower bound: mass 1000 with 5 ppm gives 1000.005.
            return mass + ((ppm / 1000000.0) * mass);
        }

        //find psms that are in the confidencelevel above 0.95
        public static List<PSM> findConfidentPSMs(List<PSM> psms)
        {
            // Computes the mean and the population standard deviation of the scores, counting any
            // infinite score as 400, and keeps PSMs at or above mean + 1.645·sd.
            double sum = 0;
            double variance = 0;
            for (int i = 0; i < psms.Count; i++)
            {
                if (double.IsInfinity(psms[i].Score))
                {
                    sum += 400;
                }
                else
                {
                    sum += psms[i].Score;
                }
            }
            // An empty list divides by zero here, giving NaN, and the method returns an empty
            // list.
            sum /= psms.Count;

            for (int i = 0; i < psms.Count; i++)
            {
                if (double.IsInfinity(psms[i].Score))
                {
                    variance += Math.Pow(400 - sum, 2);
                }
                else
                {
                    variance += Math.Pow(psms[i].Score - sum, 2);
                }
            }
            variance /= psms.Count;
            variance = Math.Sqrt(variance);

            //critical value for 0.95 confidence interval of a single tail (Z-test)
            double z_Value = sum + 1.645 * variance;

            List<PSM> goodPsms = new List<PSM>(psms.Count);
            for (int i = 0; i < psms.Count; i++)
            {
                // The real score is compared, so +∞ passes and −∞ fails whenever the other scores
                // are finite, though both counted as 400 above; scores 10, 20, 30 give mean 20, sd
                // ≈ 8.16, threshold ≈ 33.4, and none pass.
                if (psms[i].Score >= z_Value)
                {
                    goodPsms.Add(psms[i]);
                }
            }

            return goodPsms;
        }


        //least squares polynomial regression
        public static Vector PolynomialRegression(Vector x_data, Vector y_data, int _order)
        {
            if (x_data.Length != y_data.Length)
            {
                throw new System.IndexOutOfRangeException();
            }
            // Stored statically so that VandermondeRow can read the order.
            xData = x_data;
            yData = y_data;
            order = _order;

            int numOfObservations = x_data.Length;


            //1. Create X matrix
            Matrix X = new Matrix(numOfObservations, order + 1);
            // Row i is [1, x, x², …, x^order]: x = 2 with order 2 gives [1, 2, 4], so coefficient
            // k multiplies x^k.
            for (int i = 0; i < numOfObservations; i++)
            {
                X.SetRowVector(VandermondeRow(xData[i]), i);
            }

            //2. Transpose X
            Matrix XT = Matrix.Transpose(X);

            //3. Create a matrix of the Y values
            Matrix Y = new Matrix((double[])y_data, numOfObservations);

            //4. solve for a (a= (Xt.X)^-1.Xt.Y)
            Vector result = (XT * X).Solve(XT * Y).GetColumnVector(0);

            // Solves the normal equations XᵀX·a = XᵀY; result[k] is the coefficient of x^k, lowest
            // degree first, as the recalibration loops evaluate it. Fewer than order + 1 distinct
            // x values leave XᵀX singular.
            return result;

        }

        private static Vector xData;
        private static Vector yData;
        private static int order;

        private static Vector VandermondeRow(double x)
        {
            double[] ret = new double[order + 1];
            for (int k = 0; k <= order; k++)
            {
                ret[k] = Math.Pow(x, k);
            }
            return new Vector(ret);
        }
    }
}
