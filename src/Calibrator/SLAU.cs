using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra;
using OxyPlot.Series;
using System;

namespace Calibrator
{
    class SLAU
    {
        /// <summary>
        /// Forward elimination without row swaps, followed by back substitution. The result is only
        /// printed. The inputs are cloned, so the caller's arrays are never changed.
        /// </summary>
        public static void Gauss(double[,] free, double[,] matrix, int n, int m)
        {
            double[,] matrixx = new double[n, m];
            double[,] freee = new double[n, 1];
            matrixx = (double[,])matrix.Clone();
            freee = (double[,])free.Clone();
            for (int k = 0; k < n - 1; k++)
            {
                for (int i = k + 1; i < n; i++)
                {
                    double multipl = matrixx[i, k] / matrixx[k, k];
                    for (int j = k; j < n; j++)
                    {
                        matrixx[i, j] -= matrixx[k, j] * multipl;
                    }
                    freee[i, 0] -= freee[k, 0] * multipl;
                }
            }
            double[] x = new double[n];
            // x is filled from the last unknown backwards: x[0] holds the solution for row n-1,
            // so unknown k is x[n - 1 - k].
            x[0] = freee[n - 1, 0] / matrixx[n - 1, m - 1];
            for (int i = 1, j = n - 2; i < n && j >= 0; i++, j--)
            {
                x[i] = freee[j, 0];
                for (int k = n - 1; k != j; k--)
                {
                    x[i] += (matrixx[j, k] * -1) * x[n - 1 - k];
                }
                x[i] /= matrixx[j, j];
            }
            for (int i = n-1; i >= 0; i--)
            {
                Console.WriteLine($"x{n - 1 - i} = {x[i]}");
            }
        }





        /// <summary>
        /// Solves a fixed 3x3 system with MathNet, for comparison with Gauss.
        /// </summary>
        public static void TestSlau()
        {
            Matrix<double> testMatrix = Matrix<double>.Build.DenseOfArray(
                new double[,]
                {
                {3, 2, -1},
                {2, -2, 4},
                {-1, 0.5, -1}
                });
            Vector<double> lineTest = Vector<double>.Build.Dense(
                new double[] { 1, -2, 0 });
            var solveLine = testMatrix.Solve(lineTest);
            Console.WriteLine(solveLine);
        }
    }
}
