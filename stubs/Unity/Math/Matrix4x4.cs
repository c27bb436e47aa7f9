// Part of the Unity engine stand-in: UnityEngine.Matrix4x4 (column vectors, mRowColumn fields,
// index = row + column * 4 as in Unity).
using System;
using System.Globalization;

namespace UnityEngine
{
    [Serializable]
    public struct Matrix4x4 : IEquatable<Matrix4x4>
    {
        public float m00, m10, m20, m30;
        public float m01, m11, m21, m31;
        public float m02, m12, m22, m32;
        public float m03, m13, m23, m33;

        public float this[int row, int column]
        {
            get => this[row + column * 4];
            set => this[row + column * 4] = value;
        }

        public float this[int index]
        {
            get
            {
                switch (index)
                {
                    case 0: return m00;
                    case 1: return m10;
                    case 2: return m20;
                    case 3: return m30;
                    case 4: return m01;
                    case 5: return m11;
                    case 6: return m21;
                    case 7: return m31;
                    case 8: return m02;
                    case 9: return m12;
                    case 10: return m22;
                    case 11: return m32;
                    case 12: return m03;
                    case 13: return m13;
                    case 14: return m23;
                    case 15: return m33;
                    default: throw new IndexOutOfRangeException("Invalid matrix index!");
                }
            }
            set
            {
                switch (index)
                {
                    case 0: m00 = value; break;
                    case 1: m10 = value; break;
                    case 2: m20 = value; break;
                    case 3: m30 = value; break;
                    case 4: m01 = value; break;
                    case 5: m11 = value; break;
                    case 6: m21 = value; break;
                    case 7: m31 = value; break;
                    case 8: m02 = value; break;
                    case 9: m12 = value; break;
                    case 10: m22 = value; break;
                    case 11: m32 = value; break;
                    case 12: m03 = value; break;
                    case 13: m13 = value; break;
                    case 14: m23 = value; break;
                    case 15: m33 = value; break;
                    default: throw new IndexOutOfRangeException("Invalid matrix index!");
                }
            }
        }

        public static Matrix4x4 identity
        {
            get
            {
                var m = new Matrix4x4();
                m.m00 = m.m11 = m.m22 = m.m33 = 1f;
                return m;
            }
        }

        /// <summary>Translation * rotation * scale: scales first, then rotates, then moves.</summary>
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            Vector3 ax = q * new Vector3(s.x, 0f, 0f);
            Vector3 ay = q * new Vector3(0f, s.y, 0f);
            Vector3 az = q * new Vector3(0f, 0f, s.z);
            var m = new Matrix4x4();
            m.m00 = ax.x; m.m10 = ax.y; m.m20 = ax.z;
            m.m01 = ay.x; m.m11 = ay.y; m.m21 = ay.z;
            m.m02 = az.x; m.m12 = az.y; m.m22 = az.z;
            m.m03 = pos.x; m.m13 = pos.y; m.m23 = pos.z;
            m.m33 = 1f;
            return m;
        }

        /// <summary>The rotation part, with any scale taken out of the axes.</summary>
        public Quaternion rotation
        {
            get
            {
                var x = new Vector3(m00, m10, m20).normalized;
                var y = new Vector3(m01, m11, m21).normalized;
                var z = new Vector3(m02, m12, m22).normalized;
                return Quaternion.FromBasis(x, y, z);
            }
        }

