/*
 * Checks matrix helpers by rebuilding what they produce. The Jacobi eigen-solvers are judged by
 * how well their rotation diagonalizes a sample symmetric matrix, the SVD by rebuilding the matrix
 * from its factors, and a float rotation with a double translation by moving a point. Full and
 * Transpose expand and flip the compact forms so products can be taken with Matrix3x3.
 */
using UnityEngine;
using WildMath;
using Xunit;

namespace Tests.Foundation
{
    public class WildMathTests
    {
        /// <summary>
        /// Only the lower triangle is stored; the trace is 4 + 3 + 2 = 9.
        /// </summary>
        static SymmetricMatrix3x3 Sample => new SymmetricMatrix3x3 { m00 = 4, m10 = 1, m11 = 3, m20 = 0.5f, m21 = -1, m22 = 2 };

        static Matrix3x3 Full(SymmetricMatrix3x3 s) => new Matrix3x3
        {
            m00 = s.m00, m01 = s.m10, m02 = s.m20, m10 = s.m10, m11 = s.m11, m12 = s.m21, m20 = s.m20, m21 = s.m21, m22 = s.m22
        };

        static Matrix3x3 Transpose(Matrix3x3 m) => new Matrix3x3
        {
            m00 = m.m00, m01 = m.m10, m02 = m.m20, m10 = m.m01, m11 = m.m11, m12 = m.m21, m20 = m.m02, m21 = m.m12, m22 = m.m22
        };

        [Fact]
        public void BothJacobiSolversDiagonalizeASymmetricMatrix()
        {
            foreach (var q in new[] { SymmetricMatrix3x3.JacobiIterationCyclic(Sample), SymmetricMatrix3x3.JacobiIterationApprox(Sample) })
            {
                var r = q.RotationMatrix();
                // Rᵀ·A·R comes out diagonal when R's columns are eigenvectors of A.
                var d = Transpose(r) * Full(Sample) * r;
                Assert.True(Mathf.Max(Mathf.Abs(d.m01), Mathf.Abs(d.m02), Mathf.Abs(d.m12)) < 1e-3f);
                Assert.Equal(9f, d.m00 + d.m11 + d.m22, 3); // the trace stays
            }
        }

        [Fact]
        public void SingularValueDecompositionRebuildsTheMatrixAndKeepsAReflectionInTheScale()
        {
            var m = Matrix4x4.TRS(Vector3.zero, Quaternion.Euler(30, 60, 10), new Vector3(2, -1, 0.5f)) * Matrix4x4.Rotate(Quaternion.Euler(-20, 5, 45));
            m.RotationComponent().SingularValueDecomposition(out var q, out var s, out var v, 1f / 4096);

            // Rotation, scale and rotation multiplied back together must match m to within 1e-3.
            var rebuilt = Matrix4x4.Rotate(q) * Matrix4x4.Scale(s) * Matrix4x4.Rotate(v);
            Assert.True(WMath.LInftyDeltaNorm3x3(m, rebuilt) < 1e-3f);
            // The -1 in the built scale makes m a reflection, and the negative product of s shows
            // the reflection is kept in s rather than in q or v.
            Assert.True(s.x * s.y * s.z < 0);
        }

        [Fact]
        public void PellaLixMatrixIsColumnMajorAndMovesPointsWithDoublePrecisionTranslation()
        {
            // Column-major: the first column is (0,1,0) and the second (-1,0,0), a 90° turn about
            // z, with a translation of 1e6 along x.
            var rs = new Matrix3x3Double3(Matrix3x3.FromColumnMajor(new float[] { 0, 1, 0, -1, 0, 0, 0, 0, 1 }), new Double3(1e6, 0, 0));
            var p = (rs * new Matrix3x3Double3(Matrix3x3.Identity, new Double3(1, 0, 0))).TransformPoint(new Vector3(1, 0, 0));
            // (1,0,0) moved by (1,0,0) is (2,0,0), which turns to (0,2,0) and is then moved to
            // (1e6, 2, 0).
            Assert.Equal(new Vector3(1e6f, 2, 0), p);

            // Normals are transformed by the inverse scale, so x is halved and the other axes keep
            // their values.
            var n = Matrix3x3.RS(Quaternion.identity, new Vector3(2, 1, 1)).NormalTransform * new Vector3(1, 1, 0);
            Assert.Equal(new Vector3(0.5f, 1, 0), n);
        }
    }
}
