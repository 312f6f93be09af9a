/*
 * Recalibrates fragment spectra in place, in one of three ways. A polynomial given as coefficients
 * can be applied as a ppm correction to every peak. A set of reporter-ion masses can be matched
 * against the low-mass peaks by trying every ordered combination of candidates (findBestMatching
 * scored by getDistanceSumForMatching), and the resulting offsets used as one constant shift. A
 * peptide sequence can be turned into theoretical b- and y-ions (generateBAndYIonsList), matched
 * to the most intense peaks, and the differences turned into an average, median or regression
 * correction. The list-returning variants change the Peak objects they are given and return the
 * same list. The static tolerance, MAX_LEVEL and degreeOfRegression are read only by the
 * sequence-based path.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra;

namespace RecalibrationLibrary
{
    // Defines the recalibration method used in the recalibration process.
    // CONSTANT_SHIFT_AVERAGE adjusts all peaks by a constant shift which is
    // equal to the average of the distance of all peaks.
    // CONSTANT_SHIFT_MEDIAN adjusts all peaks by a constant shift which is
    // equal to the median of the distance of all peaks.
    // LINEAR_REGRESSION performs a polynomial regression of all peaks.
    // NONE refrains from adjusting peaks.
    public enum MS2RecalibrationMethod { CONSTANT_SHIFT_AVERAGE, CONSTANT_SHIFT_MEDIAN, LINEAR_REGRESSION, NONE };

    public class MS2Recalibration
    {
        // The number of higher-intensity peaks that are considered in the
        // recalibration process
        private static int MAX_LEVEL = 2;
        // tolerance with which peaks are matched to fragments
        private static double tolerance = 0.015;
        // Specifies  the degree of regression for the regression-based
        // recalibration method
        private static int degreeOfRegression = 1;

        // Performs a linear recalibration using the provided list of
        // coefficients for a polynomial function.
        public static List<Peak> PerformLinearRecalibration(List<Peak> peaks, Vector coeff)
        {
            // iterate over all peaks and adjust their mass using the
            // coefficients provided
            for (int i = 0; i < peaks.Count; i++)
            {
                // The polynomial is evaluated at the peak's own position, coefficient j times
                // position to the power j, and the result is read as a ppm error.
                double actualpos = peaks[i].Position;
                // Both branches below come to position·(1 − factor/1e6): position 500 with factor
                // 4 gives 499.998, and factor −4 gives 500.002; a factor of exactly 0 takes the
                // upper branch and leaves the position unchanged.
                double factor = 0;
                // calculate polynomial
                for (int j = 0; j < coeff.Length; j++)
                {
                    factor += coeff[j] * Math.Pow(actualpos, j);
                }
                // adjust the actual peaks position considering the factor
                // calculated 
                double recalPos = factor > 0 ? Utils.getLowerMassValueForPPM(actualpos, factor) : Utils.getUpperMassValueForPPM(actualpos, -factor);
                //assing new mass to peak
                peaks[i].Position = recalPos;
            }
            // return adjusted peakspectra
            return peaks;
        }

        /// <summary>
        /// Performs a reporter-ion based recalibration
        /// </summary>
        public static List<Peak> PerformLinearRecalibration(List<Peak> peaks, List<double> reporterIonMasses, double tolerance, Boolean median)
        {
            //get reporter ion candidates within the range
            List<Peak> reporterIonCandidates = new List<Peak>();
            // found[j] records that at least one peak fell inside reporter j's window; min and max
            // assume reporterIonMasses is non-empty and sorted ascending, so its first and last
            // entries bound every window.
            bool[] found = new bool[reporterIonMasses.Count];
            double min = reporterIonMasses[0] - tolerance;
            double max = reporterIonMasses[reporterIonMasses.Count - 1] + tolerance;

            // The break at max assumes peaks are sorted by ascending position; peaks below min are
            // skipped without stopping the scan.
            for (int i = 0; i < peaks.Count; i++)
            {
                //check on lower mass cutoff
                if (peaks[i].Position >= min)
                {
                    //break as soon as we reach the max mass value
                    if (peaks[i].Position > max)
                    {
                        break;
                    }
                    //if the current peak is in range add it as candidateas soon as we
                    //find a value that is in range, add it
                    for (int j = 0; j < reporterIonMasses.Count; j++)
                    {
                        // Windows are checked in list order and the loop stops at the first hit,
                        // so a peak lying in two overlapping windows marks only the lower-index
                        // reporter.
                        if (reporterIonMasses[j] - tolerance <= peaks[i].Position &&
                            reporterIonMasses[j] + tolerance >= peaks[i].Position)
                        {
                            if (!reporterIonCandidates.Contains(peaks[i]))
                            {
                                reporterIonCandidates.Add(peaks[i]);
                            }

                            found[j] = true;
                            break;
                        }
                    }
                }

            }

            //return peaks if we haven't observed all reporter ions
            if (found.Contains(false))
            {
                // If any reporter has no peak in its window, no shift is applied and the peaks
                // come back unchanged.
                return peaks;
            }

            // Gaps between consecutive theoretical reporters, e.g. masses 126.1, 127.1 and 128.1
            // give [1.0, 1.0]; candidate combinations are scored against these gaps.
            List<double> theoreticalReporterDistances = new List<double>(reporterIonMasses.Count - 1);
            //generate distance list of the theoretical reporter ions
            for (int i = 0; i < reporterIonMasses.Count - 1; i++)
            {
                theoreticalReporterDistances.Add(reporterIonMasses[i + 1] - reporterIonMasses[i]);
            }

            //perform weighted correction of observed peaks
            Peak[] matching = new Peak[reporterIonMasses.Count];
            //initialize matching with maximum distance peaks
            for (int i = 0; i < reporterIonMasses.Count; i++)
            {
                // Alternating −∞ and +∞ positions make every gap in this seed infinite, so its
                // distance sum is +∞ and the first complete candidate combination tried replaces
                // it.
                matching[i] = new Peak(i % 2 == 0 ? double.NegativeInfinity : double.PositiveInfinity);
            }
            // Search starts at slot 0 with the first candidate; the result holds a copy of one
            // chosen candidate per reporter, in candidate-list order.
            matching = findBestMatching(theoreticalReporterDistances, reporterIonCandidates, matching, new Peak[reporterIonMasses.Count], 0, 0);

            double shift = 0;
            double[] offsets = new double[matching.Length];
            //calculate the offset of the matched peaks to the expected values
            for (int i = 0; i < matching.Length; i++)
            {
                // Offset is observed minus expected, so a positive shift means peaks read too high
                // and subtracting it below moves them down.
                offsets[i] = matching[i].Position - reporterIonMasses[i];
            }
            // Median path: sorted offsets [−0.001, 0.001, 0.002, 0.003] give (0.001 + 0.002) / 2 =
            // 0.0015; an odd count takes the middle value.
            if (median)
            {
                //sort in ascending order
                Array.Sort(offsets);
                //depending on odd or even length use midpoint or average of midpoints

                if (offsets.Length % 2 == 1)
                {
                    shift = offsets[(offsets.Length / 2)];
                }
                else
                {
                    shift = (offsets[(offsets.Length / 2) - 1] + offsets[(offsets.Length / 2)]) / 2;
                }
            }
            else
            {
                double totalIntensityVal = 0;
                //calculate intensity-weighted average offset
                for (int i = 0; i < offsets.Length; i++)
                {
                    shift += offsets[i] * matching[i].Intensity;
                    totalIntensityVal += matching[i].Intensity;
                }
                shift /= totalIntensityVal;
            }

            //shift peak positions
            for (int i = 0; i < peaks.Count; i++)
            {
                // The same shift is subtracted from every peak in the spectrum, not only from the
                // reporter peaks.
                peaks[i].Position -= shift;
            }

            return peaks;
        }

        /// <summary>
        /// Runs the same candidate collection and search as the reporter-ion overload, but returns
        /// the chosen matching itself instead of shifting peaks, or null when some reporter has no
        /// peak in its window.
        /// </summary>
        public static Peak[] PerformLinearRecalibrationTEST(List<Peak> peaks, List<double> reporterIonMasses, double tolerance)
        {
            //get reporter ion candidates within the range
            List<Peak> reporterIonCandidates = new List<Peak>();
            bool[] found = new bool[reporterIonMasses.Count];
            double min = reporterIonMasses[0] - tolerance;
            double max = reporterIonMasses[reporterIonMasses.Count - 1] + tolerance;

            for (int i = 0; i < peaks.Count; i++)
            {
                //check on lower mass cutoff
                if (peaks[i].Position >= min)
                {
                    //break as soon as we reach the max mass value
                    if (peaks[i].Position > max)
                    {
                        break;
                    }
                    //if the current peak is in range add it as candidateas soon as we
                    //find a value that is in range, add it
                    for (int j = 0; j < reporterIonMasses.Count; j++)
                    {
                        if (reporterIonMasses[j] - tolerance <= peaks[i].Position &&
                            reporterIonMasses[j] + tolerance >= peaks[i].Position)
                        {
                            if (!reporterIonCandidates.Contains(peaks[i]))
                            {
                                reporterIonCandidates.Add(peaks[i]);
                            }

                            found[j] = true;
                            break;
                        }
                    }
                }

            }

            //return null if we haven't observed all reporter ions
            if (found.Contains(false))
            {
                return null;
            }

            List<double> theoreticalReporterDistances = new List<double>(reporterIonMasses.Count - 1);
            //generate distance list of the theoretical reporter ions
            for (int i = 0; i < reporterIonMasses.Count - 1; i++)
            {
                theoreticalReporterDistances.Add(reporterIonMasses[i + 1] - reporterIonMasses[i]);
            }

            //perform weighted correction of observed peaks
            Peak[] matching = new Peak[reporterIonMasses.Count];
            //initialize matching with maximum distance peaks
            for (int i = 0; i < reporterIonMasses.Count; i++)
            {
                matching[i] = new Peak(i % 2 == 0 ? double.NegativeInfinity : double.PositiveInfinity);
            }
            matching = findBestMatching(theoreticalReporterDistances, reporterIonCandidates, matching, new Peak[reporterIonMasses.Count], 0, 0);

            //calcuate distances in observed matching
            double[] observedReporterDistances = new double[matching.Length - 1];

            //calculate the distance between each reporter-ion peak observed
            for (int i = 0; i < matching.Length - 1; i++)
            {
                observedReporterDistances[i] = matching[i + 1].Position - matching[i].Position;
            }

            //calculate the factor that should be applied on the peaks to get an optimal
            //alignment to the ideal reporter-ion distances
            double factor = 0;
            if (observedReporterDistances.Length % 2 == 1)
            {
                factor = observedReporterDistances[(observedReporterDistances.Length / 2)];
            }
            else
            {
                factor = (observedReporterDistances[(observedReporterDistances.Length / 2) - 1] + observedReporterDistances[(observedReporterDistances.Length / 2)]) / 2;
            }
            return matching;
        }

        // Attempts to find the best matching of peaks to reporter-ion fragments.
        // As only certain peaks will belong to the reporter-ion spectrum, it is 
        // necessary to consider all combinations. The combination where peaks give
        // an optimal alignment to the theoreticalReporterDistances is considered
        // the best.
        public static Peak[] findBestMatching(List<double> theoreticalReporterDistances, List<Peak> reporterIonCandidates, Peak[] bestMatching, Peak[] curMatching, int curRep, int loopStart)
        {
            // Recursion fills one slot per level with strictly increasing candidate index (the
            // next level starts at i + 1), so every ordered subset of the required size is visited
            // once; 6 candidates for 4 reporters give C(6, 4) = 15 complete matchings.
            for (int i = loopStart; i < reporterIonCandidates.Count; i++)
            {
                // A copy of the candidate, intensity included, goes into the slot, so replacing it
                // later does not alter entries already copied into bestMatching.
                curMatching[curRep] = new Peak(reporterIonCandidates[i]);
                //when theres a complete matching calculate error between each distance
                if (curRep == theoreticalReporterDistances.Count)
                {
                    // curRep equals the number of gaps only at the last slot, so the matching is
                    // complete here and can be scored.
                    double sum = getDistanceSumForMatching(curMatching, theoreticalReporterDistances);
                    double oldSum = getDistanceSumForMatching(bestMatching, theoreticalReporterDistances);
                    //adjust best matching values if sum of distances of
                    //curMatching is smaller than the one of
                    //the currently best matching
                    if (sum < oldSum)
                    {
                        // Strict less-than keeps the earlier combination when two sums tie.
                        for (int j = 0; j < curMatching.Length; j++)
                        {
                            bestMatching[j] = curMatching[j];
                        }
                    }
                }
                // Slots before the last recurse into the next slot, starting after the candidate
                // just used.
                if (curRep < theoreticalReporterDistances.Count)
                {
                    bestMatching = findBestMatching(theoreticalReporterDistances, reporterIonCandidates, bestMatching, curMatching, curRep + 1, i + 1);
                }
            }
            // bestMatching is filled in place and also returned, so callers reassign the result.
            return bestMatching;
        }

        // calculates the cumulated absolute deviation of distances in the matching
        // with its respective theoretical values
        private static double getDistanceSumForMatching(Peak[] matching, List<double> theoreticalReporterDistances)
        {
            // Sum of |observed gap − theoretical gap| over consecutive slots; positions 126.11,
            // 127.10, 128.12 against gaps 1.0, 1.0 give 0.01 + 0.02 = 0.03.
            double sum = 0;
            for (int i = 0; i < matching.Length - 1; i++)
            {
                sum += (Math.Abs((matching[i + 1].Position - matching[i].Position) - theoreticalReporterDistances[i]));
            }
            return sum;
        }


        public static List<Peak> PerformLinearRecalibration(List<Peak> peaks, string sequence, MS2RecalibrationMethod method, Boolean useWeighting)
        {
            // Fragments come in the order b1, y(n−1), b2, y(n−2) and so on; matchedFragments below
            // is indexed in this same order, so ions[i] and matchedFragments[i] always belong
            // together.
            List<Fragment> ions = generateBAndYIonsList(sequence);

            // sort given list by intensity
            peaks.Sort(new PeakComparerIntensity());
            // invert order in which peaks are presented to ensure the
            // most intense peaks are considered first
            peaks.Reverse();

            //find maximum position in peak list
            double maximumPositionInSpectrum = 0;
            // The highest m/z fixes how many 100-wide buckets are needed.
            for (int i = 0; i < peaks.Count; i++)
            {
                if (peaks[i].Position > maximumPositionInSpectrum)
                {
                    maximumPositionInSpectrum = peaks[i].Position;
                }
            }
            //generate buckets to easily access peaks/ decide to go on when difference in m/z is too big
            List<List<Peak>> buckets = new List<List<Peak>>((int)(maximumPositionInSpectrum / 100) + 1);
            // One bucket per 100 m/z: a maximum of 1234.5 gives 13 buckets, and a peak at 523.4
            // goes to bucket 5.
            for (int i = 0; i < (int)(maximumPositionInSpectrum / 100) + 1; i++)
            {
                buckets.Add(new List<Peak>());
            }
            for (int i = 0; i < peaks.Count; i++)
            {
                // Peaks are added in descending-intensity order, so index 0 of each bucket holds
                // that bucket's most intense peak.
                buckets[(int)(peaks[i].Position / 100)].Add(peaks[i]);
            }

            // determine the fragment ions (theoretical)
            Peak[] matchedFragments = new Peak[ions.Count];
            //match fragment to the observed peaks
            for (int i = 0; i < ions.Count; i++)
            {
                // Only the MAX_LEVEL most intense peaks of each bucket are eligible; every bucket
                // is tried for each ion, rank 0 in all buckets before rank 1, and the null check
                // keeps the first peak found within tolerance.
                for (int a = 0; a < MAX_LEVEL; a++)
                {
                    for (int b = 0; b < buckets.Count; b++)
                    {
                        // tolerance is an absolute m/z difference of 0.015, not ppm.
                        if (a < buckets[b].Count && Math.Abs(ions[i].Mass - buckets[b][a].Position) < tolerance && matchedFragments[i] == null)
                        {
                            matchedFragments[i] = buckets[b][a];
                        }
                    }
                }
            }

            //count actually matched fragments
            int count = 0;
            for (int i = 0; i < matchedFragments.Length; i++)
            {
                if (matchedFragments[i] != null)
                {
                    count++;
                }
            }

            //if there were no fragemnts adjusted return peaks
            if (count < 2)
            {
                // With fewer than two matches, the peaks are left unshifted but still returned
                // sorted by position.
                peaks.Sort(new PeakComparerPosition());
                return peaks;
            }

            //calculate the constant shift to transform all peak coordinates to be closer to their theoretical values
            double shift = 0;

            // NONE, or any value without a case, leaves shift at 0, so the peaks are only
            // re-sorted by position.
            switch (method)
            {
                case MS2RecalibrationMethod.CONSTANT_SHIFT_AVERAGE:
                    double sumIntensity = 0;
                    int sumUp = 0;
                    //sum up all differences of the peaks to the theoretical fragment ion masses
                    for (int i = 0; i < matchedFragments.Length; i++)
                    {
                        if (matchedFragments[i] != null)
                        {
                            if (!useWeighting)
                            {
                                shift += matchedFragments[i].Position - ions[i].Mass;
                            }
                            else
                            {
                                // Weighted case: differences 0.004 and 0.002 with intensities 300
                                // and 100 give (1.2 + 0.2) / 400 = 0.0035.
                                shift += (matchedFragments[i].Position - ions[i].Mass) * matchedFragments[i].Intensity;
                                sumIntensity += matchedFragments[i].Intensity;
                            }
                            sumUp++;
                        }
                    }
                    //divide difference by number of peaks for average difference
                    if (!useWeighting)
                    {
                        shift /= sumUp > 0 ? sumUp : 1;
                    }
                    else
                    {
                        // A zero or negative total intensity falls back to dividing by 1.
                        shift /= sumIntensity > 0 ? sumIntensity : 1;
                    }
                    break;
                case MS2RecalibrationMethod.CONSTANT_SHIFT_MEDIAN:
                    //sum up all differences of the peaks to the theoretical fragment ion masses
                    List<double> posDiffs = new List<double>(matchedFragments.Length);
                    List<double> intensities = null;
                    if (useWeighting)
                    {
                        intensities = new List<double>();
                    }
                    sumIntensity = 0;
                    for (int i = 0; i < matchedFragments.Length; i++)
                    {
                        if (matchedFragments[i] != null)
                        {
                            posDiffs.Add(matchedFragments[i].Position - ions[i].Mass);

                            if (useWeighting)
                            {
                                sumIntensity += matchedFragments[i].Intensity;
                                intensities.Add(matchedFragments[i].Intensity);
                            }
                        }
                    }

                    if (useWeighting)
                    {
                        // each difference keeps its own intensity when the differences are sorted
                        intensities = posDiffs.Zip(intensities).OrderBy(pair => pair.First).Select(pair => pair.Second).ToList();
                    }
                    posDiffs.Sort();

                    if (!useWeighting)
                    {
                        // Unweighted median of the sorted differences; four values take the mean
                        // of the two middle ones.
                        shift = (posDiffs.Count % 2 == 1) ? posDiffs[posDiffs.Count / 2] : (posDiffs[(posDiffs.Count / 2) - 1] + posDiffs[posDiffs.Count / 2]) / 2;
                    }
                    else
                    {
                        // Intensities are accumulated in the order of the sorted differences until
                        // the running sum reaches half the total, and the sorted difference at that
                        // count is taken; intensities 100, 300, 200 (total 600) stop after two
                        // entries and give posDiffs[1].
                        double cumulatedIntensity = 0;
                        int i = 0;
                        while (cumulatedIntensity < sumIntensity / 2)
                        {
                            cumulatedIntensity += intensities[i];
                            i++;
                        }
                        shift = posDiffs[i - 1];
                    }
                    break;
                case MS2RecalibrationMethod.LINEAR_REGRESSION:
                    // size counts matched fragments; with weighting it is replaced by the total
                    // number of replicated samples.
                    int size = Array.FindAll<Peak>(matchedFragments, (match) => { return match != null; }).Length;
                    intensities = new List<double>();
                    if (useWeighting)
                    {
                        int sum = 0;
                        for (int i = 0; i < matchedFragments.Length; i++)
                        {
                            if (matchedFragments[i] != null)
                            {
                                // Each match is repeated round(log10 intensity) times: intensity
                                // 25000 gives log10 ≈ 4.4 and so 4 copies, while intensity 2 gives
                                // 0 copies.
                                intensities.Add(Math.Round(Math.Log(matchedFragments[i].Intensity) / Math.Log(10)));
                                sum += (int)intensities[intensities.Count - 1];
                            }
                        }
                        size = sum;
                    }
                    Vector xVal = new Vector(size);
                    Vector yVal = new Vector(size);
                    // a counts matched fragments and indexes intensities; countIntensities is the
                    // write position in the replicated vectors.
                    int a = 0;
                    int countIntensities = 0;
                    for (int i = 0; i < matchedFragments.Length; i++)
                    {
                        if (matchedFragments[i] != null)
                        {
                            if (!useWeighting)
                            {
                                xVal[a] = matchedFragments[i].Position;
                                // y is the raw m/z error (observed − theoretical), not ppm,
                                // regressed against the observed position.
                                yVal[a] = matchedFragments[i].Position - ions[i].Mass;
                            }
                            else
                            {
                                for (int j = 0; j < intensities[a]; j++)
                                {
                                    xVal[countIntensities] = matchedFragments[i].Position;
                                    yVal[countIntensities] = matchedFragments[i].Position - ions[i].Mass;
                                    countIntensities++;
                                }
                            }
                            a++;
                        }
                    }
                    // With degree 1, at least two samples are needed for a fit; otherwise the
                    // positions are not changed.
                    if (xVal.Length >= degreeOfRegression + 1)
                    {
                        Vector coeff = null;
                        try
                        {
                            coeff = Utils.PolynomialRegression(xVal, yVal, degreeOfRegression);
                        }
                        catch (Exception)
                        {
                            // If the fit throws, the peaks are returned re-sorted by position and
                            // unshifted.
                            peaks.Sort(new PeakComparerPosition());
                            return peaks;
                        }

                        //adjust all peaks accordingly to the polynomial function perform on difference distribution
                        for (int i = 0; i < peaks.Count; i++)
                        {
                            // The fitted m/z error at each peak's position is subtracted from it:
                            // coefficients [0.001, 0.00001] at 500 give 0.006, so 500 becomes
                            // 499.994.
                            double mzValue = 0;
                            for (int j = 0; j < coeff.Length; j++)
                            {
                                mzValue += (coeff[j] * Math.Pow(peaks[i].Position, j));
                            }
                            peaks[i].Position -= mzValue;
                        }
                    }
                    // shift stays 0 for this method, so the loop below leaves the positions as the
                    // regression set them.
                    break;
            }

            //perform shift on all peaks
            for (int i = 0; i < peaks.Count; i++)
            {
                // The shift applies to all peaks, matched or not.
                peaks[i].Position -= shift;
            }

            // Restores position order after the intensity sort; the caller's list is reordered in
            // place.
            peaks.Sort(new PeakComparerPosition());
            // return constant shifted peaks
            return peaks;
        }

        public static List<Fragment> generateBAndYIonsList(string sequence)
        {
            // A sequence of n residues yields 2(n − 1) fragments, one b- and one y-ion per
            // cleavage site; fewer than two characters gives an empty list.
            List<Fragment> ions = new List<Fragment>();
            // determine all b- and y-ions
            for (int i = 1; i < sequence.Length; i++)
            {
                // The b-ion mass is one proton plus the residues of the first i characters: for
                // "PEK", b1 = 1.007276 + 97.052764 = 98.060040.
                double massSum = Utils.Proton;
                // determine b-ion mass
                string subSequence = sequence.Substring(0, i);
                for (int j = 0; j < subSequence.Length; j++)
                {
                    // getAAMass returns −1 for an unknown letter, which lowers the sum by 1 for
                    // each such character.
                    massSum += Utils.getAAMass(subSequence[j]);
                }
                ions.Add(new Fragment("b"+i, subSequence, massSum));

                // determine y-ion mass
                massSum = Utils.CTerm + 2 * Utils.NTerm - Utils.Electron;
                // The y-ion base is 17.00274 + 2·1.007825 − 0.000549 = 19.017841, to which the
                // residues after position i are added; its label counts those n − i residues.
                subSequence = sequence.Substring(i, sequence.Length - i);
                for (int j = 0; j < subSequence.Length; j++)
                {
                    massSum += Utils.getAAMass(subSequence[j]);
                }
                ions.Add(new Fragment("y"+(sequence.Length-i), subSequence, massSum));
            }
            return ions;
        }
    }
}
