/*
 * Solves linear systems of equations. Gauss runs forward elimination without row swaps on copies
 * of the coefficient matrix and right-hand column, back-substitutes, and prints each unknown to
 * the console rather than returning it. TestSlau solves a fixed 3×3 system with Math.NET's Solve
 * and prints the resulting vector.
 */
using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra;
using OxyPlot.Series;
using System;

namespace Calibrator
{
    class SLAU
    {
        /// <summary>
        /// free is an n×1 column and matrix an n×n system; both are cloned, so the caller's arrays
        /// stay unchanged. Every pivot matrixCopy[k, k] must be nonzero, since rows are never
        /// exchanged, and m must equal n so the last unknown divides by the last diagonal entry.
        /// </summary>
        public static void Gauss(double[,] free, double[,] matrix, int n, int m)
        {
            double[,] matrixCopy = (double[,])matrix.Clone();
            double[,] freeCopy = (double[,])free.Clone();
            for (int k = 0; k < n - 1; k++)
            {
                for (int i = k + 1; i < n; i++)
                {
                    // With pivot row (3, 2, -1) and row (2, -2, 4), the multiplier is 2/3, which
                    // turns the entry below the pivot into 0.
                    double multiplier = matrixCopy[i, k] / matrixCopy[k, k];
                    for (int j = k; j < n; j++)
                    {
                        matrixCopy[i, j] -= matrixCopy[k, j] * multiplier;
                    }
                    freeCopy[i, 0] -= freeCopy[k, 0] * multiplier;
                }
            }
            double[] x = new double[n];
            // x is filled from the last unknown backwards: x[0] holds the solution for row n-1,
            // so unknown k is x[n - 1 - k].
            x[0] = freeCopy[n - 1, 0] / matrixCopy[n - 1, m - 1];
            for (int i = 1, j = n - 2; i < n && j >= 0; i++, j--)
            {
                x[i] = freeCopy[j, 0];
                // Subtracts the already solved unknowns right of the diagonal, read through the
                // reversed index n - 1 - k.
                for (int k = n - 1; k != j; k--)
                {
                    x[i] += (matrixCopy[j, k] * -1) * x[n - 1 - k];
                }
                x[i] /= matrixCopy[j, j];
            }
            // Walks x from its end so the unknowns print in order x0, x1, x2.
            for (int i = n-1; i >= 0; i--)
            {
                Console.WriteLine($"x{n - 1 - i} = {x[i]}");
            }
        }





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
            // Solve returns x with testMatrix·x = lineTest; for this system that is (1, -2, -2).
            var solveLine = testMatrix.Solve(lineTest);
            Console.WriteLine(solveLine);
        }
    }
}
