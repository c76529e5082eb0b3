/*
 * Holds the helper, logger and unit flag shared by every visitor, and binds new elements to a
 * family type's visibility parameter.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Autodesk.Revit.DB;

using WSMDotNetWrapper;

namespace AXMImporter.WSMVisitor
{
  public class WSMVisitorBase
  {
    protected RevitHelper RevitHelper;
    protected StreamWriter Logger;
    protected bool IsMetric;

    public WSMVisitorBase(RevitHelper revitHelper, StreamWriter logger, bool isMetric)
    {
      RevitHelper = revitHelper;
      Logger = logger;
      IsMetric = isMetric;
    }

    /// <summary>
    /// Returns false for a project document or when an exception rolls back the transaction;
    /// otherwise it commits and returns true, even when the visibility parameter is missing or no
    /// element carries IS_VISIBLE_PARAM. Each found element's visibility is linked to the parameter
    /// named for familyTypeName.
    /// </summary>
    protected bool AssociateElementsWithVisibleParameter(Document familyDoc, string familyTypeName, IList<ElementId> elemIds)
    {
      if (!familyDoc.IsFamilyDocument) {
        return false;
      }

      FamilyManager mgr = familyDoc.FamilyManager;

      using (Transaction t = new Transaction(familyDoc)) {
        try {
          t.Start("Set Visibility");

          string visibilityParameterName = RevitHelper.GetVisibilityParameterNameByFamilyTypeName(familyTypeName);
          FamilyParameter para = mgr.get_Parameter(visibilityParameterName);

          if (para != null) {
            foreach (ElementId id in elemIds) {
              Element element = familyDoc.GetElement(id);
              if (element != null) {
                Parameter p = element.get_Parameter(BuiltInParameter.IS_VISIBLE_PARAM);
                if (p != null) {
                  mgr.AssociateElementParameterToFamilyParameter(p, para);
                }
              }
            }
          }

          t.Commit();
        } catch (Exception ex) {
          t.RollBack();
          Utils.logException(Logger, ex, "AssociateElementsWithVisibleParameter");
          return false;
        }
      }

      return true;
    }
  }
}
