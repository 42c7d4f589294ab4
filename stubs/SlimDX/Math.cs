// Stand-in for SlimDX's maths types: real row-vector, left-handed maths as SoundJet calls it.
using System;

namespace SlimDX
{
    public struct Vector2
    {
        public float X, Y;
        public Vector2(float x, float y) { X = x; Y = y; }
    }

    public struct Vector3
    {
        public float X, Y, Z;
        public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }

        /// <summary>
        /// Dot and Cross are internal here, so only this assembly can call them, while SlimDX makes
        /// them public.
        /// </summary>
        internal static float Dot(Vector3 a, Vector3 b) { return a.X * b.X + a.Y * b.Y + a.Z * b.Z; }
        internal static Vector3 Cross(Vector3 a, Vector3 b) { return new Vector3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X); }

        public static Vector3 Normalize(Vector3 v)
        {
            float length = (float)Math.Sqrt(Dot(v, v));
            return length == 0 ? v : new Vector3(v.X / length, v.Y / length, v.Z / length);
        }

        /// <summary>Transforms (x, y, z, 1) by the matrix and divides by the resulting w.</summary>
        public static Vector3 TransformCoordinate(Vector3 v, Matrix m)
        {
            float w = v.X * m.M14 + v.Y * m.M24 + v.Z * m.M34 + m.M44;
            return new Vector3((v.X * m.M11 + v.Y * m.M21 + v.Z * m.M31 + m.M41) / w,
                               (v.X * m.M12 + v.Y * m.M22 + v.Z * m.M32 + m.M42) / w,
                               (v.X * m.M13 + v.Y * m.M23 + v.Z * m.M33 + m.M43) / w);
        }

        public override string ToString() { return string.Format("X:{0} Y:{1} Z:{2}", X, Y, Z); }
    }

    public struct Vector4
    {
        public float X, Y, Z, W;
        public Vector4(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
        public static Vector4 operator *(Vector4 v, float s) { return new Vector4(v.X * s, v.Y * s, v.Z * s, v.W * s); }
    }

    public struct Color4
    {
        public float Alpha, Red, Green, Blue;
        /// <summary>
        /// The int constructor below always gives alpha 1 and ignores the top byte; SlimDX reads
        /// the int as 0xAARRGGBB, so 0xFF0000 there is red with alpha 0.
        /// </summary>
        public Color4(float alpha, float red, float green, float blue) { Alpha = alpha; Red = red; Green = green; Blue = blue; }
        /// <summary>0xRRGGBB, opaque.</summary>
        public Color4(int rgb) : this(1f, ((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f) { }
        public Color4(System.Drawing.Color c) : this(c.A / 255f, c.R / 255f, c.G / 255f, c.B / 255f) { }
    }

    public struct Rational
    {
        public int Numerator, Denominator;
        public Rational(int numerator, int denominator) { Numerator = numerator; Denominator = denominator; }
    }

    /// <summary>Row-major 4x4 matrix for row vectors (v * M), left-handed.</summary>
    public struct Matrix
    {
        public float M11, M12, M13, M14, M21, M22, M23, M24, M31, M32, M33, M34, M41, M42, M43, M44;

        public static Matrix Identity { get { return new Matrix { M11 = 1, M22 = 1, M33 = 1, M44 = 1 }; } }

        private float[] ToArray()
        {
            return new[] { M11, M12, M13, M14, M21, M22, M23, M24, M31, M32, M33, M34, M41, M42, M43, M44 };
        }

        private static Matrix FromArray(float[] a)
        {
            return new Matrix
            {
                M11 = a[0], M12 = a[1], M13 = a[2], M14 = a[3], M21 = a[4], M22 = a[5], M23 = a[6], M24 = a[7],
                M31 = a[8], M32 = a[9], M33 = a[10], M34 = a[11], M41 = a[12], M42 = a[13], M43 = a[14], M44 = a[15]
            };
        }

        public Vector4 get_Columns(int column)
        {
            float[] a = ToArray();
            return new Vector4(a[column], a[4 + column], a[8 + column], a[12 + column]);
        }

        public void set_Columns(int column, Vector4 value)
        {
            float[] a = ToArray();
            a[column] = value.X; a[4 + column] = value.Y; a[8 + column] = value.Z; a[12 + column] = value.W;
            this = FromArray(a);
        }

        public static Matrix operator *(Matrix left, Matrix right)
        {
            float[] a = left.ToArray(), b = right.ToArray(), r = new float[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    for (int k = 0; k < 4; k++)
                        r[i * 4 + j] += a[i * 4 + k] * b[k * 4 + j];
            return FromArray(r);
        }

        public static Matrix Translation(float x, float y, float z)
        {
            Matrix m = Identity;
            m.M41 = x; m.M42 = y; m.M43 = z;
            return m;
        }

        public static Matrix Translation(Vector3 v) { return Translation(v.X, v.Y, v.Z); }

        public static Matrix Scaling(float x, float y, float z)
        {
            return new Matrix { M11 = x, M22 = y, M33 = z, M44 = 1 };
        }

        public static Matrix RotationX(float angle)
        {
            float c = (float)Math.Cos(angle), s = (float)Math.Sin(angle);
            Matrix m = Identity;
            m.M22 = c; m.M23 = s; m.M32 = -s; m.M33 = c;
            return m;
        }

        public static Matrix RotationY(float angle)
        {
            float c = (float)Math.Cos(angle), s = (float)Math.Sin(angle);
            Matrix m = Identity;
            m.M11 = c; m.M13 = -s; m.M31 = s; m.M33 = c;
            return m;
        }

        public static Matrix RotationZ(float angle)
        {
            float c = (float)Math.Cos(angle), s = (float)Math.Sin(angle);
            Matrix m = Identity;
            m.M11 = c; m.M12 = s; m.M21 = -s; m.M22 = c;
            return m;
        }

        public static Matrix LookAtLH(Vector3 eye, Vector3 target, Vector3 up)
        {
            Vector3 z = Vector3.Normalize(target - eye);
            Vector3 x = Vector3.Normalize(Vector3.Cross(up, z));
            Vector3 y = Vector3.Cross(z, x);
            return new Matrix
            {
                M11 = x.X, M12 = y.X, M13 = z.X,
                M21 = x.Y, M22 = y.Y, M23 = z.Y,
                M31 = x.Z, M32 = y.Z, M33 = z.Z,
                M41 = -Vector3.Dot(x, eye), M42 = -Vector3.Dot(y, eye), M43 = -Vector3.Dot(z, eye), M44 = 1
            };
        }

        public static Matrix PerspectiveFovLH(float fov, float aspect, float znear, float zfar)
        {
            float yScale = (float)(1.0 / Math.Tan(fov / 2));
            return new Matrix
            {
                M11 = yScale / aspect, M22 = yScale, M33 = zfar / (zfar - znear), M34 = 1,
                M43 = -znear * zfar / (zfar - znear)
            };
        }

        public static Matrix OrthoLH(float width, float height, float znear, float zfar)
        {
            return new Matrix { M11 = 2 / width, M22 = 2 / height, M33 = 1 / (zfar - znear), M43 = -znear / (zfar - znear), M44 = 1 };
        }

        /// <summary>Gauss-Jordan elimination with partial pivoting; a singular matrix comes back unchanged.</summary>
        public static Matrix Invert(Matrix matrix)
        {
            float[] a = matrix.ToArray(), inv = Identity.ToArray();
            for (int c = 0; c < 4; c++)
            {
                int pivot = c;
                for (int r = c + 1; r < 4; r++)
                    if (Math.Abs(a[r * 4 + c]) > Math.Abs(a[pivot * 4 + c])) pivot = r;
                if (a[pivot * 4 + c] == 0) return matrix;
                for (int k = 0; k < 4; k++)
                {
                    float t = a[c * 4 + k]; a[c * 4 + k] = a[pivot * 4 + k]; a[pivot * 4 + k] = t;
                    t = inv[c * 4 + k]; inv[c * 4 + k] = inv[pivot * 4 + k]; inv[pivot * 4 + k] = t;
                }
                float d = a[c * 4 + c];
                for (int k = 0; k < 4; k++) { a[c * 4 + k] /= d; inv[c * 4 + k] /= d; }
                for (int r = 0; r < 4; r++)
                {
                    if (r == c) continue;
                    float f = a[r * 4 + c];
                    for (int k = 0; k < 4; k++) { a[r * 4 + k] -= f * a[c * 4 + k]; inv[r * 4 + k] -= f * inv[c * 4 + k]; }
                }
            }
            return FromArray(inv);
        }
    }
}
