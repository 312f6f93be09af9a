/*
 * Defines a spectrum peak and two ascending comparers, by intensity and by position, that
 * MS2Recalibration uses to reorder peak lists; Peak objects are mutable, and recalibration changes
 * Position in place.
 */
using System.Collections.Generic;

namespace RecalibrationLibrary
{
    public class Peak
    {
        public double Position { get; set; }
        public double Intensity { get; set; }
        public short Charge { get; set; }

        public Peak(double position, double intensity, short charge)
        {
            this.Position = position;
            this.Intensity = intensity;
            this.Charge = charge;
        }

        public Peak(Peak p)
        {
            this.Position = p.Position;
            this.Intensity = p.Intensity;
            this.Charge = p.Charge;
        }

        /// <summary>
        /// −1 for intensity and charge marks a position-only placeholder, as built during
        /// reporter-ion matching.
        /// </summary>
        public Peak(double position)
        {
            this.Position = position;
            this.Intensity = -1;
            this.Charge = -1;
        }


    }

    public class PeakComparerIntensity : IComparer<Peak>
    {
        public int Compare(Peak a, Peak b)
        {
            // Ascending order; the sequence-based recalibration reverses the sorted list to put
            // the most intense peaks first. A NaN intensity compares as equal to everything.
            if (a.Intensity < b.Intensity)
            {
                return -1;
            }
            else if (a.Intensity > b.Intensity)
            {
                return 1;
            }
            return 0;
        }
    }

    public class PeakComparerPosition : IComparer<Peak>
    {
        public int Compare(Peak a, Peak b)
        {
            if (a.Position < b.Position)
            {
                return -1;
            }
            else if (a.Position > b.Position)
            {
                return 1;
            }
            return 0;
        }
    }
}
