/*
 * Supplies numeric helpers that turn a Revit Transform into a rotation axis and angle:
 * extractRotationAxisAndAngle builds a 3x3 matrix, convertMatrix3x3ToQuaternion derives a
 * quaternion, and safeASin turns its vector length into an angle, all using the shared 1e-9
 * tolerance. Logging and small Revit and WSM wrappers sit alongside.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace AXMImporter
{
  public class Utils
  {
    static double DOUBLE_EPS = 0.000000001;

    public static bool almostZero(double dd)
    {
      return Math.Abs(dd) <= Utils.DOUBLE_EPS;
    }

    /// <summary>
    /// Relative comparison: the allowed gap is 1e-9 times |d1|+|d2|, so 1.0 and 1.0000000005 match
    /// (gap 5e-10, limit about 2e-9), and values whose magnitudes sum below 1e-9 always match.
    /// </summary>
    static bool almostEqual(double d1, double d2)
    {
      double maxVal = Math.Abs(d1) + Math.Abs(d2);
      if (maxVal < Utils.DOUBLE_EPS) {
        return true;
      }
      return Math.Abs(d1 - d2) <= maxVal * Utils.DOUBLE_EPS;
    }

    /// <summary>
    /// Fills quaternion as (w, x, y, z) from squared-component formulas on the diagonal, snapping
    /// tiny squares to 0 so Sqrt never sees a small negative from rounding; returns false when
    /// off-diagonal terms disagree with the component products.
    /// </summary>
    static bool convertMatrix3x3ToQuaternion(double[,] mat, double[] quaternion)
    {
      double trace = 0;
      for (int i = 0; i < 3; i++) {
        trace += mat[i, i];
      }

      double q0Squared = (1 + trace) / 4;
      if (almostZero(q0Squared)) {
        q0Squared = 0;
      }

      quaternion[0] = Math.Sqrt(q0Squared);

      for (int i = 1; i < 4; i++) {
        int j = i % 3;
        int k = (i + 1) % 3;

        double qiSquared = q0Squared - (mat[j, j] + mat[k, k]) / 2;
        if (almostZero(qiSquared)) {
          qiSquared = 0;
        }

        quaternion[i] = Math.Sqrt(qiSquared);
      }

      // Square roots lose signs, so the first non-zero component is taken as positive and each
      // later one is negated when its product with it equals minus the off-diagonal term. For 90°
      // about Z, w = z = 0.7071 and (mat[1,0] - mat[0,1]) / 4 = 0.5 = w·z, so z stays positive.
      for (int i = 0; i < 4; ++i) {
        if (!almostZero(quaternion[i])) {
          for (int j = i + 1; j < 4; ++j) {
            double q1q2 = quaternion[i] * quaternion[j];

            double sum = 0;

            if (i == 0) {
              int k = (j + 1) % 3;
              int k2 = (j) % 3;
              sum = (mat[k, k2] - mat[k2, k]) / 4;
            } else {
              int k = (i - 1) % 3;
              int k2 = (j - 1) % 3;
              sum = (mat[k, k2] + mat[k2, k]) / 4;
            }

            if (!almostEqual(Math.Abs(q1q2), Math.Abs(sum))) {
              return false;
            }

            if (almostZero(q1q2 + sum)) {
              quaternion[j] = -quaternion[j];
            }
          }

          break;
        }
      }

      return true;
    }

    /// <summary>
    /// Inputs within 1e-9 beyond ±1 are clamped to ±1 so rounding cannot make Math.Asin return NaN;
    /// anything further out throws ArgumentException.
    /// </summary>
    public static double safeASin(double a)
    {
      if (a > (1 + DOUBLE_EPS)) {
        throw new ArgumentException(" asin of number > 1 taken");
      }
      if (a < (-1 - DOUBLE_EPS)) {
        throw new ArgumentException(" asin of number < -1 taken");
      }
      if (a > 1) {
        return Math.Asin(1);
      }
      if (a < -1) {
        return Math.Asin(-1);
      }
      return Math.Asin(a);
    }

    /// <summary>
    /// Yields an unbound line through the origin along the axis and angle 2·asin(|(x, y, z)|),
    /// which lies in 0 to π because w is non-negative; a near-zero axis vector gives angle 0 about
    /// +Z, and a failed quaternion or a length above 1 returns false.
    /// </summary>
    public static bool extractRotationAxisAndAngle(Transform instTransform, out Line line, out double angle)
    {
      double[] quaternion = new double[4];

      double[,] rotationMatrix3x3 = new double[3, 3];
      // Dividing each basis vector by Scale strips a uniform scale so the matrix holds a pure
      // rotation; basis vectors then become its columns.
      XYZ[] instCoordSysAxes = new XYZ[3] { instTransform.BasisX / instTransform.Scale, instTransform.BasisY / instTransform.Scale, instTransform.BasisZ / instTransform.Scale };

      line = null;
      angle = 0;

      for (int i = 0; i < 3; ++i) {
        for (int j = 0; j < 3; ++j) {
          rotationMatrix3x3[j, i] = instCoordSysAxes[i][j];
        }
      }

      if (!convertMatrix3x3ToQuaternion(rotationMatrix3x3, quaternion)) {
        return false;
      }

      XYZ vectorParallelToAxis = new XYZ(quaternion[1], quaternion[2], quaternion[3]);
      double lengthOfvectorParallelToAxis = vectorParallelToAxis.GetLength();

      if (almostZero(lengthOfvectorParallelToAxis)) {
        angle = 0;
        vectorParallelToAxis = new XYZ(0, 0, 1);
      } else {
        if (almostEqual(lengthOfvectorParallelToAxis, 1.0)) {
          lengthOfvectorParallelToAxis = 1.0;
        } else if (lengthOfvectorParallelToAxis > 1) {
          return false;
        }
        angle = 2.0 * Utils.safeASin(lengthOfvectorParallelToAxis);
      }

      XYZ normalizedDirection = vectorParallelToAxis.Normalize();
      line = Line.CreateUnbound(XYZ.Zero, normalizedDirection);
      return true;
    }

    /// <summary>
    /// Crosses the line with the first of X, Y, Z not parallel to it, giving a unit vector
    /// perpendicular to the line; for a line along +X, Y is chosen and the result is +Z.
    /// </summary>
    public static XYZ getNormalizedNormalOfPlaneContainingLine(XYZ line)
    {
      var normalizedInputLine = line.Normalize();

      XYZ chosenDirection = null;
      if (!normalizedInputLine.CrossProduct(XYZ.BasisX).IsZeroLength()) {
        chosenDirection = XYZ.BasisX;
      } else if (!normalizedInputLine.CrossProduct(XYZ.BasisY).IsZeroLength()) {
        chosenDirection = XYZ.BasisY;
      } else {
        chosenDirection = XYZ.BasisZ;
      }

      return line.CrossProduct(chosenDirection).Normalize();
    }

    /// <summary>
    /// Writes to the console when forced or when no logger is given; otherwise writes to the logger
    /// and flushes after every message.
    /// </summary>
    public static void log(StreamWriter logger, string message, bool forceOutputToConsole = false)
    {
      if (forceOutputToConsole || logger == null) {
        Console.WriteLine(message);
        return;
      }

      logger.WriteLine(message);
      logger.Flush();
    }

    public static void logException(StreamWriter logger, Exception ex, string functionName, bool forceOutputToConsole = false)
    {
      log(logger, $"Exception in {functionName}: {ex.Message}", forceOutputToConsole);
    }

    /// <summary>
    /// True only when the WSM query succeeds and lists at least one group and instance pair
    /// referencing the history.
    /// </summary>
    public static bool IsWSMHistoryAGroupReferencedHistory(UInt64 historyID)
    {
      List<Tuple<UInt64, UInt64>> groupIDInstanceIDPairs = null;
      if (!WSMDotNetWrapper.WSMAPI.APIGetHistoryReferencingGroupsReadOnly(historyID, out groupIDInstanceIDPairs)) {
        return false;
      }

      return groupIDInstanceIDPairs != null && groupIDInstanceIDPairs.Count > 0;
    }

    /// <summary>
    /// Places a non-structural instance at the origin through FamilyCreate in a family document or
    /// Create in a project, returning InvalidElementId when no instance comes back.
    /// </summary>
    public static ElementId createNewFamilyInstance(Document doc, FamilySymbol familySymbol)
    {
      FamilyInstance familyInstance = null;

      if (doc.IsFamilyDocument) {
        familyInstance = doc.FamilyCreate.NewFamilyInstance(XYZ.Zero, familySymbol, StructuralType.NonStructural);
      } else {
        familyInstance = doc.Create.NewFamilyInstance(XYZ.Zero, familySymbol, StructuralType.NonStructural);
      }

      if (familyInstance == null) {
        return ElementId.InvalidElementId;
      }

      return familyInstance.Id;
    }
  }
}
