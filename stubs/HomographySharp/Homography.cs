// Stand-in for HomographySharp (not served here): Homography.Find solves the homography that maps 4 (or more)
// source points onto destination points (h33 = 1, least squares beyond 4 pairs) with MathNet.Numerics; degenerate
// points (coincident or collinear) are refused.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using MathNet.Numerics.LinearAlgebra;
using DenseVector = MathNet.Numerics.LinearAlgebra.Vector<double>;

namespace HomographySharp
{
    public static class Homography
    {
        public static HomographyMatrix<T> Find<T>(IReadOnlyList<Point2<T>> srcPoints, IReadOnlyList<Point2<T>> dstPoints) where T : struct, INumber<T>
        {
            if (srcPoints.Count < 4 || srcPoints.Count != dstPoints.Count)
                throw new ArgumentException("need the same number (at least 4) of source and destination points");

            int n = srcPoints.Count;
            var a = Matrix<double>.Build.Dense(2 * n, 8);
            var b = DenseVector.Build.Dense(2 * n);
            for (int i = 0; i < n; i++)
            {
                double x = double.CreateChecked(srcPoints[i].X), y = double.CreateChecked(srcPoints[i].Y);
                double u = double.CreateChecked(dstPoints[i].X), v = double.CreateChecked(dstPoints[i].Y);

                // u = (h11 x + h12 y + h13) / (h31 x + h32 y + 1), likewise v with h21..h23
                a.SetRow(2 * i, new[] { x, y, 1, 0, 0, 0, -u * x, -u * y });
                a.SetRow(2 * i + 1, new[] { 0, 0, 0, x, y, 1, -v * x, -v * y });
                b[2 * i] = u;
                b[2 * i + 1] = v;
            }

            if (a.Rank() < 8)
                throw new ArgumentException("the points are degenerate (coincident or collinear)");
            var h = a.QR().Solve(b);
            return new HomographyMatrix<T>(h.Append(1.0).ToArray());
        }
    }

    public readonly struct Point2<T> where T : struct, INumber<T>
    {
        public Point2(T x, T y)
        {
            X = x;
            Y = y;
        }

        public T X { get; }

        public T Y { get; }
    }

    public class HomographyMatrix<T> where T : struct, INumber<T>
    {
        // row-major 3x3
        readonly double[] h;

        internal HomographyMatrix(double[] elements)
        {
            h = elements;
        }

        public Point2<T> Translate(T srcX, T srcY)
        {
            double x = double.CreateChecked(srcX), y = double.CreateChecked(srcY);
            double w = h[6] * x + h[7] * y + h[8];
            return new Point2<T>(T.CreateChecked((h[0] * x + h[1] * y + h[2]) / w), T.CreateChecked((h[3] * x + h[4] * y + h[5]) / w));
        }
    }
}
