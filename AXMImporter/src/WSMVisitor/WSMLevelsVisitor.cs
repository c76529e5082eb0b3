/*
 * Creates levels only when visiting the main history, running TranslateLevels in one transaction
 * that fills RevitHelper.LevelMap; on an exception the error is logged and the transaction rolled
 * back, and it is disposed either way.
 */
using System;
using System.Collections;
using System.IO;

using Autodesk.Revit.DB;

using WSMDotNetWrapper;

namespace AXMImporter.WSMVisitor
{
  public class WSMLevelsVisitor : WSMVisitorBase
  {
    public WSMLevelsVisitor(RevitHelper revitHelper, StreamWriter logger, bool isMetric) : base(revitHelper, logger, isMetric) { }

    public void VisitingLevels(UInt64 history, ArrayList levels, bool isMainHistory)
    {
      if (!isMainHistory) {
        return;
      }

      Transaction trans = new Transaction(RevitHelper.Doc);
      try {
        trans.Start("create levels");
        RevitTranslationUtility.TranslateLevels(RevitHelper.Doc, history, levels, RevitHelper.LevelMap);
        trans.Commit();
      } catch (Exception ex) {
        Utils.logException(Logger, ex, "VisitingLevels");
        trans.RollBack();
      } finally {
        trans.Dispose();
      }
    }
  }
}
