/*
 * Plain data for a precursor ion and, in PSM, for a peptide match of that precursor. PSM adds the
 * sequence, score and neutral peptide mass, and derives the theoretical m/z from mass and charge
 * at construction. MS1Recalibration fits and corrects PrecursorMZ through these classes, and
 * Utils.findConfidentPSMs filters on Score.
 */
namespace RecalibrationLibrary
{
    public class PrecursorInfo
    {
        public int SpectrumID { get; set; }
        public double PrecursorMZ { get; set; }
        public short Charge { get; set; }

        public PrecursorInfo(int spectrumId, double precursorMZ, short charge)
        {
            this.SpectrumID = spectrumId;
            this.PrecursorMZ = precursorMZ;
            this.Charge = charge;
        }


        public PrecursorInfo(PrecursorInfo spectrum)
        {
            this.SpectrumID = spectrum.SpectrumID;
            this.PrecursorMZ = spectrum.PrecursorMZ;
            this.Charge = spectrum.Charge;
        }
    }

    public class PSM : PrecursorInfo
    {
        public string Sequence { get; set; }
        public double TheoreticalPeptideMass { get; set; }
        public double Score { get; set; }
        public double TheoreticalPrecursorMZ { get; set; }
        public double PPM { get; set; }

        public PSM(int spectrumID, double precursorMZ, short charge, string sequence,
                   double theoreticalPeptideMass, double score) : base(spectrumID, precursorMZ, charge)
        {
            this.Sequence = sequence;
            this.TheoreticalPeptideMass = theoreticalPeptideMass;
            this.Score = score;
            this.CalculateTheoreticalMZ();

        }

        public PSM(PSM psm) : base(psm.SpectrumID, psm.PrecursorMZ, psm.Charge)
        {
            // The theoretical m/z is copied, not recalculated.
            this.Sequence = psm.Sequence;
            this.TheoreticalPeptideMass = psm.TheoreticalPeptideMass;
            this.Score = psm.Score;
            this.TheoreticalPrecursorMZ = psm.TheoreticalPrecursorMZ;
        }

        public void CalculateTheoreticalMZ()
        {
            // (M + z·proton)/z: mass 1000 at charge 2 gives 501.007276. Charge 0 divides a double
            // by zero, giving infinity or NaN rather than an exception, and later changes to mass
            // or charge need this method called again.
            this.TheoreticalPrecursorMZ= (this.TheoreticalPeptideMass + this.Charge * Utils.Proton) / this.Charge;
        }

    }
}
