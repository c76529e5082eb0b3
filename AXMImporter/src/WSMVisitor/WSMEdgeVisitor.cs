using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

using Autodesk.Revit.DB;

using WSMDotNetWrapper;

namespace AXMImporter.WSMVisitor
{
  public class WSMEdgeVisitor : WSMVisitorBase
  {
    public WSMEdgeVisitor(RevitHelper revitHelper, StreamWriter logger, bool isMetric) : base(revitHelper, logger, isMetric) { }

    public void VisitingEdges(UInt64 originalHistory, UInt64 history, UInt64 instance, string instancestr, ArrayList edges)
    {
      if (instance == APIWSMConstants.APIINVALID_ID) {
        // Create a reference family
        string categoryName = string.Empty;
        string templatePath = RevitHelper.GetFamilyTemplatePath(categoryName, IsMetric);
        var familyDoc = RevitAPIUtils.CreateFamilyDocument(RevitHelper.App, RevitHelper.Doc, templatePath, false, Logger);
        IList<ElementId> elementIds = new List<ElementId>();
        bool bSuccess = TranslateUtils.TranslateNonownedEdges(RevitHelper.App, familyDoc, history, edges, Logger, ref elementIds);

        // Finish the reference
        ElementId referencedElemID = ElementId.InvalidElementId;

        if (bSuccess) {
          referencedElemID = RevitHelper.LoadFamilyToDoc(familyDoc, RevitHelper.LowestLevel.GetPlaneReference(), null, Logger);
#if DEBUG
          View activeView = RevitHelper.Doc.ActiveView;
          var builder = new OverrideGraphicSettingsBuilderForDebug(RevitHelper.Doc, activeView.ViewTemplateId == ElementId.InvalidElementId);
          builder.OverrideElement(referencedElemID);
          builder.Apply(activeView);
#endif
        }

        familyDoc.Close(false);
      } else {
        if (RevitHelper.FormItGroupInfosOfHistories.ContainsKey(originalHistory)) {
          FormItGroupInfo formItGroupInfo = RevitHelper.FormItGroupInfosOfHistories[originalHistory];
          Document groupDoc = formItGroupInfo.familyDoc;

          IList<ElementId> elementIds = new List<ElementId>();
          bool bSuccess = TranslateUtils.TranslateNonownedEdges(RevitHelper.App, groupDoc, history, edges, Logger, ref elementIds);

          if (bSuccess) {
            string familyTypeName = string.Empty;
            if (!RevitHelper.TransformManager.GetFamilyTypeName(instancestr, ref familyTypeName)) {
              familyTypeName = RevitHelper.CreateNewFamilyType(groupDoc,
                                                               formItGroupInfo.bIsGeneratedFromRFA,
                                                               formItGroupInfo.bIsGeneratedFromBuiltinRFA,
                                                               formItGroupInfo.sFamilyCategory,
                                                               formItGroupInfo.sFamilyReference,
                                                               formItGroupInfo.sFamilyType,
                                                               formItGroupInfo.sFamilyExtraData);
              RevitHelper.TransformManager.SetFamilyTypeName(instancestr, familyTypeName);
            }

            AssociateElementsWithVisibleParameter(groupDoc, familyTypeName, elementIds);
          }
        }
      }
    }
  }
}
