/*
 * Holds one theoretical fragment ion, with a label such as b3 or y2, the residues it covers and
 * its mass, as produced by generateBAndYIonsList and matched by Mass against observed peaks.
 */
namespace RecalibrationLibrary
{
    public class Fragment
    {
        public string IonType { get; set; }
        public string Sequence { get; set; }
        public double Mass { get; set; }


        public Fragment(string ionType, string sequence, double mass)
        {
            this.IonType = ionType;
            this.Sequence = sequence;
            this.Mass = mass;
        }

        /// <summary>
        /// m/z value of the fragment for a given charge: Mass is singly protonated,
        /// so (Mass + (charge - 1)·proton)/charge; charge 1 gives Mass itself
        /// </summary>
        public double getMassForChargeState(short charge)
        {
            return (this.Mass + (charge - 1) * Utils.Proton) / charge;
        }

    }
}