        /// <summary>The general inverse (cofactors); all zeros when the matrix is singular, as in Unity.</summary>
        public Matrix4x4 inverse
        {
            get
            {
                var a = new double[16];
                for (int i = 0; i < 16; i++)
                    a[i] = this[i];
                // a[row + col * 4]
                double A(int r, int c) => a[r + c * 4];
                double s0 = A(0, 0) * A(1, 1) - A(1, 0) * A(0, 1);
                double s1 = A(0, 0) * A(1, 2) - A(1, 0) * A(0, 2);
                double s2 = A(0, 0) * A(1, 3) - A(1, 0) * A(0, 3);
                double s3 = A(0, 1) * A(1, 2) - A(1, 1) * A(0, 2);
                double s4 = A(0, 1) * A(1, 3) - A(1, 1) * A(0, 3);
                double s5 = A(0, 2) * A(1, 3) - A(1, 2) * A(0, 3);
                double c5 = A(2, 2) * A(3, 3) - A(3, 2) * A(2, 3);
                double c4 = A(2, 1) * A(3, 3) - A(3, 1) * A(2, 3);
                double c3 = A(2, 1) * A(3, 2) - A(3, 1) * A(2, 2);
                double c2 = A(2, 0) * A(3, 3) - A(3, 0) * A(2, 3);
                double c1 = A(2, 0) * A(3, 2) - A(3, 0) * A(2, 2);
                double c0 = A(2, 0) * A(3, 1) - A(3, 0) * A(2, 1);
                double det = s0 * c5 - s1 * c4 + s2 * c3 + s3 * c2 - s4 * c1 + s5 * c0;
                if (det == 0.0)
                    return new Matrix4x4();
                double k = 1.0 / det;
                var inv = new Matrix4x4();
                void Set(int r, int c, double v) => inv[r, c] = (float)(v * k);
                Set(0, 0, A(1, 1) * c5 - A(1, 2) * c4 + A(1, 3) * c3);
                Set(0, 1, -A(0, 1) * c5 + A(0, 2) * c4 - A(0, 3) * c3);
                Set(0, 2, A(3, 1) * s5 - A(3, 2) * s4 + A(3, 3) * s3);
                Set(0, 3, -A(2, 1) * s5 + A(2, 2) * s4 - A(2, 3) * s3);
                Set(1, 0, -A(1, 0) * c5 + A(1, 2) * c2 - A(1, 3) * c1);
                Set(1, 1, A(0, 0) * c5 - A(0, 2) * c2 + A(0, 3) * c1);
                Set(1, 2, -A(3, 0) * s5 + A(3, 2) * s2 - A(3, 3) * s1);
                Set(1, 3, A(2, 0) * s5 - A(2, 2) * s2 + A(2, 3) * s1);
                Set(2, 0, A(1, 0) * c4 - A(1, 1) * c2 + A(1, 3) * c0);
                Set(2, 1, -A(0, 0) * c4 + A(0, 1) * c2 - A(0, 3) * c0);
                Set(2, 2, A(3, 0) * s4 - A(3, 1) * s2 + A(3, 3) * s0);
                Set(2, 3, -A(2, 0) * s4 + A(2, 1) * s2 - A(2, 3) * s0);
                Set(3, 0, -A(1, 0) * c3 + A(1, 1) * c1 - A(1, 2) * c0);
                Set(3, 1, A(0, 0) * c3 - A(0, 1) * c1 + A(0, 2) * c0);
                Set(3, 2, -A(3, 0) * s3 + A(3, 1) * s1 - A(3, 2) * s0);
                Set(3, 3, A(2, 0) * s3 - A(2, 1) * s1 + A(2, 2) * s0);
                return inv;
            }
        }

        public static Matrix4x4 operator *(Matrix4x4 lhs, Matrix4x4 rhs)
        {
            var m = new Matrix4x4();
            for (int r = 0; r < 4; r++)
            {
                for (int c = 0; c < 4; c++)
                {
                    m[r, c] = lhs[r, 0] * rhs[0, c] + lhs[r, 1] * rhs[1, c] + lhs[r, 2] * rhs[2, c] + lhs[r, 3] * rhs[3, c];
                }
            }
            return m;
        }

        /// <summary>Transforms a point by the affine part (no projective divide).</summary>
        public Vector3 MultiplyPoint3x4(Vector3 point)
        {
            return new Vector3(
                m00 * point.x + m01 * point.y + m02 * point.z + m03,
                m10 * point.x + m11 * point.y + m12 * point.z + m13,
                m20 * point.x + m21 * point.y + m22 * point.z + m23);
        }

        /// <summary>Transforms a direction: the 3x3 part only.</summary>
        public Vector3 MultiplyVector(Vector3 vector)
        {
            return new Vector3(
                m00 * vector.x + m01 * vector.y + m02 * vector.z,
                m10 * vector.x + m11 * vector.y + m12 * vector.z,
                m20 * vector.x + m21 * vector.y + m22 * vector.z);
        }

        public bool Equals(Matrix4x4 other)
        {
            for (int i = 0; i < 16; i++)
            {
                if (!this[i].Equals(other[i]))
                    return false;
            }
            return true;
        }

        public override bool Equals(object other) => other is Matrix4x4 m && Equals(m);

        public override int GetHashCode()
        {
            int h = 0;
            for (int i = 0; i < 16; i++)
                h = h * 31 + this[i].GetHashCode();
            return h;
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0:F5}\t{1:F5}\t{2:F5}\t{3:F5}\n{4:F5}\t{5:F5}\t{6:F5}\t{7:F5}\n{8:F5}\t{9:F5}\t{10:F5}\t{11:F5}\n{12:F5}\t{13:F5}\t{14:F5}\t{15:F5}\n",
                m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33);
        }
    }
}
