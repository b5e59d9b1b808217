/*
 * Extension method that converts a double-precision 4x4 transformation matrix into its
 * single-precision counterpart.
 */
using MeldeRix;

namespace UBVS.Utils
{
  public static class TypeConverter
  {
    public static TransformationMatrixManaged ToFloat(this TransformationMatrixManagedD matrixd)
    {
      var result = new TransformationMatrixManaged();
      for (int row = 0; row < 4; ++row)
        for (int col = 0; col < 4; ++col)
          result[row, col] = (float)matrixd[row, col];
      return result;
    }
  }
}
