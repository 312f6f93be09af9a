/*
 * Stand-in for the MathNet Iridium linear algebra, which is not served here: the non-generic
 * Vector of doubles, with only the members that RecalibrationLibrary calls.
 */
namespace MathNet.Numerics.LinearAlgebra
{
    public class Vector
    {
        private readonly double[] data;

        public Vector(int length)
        {
            this.data = new double[length];
        }

        public Vector(double[] values)
        {
            this.data = values;
        }

        public double this[int index]
        {
            get { return data[index]; }
            set { data[index] = value; }
        }

        public int Length
        {
            get { return data.Length; }
        }

        public static explicit operator Vector(double[] values)
        {
            return new Vector(values);
        }

        public static explicit operator double[](Vector vector)
        {
            return vector.data;
        }
    }
}
