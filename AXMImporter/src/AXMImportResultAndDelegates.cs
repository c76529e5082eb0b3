/*
 * Defines the three import outcomes and the callback signatures that the WSM visitor classes
 * implement; histories, instances and bodies pass through them as UInt64 IDs, and instance paths
 * as strings.
 */
using System;
using System.Collections.Generic;
using System.Collections;

using Autodesk.Revit.DB;

using WSMDotNetWrapper;
using AXMImporter.WSMVisitor;

namespace AXMImporter
{
  public enum AXMImportResult
  {
    Success,
    Failure,
    FileIsNewer
  }

  // Visitor delegates.
  public delegate void BodyVisitDelegate(UInt64 originalHistory, UInt64 history, UInt64 instance, string instancestr, UInt64 originalBody, UInt64 body);
  
  /// <summary>
  /// WSMHistoryVisitor.VisitingHistory matches this signature and DidVisitHistory matches the next
  /// one: the first runs on entering a history, the second after its contents are visited.
  /// </summary>
  public delegate void HistoryVisitDelegate(UInt64 parentHistory, UInt64 history, bool isParentMainHistory);

  public delegate void HistoryDidVisitDelegate(UInt64 history, bool isTrivial, List<InstanceDataForCreateInstance> instancesData);

  public delegate void LevelsVisitDelegate(UInt64 history, ArrayList levels, bool isMainHistory);

  public delegate void EdgesVisitDelegate(UInt64 originalHistory, UInt64 history, UInt64 instance, string instancestr, ArrayList edges);

  public delegate void FacesVisitDelegate(UInt64 originalHistory, UInt64 history, UInt64 instance, string instancestr, ArrayList faces);
}
