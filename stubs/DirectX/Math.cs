// Stand-in for Managed DirectX 1.1 (Microsoft.DirectX): vectors, matrices and the base exception.
using System;

namespace Microsoft.DirectX
{
    public struct Vector2
    {
        public float X;
        public float Y;

        public static readonly Vector2 Empty = new Vector2(0, 0);

        public Vector2(float x, float y)
        {
            X = x;
            Y = y;
        }

        public static Vector2 operator +(Vector2 left, Vector2 right)
        {
            return new Vector2(left.X + right.X, left.Y + right.Y);
        }

        public static Vector2 operator *(Vector2 vector, float scale)
        {
            return new Vector2(vector.X * scale, vector.Y * scale);
        }
    }

    public struct Vector3
    {
        public float X;
        public float Y;
        public float Z;

        public static readonly Vector3 Empty = new Vector3(0, 0, 0);

        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }

    /// <summary>
    /// 4x4 matrix for row vectors, as Direct3D: a point p is transformed as p * M.
    /// </summary>
    public struct Matrix
    {
        public float M11, M12, M13, M14;
        public float M21, M22, M23, M24;
        public float M31, M32, M33, M34;
        public float M41, M42, M43, M44;

        public static Matrix Identity
        {
            get { return Scaling(1, 1, 1); }
        }

        public static Matrix Translation(Vector3 offset)
        {
            Matrix result = Identity;
            result.M41 = offset.X;
            result.M42 = offset.Y;
            result.M43 = offset.Z;
            return result;
        }

        public static Matrix Scaling(float x, float y, float z)
        {
            Matrix result = new Matrix();
            result.M11 = x;
            result.M22 = y;
            result.M33 = z;
            result.M44 = 1;
            return result;
        }

        public static Matrix operator *(Matrix a, Matrix b)
        {
            float[,] left = a.ToArray(), right = b.ToArray(), product = new float[4, 4];
            for (int row = 0; row < 4; row++)
                for (int column = 0; column < 4; column++)
                    for (int k = 0; k < 4; k++)
                        product[row, column] += left[row, k] * right[k, column];

            Matrix result;
            result.M11 = product[0, 0]; result.M12 = product[0, 1]; result.M13 = product[0, 2]; result.M14 = product[0, 3];
            result.M21 = product[1, 0]; result.M22 = product[1, 1]; result.M23 = product[1, 2]; result.M24 = product[1, 3];
            result.M31 = product[2, 0]; result.M32 = product[2, 1]; result.M33 = product[2, 2]; result.M34 = product[2, 3];
            result.M41 = product[3, 0]; result.M42 = product[3, 1]; result.M43 = product[3, 2]; result.M44 = product[3, 3];
            return result;
        }

        private float[,] ToArray()
        {
            return new float[,] { { M11, M12, M13, M14 }, { M21, M22, M23, M24 },
                                  { M31, M32, M33, M34 }, { M41, M42, M43, M44 } };
        }
    }

    public class DirectXException : Exception
    {
        public DirectXException()
        {
        }

        public DirectXException(string message) : base(message)
        {
        }
    }
}
