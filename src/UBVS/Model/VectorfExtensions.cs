using MeldeRix;

namespace UBVS.Model
{
    public static class VectorfExtensions
    {
        /// <summary>
        /// The format string receives X, Y and Z as arguments {0}, {1} and {2}.
        /// </summary>
        public static string ToString(this Vectorf vector, string format)
        {
            return string.Format(format, vector.X, vector.Y, vector.Z);
        }

        /// <summary>
        /// Applies a transformation matrix (the affine part of the 4x3 matrix) to this
        /// vector.
        /// </summary>
        /// <param name="v">This vector.</param>
        /// <param name="m">The transofrmation to apply with this vector.</param>
        /// <param name="isVector">True if this vector is a vector not a point, the translation of the transformation matrix will not be applied.</param>
        /// <returns>The resulting position vector.</returns>
        public static Vectorf Transform(this Vectorf v, TransformationMatrixManaged m, bool isVector)
        {
            // Directions skip the translation column so that only the rotation and scale apply.
            // Points add column 3. For example, a translation of (5,0,0) moves the point (1,0,0)
            // to (6,0,0) but leaves the direction (1,0,0) unchanged.
            if(isVector)
                return new Vectorf(
                    m[0,0] * v.X + m[0,1] * v.Y + m[0,2] * v.Z,
                    m[1,0] * v.X + m[1,1] * v.Y + m[1,2] * v.Z,
                    m[2,0] * v.X + m[2,1] * v.Y + m[2,2] * v.Z);
            else
                return new Vectorf(
                    m[0,0] * v.X + m[0,1] * v.Y + m[0,2] * v.Z + m[0,3],
                    m[1,0] * v.X + m[1,1] * v.Y + m[1,2] * v.Z + m[1,3],
                    m[2,0] * v.X + m[2,1] * v.Y + m[2,2] * v.Z + m[2,3]);
        }
    }
}
