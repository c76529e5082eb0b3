/*
 * Keeps a registry keyed by instance path string that records a history ID, whether the final
 * transform is trivial, and a family type name, so visitors can make one family type per path and
 * reuse it. IsTrivial classifies a WSM transform after converting it to a Revit Transform.
 */
using System;
using System.Collections.Generic;

using Autodesk.Revit.DB;

namespace AXMImporter
{
  class InstanceOfHistoryPathData
  {
    public UInt64 HistoryID { get; set; }
    public bool IsFinalTransTrivial { get; set; }
    public string FamilyTypeName { get; set; }

    public InstanceOfHistoryPathData(UInt64 historyID, bool isFinalTransTrivial)
    {
      HistoryID = historyID;
      IsFinalTransTrivial = isFinalTransTrivial;
    }
  }

  public class TransformManager
  {
    Dictionary<string, InstanceOfHistoryPathData> InstanceOfHistoryPaths;

    public TransformManager()
    {
      InstanceOfHistoryPaths = new Dictionary<string, InstanceOfHistoryPathData>();
    }

    /// <summary>
    /// Returns false and leaves the existing entry untouched when the path is already present, so
    /// the first history and trivial flag recorded for a path are kept.
    /// </summary>
    public bool Add(string path, UInt64 historyID, bool isFinalTransTrivial)
    {
      if (InstanceOfHistoryPaths.ContainsKey(path)) {
        return false;
      }

      InstanceOfHistoryPaths[path] = new InstanceOfHistoryPathData(historyID, isFinalTransTrivial);
      return true;
    }

    /// <summary>
    /// Stops at the first entry in dictionary enumeration order with a matching history and a
    /// trivial flag; it outputs that entry's name even when empty, then returns false, without
    /// looking at further entries.
    /// </summary>
    public bool FindTrivialBenchmark(UInt64 history, ref string familyTypeName)
    {
      foreach (var item in InstanceOfHistoryPaths.Values) {
        if (history == item.HistoryID && item.IsFinalTransTrivial) {
          familyTypeName = item.FamilyTypeName;

          return !string.IsNullOrEmpty(item.FamilyTypeName);
        }
      }

      return false;
    }

    /// <summary>
    /// Returns false and stores nothing for a path that Add has not registered.
    /// </summary>
    public bool SetFamilyTypeName(string path, string familyTypeName)
    {
      if (!InstanceOfHistoryPaths.ContainsKey(path)) {
        return false;
      }

      InstanceOfHistoryPaths[path].FamilyTypeName = familyTypeName;

      return true;
    }

    public bool GetFamilyTypeName(string path, ref string familyTypeName)
    {
      if (!InstanceOfHistoryPaths.ContainsKey(path)) {
        return false;
      }

      familyTypeName = InstanceOfHistoryPaths[path].FamilyTypeName;

      return !string.IsNullOrEmpty(InstanceOfHistoryPaths[path].FamilyTypeName);
    }

    /// <summary>
    /// Trivial means identity, or a conformal transform with scale 1 (within 1e-12) that is a pure
    /// translation or whose rotation axis is +Z or -Z, such as a 90° turn about Z plus an offset; a
    /// tilt, a non-uniform scale or a failed axis extraction gives false.
    /// </summary>
    public static bool IsTrivial(WSMDotNetWrapper.APITransf3d trans)
    {
      var revitTransform = AXMImporter_WSMUtility.ConvertWSMTransformToRevitTransform(trans);

      if (revitTransform.IsIdentity) {
        return true;
      }
      if (!revitTransform.IsConformal) {
        return false;
      }
      if (Math.Abs(revitTransform.Scale - 1.0) > 0.000000000001) {
        return false;
      }
      if (revitTransform.IsTranslation) {
        return true;
      }

      Line rotationAxis = null;
      double rotationAngle = 0;
      if (!Utils.extractRotationAxisAndAngle(revitTransform, out rotationAxis, out rotationAngle)) {
        return false;
      }

      if (rotationAxis.Direction.IsAlmostEqualTo(XYZ.BasisZ) || rotationAxis.Direction.Negate().IsAlmostEqualTo(XYZ.BasisZ)) {
        return true;
      } else {
        return false;
      }
    }
  }
}
