/*
 * Stand-in for the MathNet Iridium linear algebra, which is not served here: the non-generic
 * Matrix of doubles, with only the members that RecalibrationLibrary calls. Transpose, product
 * and solve are handed on to MathNet.Numerics.
 */
namespace MathNet.Numerics.LinearAlgebra
{
    public class Matrix
    {
        private readonly Matrix<double> data;

        private Matrix(Matrix<double> data)
        {
            this.data = data;
        }

        public Matrix(int rows, int columns) : this(Matrix<double>.Build.Dense(rows, columns))
        {
        }

        // values are read column by column, so a single column holds them in order
        public Matrix(double[] values, int rows) : this(Matrix<double>.Build.Dense(rows, values.Length / rows, values))
        {
        }

        public void SetRowVector(Vector vector, int row)
        {
            data.SetRow(row, (double[])vector);
        }

        public static Matrix Transpose(Matrix matrix)
        {
            return new Matrix(matrix.data.Transpose());
        }

        public static Matrix operator *(Matrix a, Matrix b)
        {
            return new Matrix(a.data * b.data);
        }

        public Matrix Solve(Matrix b)
        {
            return new Matrix(data.Solve(b.data));
        }

        public Vector GetColumnVector(int column)
        {
            return new Vector(data.Column(column).ToArray());
        }
    }
}
