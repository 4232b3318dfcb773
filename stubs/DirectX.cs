// Stand-in for Managed DirectX 1.1 (Microsoft.DirectX), which is Windows-only and served by no
// registry. Only the members that ALREVIK calls: the 2D matrix and vectors that sprites are placed
// with, and the exception that device failures are reported with.
using System;

namespace Microsoft.DirectX {
    public class DirectXException : Exception {
        public DirectXException() { }
        public DirectXException(string message) : base(message) { }
    }

    public struct Vector2 {
        public float X, Y;
        public Vector2(float x, float y) { X = x; Y = y; }
    }

    public struct Vector3 {
        public float X, Y, Z;
        public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }
        public static Vector3 Empty { get { return new Vector3(); } }
    }

    /// <summary>
    /// The 2D part of a row-vector transform (x' = x * M11 + y * M21 + M41), which is all that 2D
    /// sprites use.
    /// </summary>
    public struct Matrix {
        public float M11, M12, M21, M22, M41, M42;

        public static Matrix Identity { get { return new Matrix { M11 = 1, M22 = 1 }; } }

        public static Matrix Multiply(Matrix a, Matrix b) {
            return new Matrix {
                M11 = a.M11 * b.M11 + a.M12 * b.M21, M12 = a.M11 * b.M12 + a.M12 * b.M22,
                M21 = a.M21 * b.M11 + a.M22 * b.M21, M22 = a.M21 * b.M12 + a.M22 * b.M22,
                M41 = a.M41 * b.M11 + a.M42 * b.M21 + b.M41, M42 = a.M41 * b.M12 + a.M42 * b.M22 + b.M42,
            };
        }

        static Matrix Translation(float x, float y) { return new Matrix { M11 = 1, M22 = 1, M41 = x, M42 = y }; }

        static Matrix Rotation(float angle) {
            float c = (float)Math.Cos(angle), s = (float)Math.Sin(angle);
            return new Matrix { M11 = c, M12 = s, M21 = -s, M22 = c };
        }

        /// <summary>
        /// Scaling about scalingCenter along axes turned by scalingRotation, then rotation about
        /// rotationCenter, then translation.
        /// </summary>
        public static Matrix Transformation2D(Vector2 scalingCenter, float scalingRotation, Vector2 scaling, Vector2 rotationCenter, float rotation, Vector2 translation) {
            Matrix m = Translation(-scalingCenter.X, -scalingCenter.Y);
            m = Multiply(m, Rotation(-scalingRotation));
            m = Multiply(m, new Matrix { M11 = scaling.X, M22 = scaling.Y });
            m = Multiply(m, Rotation(scalingRotation));
            m = Multiply(m, Translation(scalingCenter.X - rotationCenter.X, scalingCenter.Y - rotationCenter.Y));
            m = Multiply(m, Rotation(rotation));
            return Multiply(m, Translation(rotationCenter.X + translation.X, rotationCenter.Y + translation.Y));
        }
    }
}
