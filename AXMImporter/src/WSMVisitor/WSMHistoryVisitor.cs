using System;
using System.Collections.Generic;
using System.IO;

using Autodesk.Revit.DB;

using WSMDotNetWrapper;

namespace AXMImporter.WSMVisitor
{
  public class WSMHistoryVisitor : WSMVisitorBase
  {
    public WSMHistoryVisitor(RevitHelper revitHelper, StreamWriter logger, bool isMetric) : base(revitHelper, logger, isMetric) { }

    /// <summary>
    /// This function does some initialization, but most translating work is done in the
    /// DidVisitHistory function, which is after this function. For some reason, translating whole
    /// works require the visitors visiting the history completely before translating. This is a
    /// little different to the ObjectARX prototype, which does translating work in-line in the
    /// several visitor's functions. The main reason is that
    /// in the Revit SDK, we can't remove an element if there's an instance of the element in the
    /// project.
    /// </summary>
    public void VisitingHistory(UInt64 parentHistory, UInt64 history, bool isParentMainHistory)
    {
      // The main history is registered on first sight with its project document as target and no
      // parent, so lookups of a parent always find an entry.
      if (isParentMainHistory) {
        if (!RevitHelper.FormItGroupInfosOfHistories.ContainsKey(parentHistory)) {
          RevitHelper.FormItGroupInfosOfHistories[parentHistory] = new FormItGroupInfo(parentHistory, RevitHelper.Doc, false, false);
        }

        if (!RevitHelper.HistoryToParentHistory.ContainsKey(parentHistory)) {
          RevitHelper.HistoryToParentHistory[parentHistory] = APIWSMConstants.APIINVALID_ID;
        }
      }

      RevitHelper.HistoryToParentHistory[history] = parentHistory;

      FormItGroupInfo formItGroupInfo = RevitHelper.FormItGroupInfosOfHistories[parentHistory];
      Document familyDoc = formItGroupInfo.familyDoc;
      // Family documents are only created here; instances are placed in DidVisitHistory after the
      // whole history has been visited.
      if (RevitHelper.CreateFamilyDocumentForGroup(familyDoc, history, isParentMainHistory, IsMetric) == null) {
        Utils.log(Logger, $"Create family document for history {history} failed", false);
      }
    }

    public void DidVisitHistory(UInt64 history, bool isTrivial, List<InstanceDataForCreateInstance> instancesData)
    {
      if (!RevitHelper.FormItGroupInfosOfHistories.ContainsKey(history)) {
        return;
      }

      FormItGroupInfo formItGroupInfo = RevitHelper.FormItGroupInfosOfHistories[history];
      Document familyDoc = formItGroupInfo.familyDoc;

      // Reference of current history - generated from reference creation
      // Selection of parent history - generated from group creation
      foreach (var item in instancesData) {
        // Built-in families that failed to load produce no instances and no error here.
        if (formItGroupInfo.bIsGeneratedFromBuiltinRFA) {
          if (formItGroupInfo.bSucceedToLoadBuiltinRFA) {
            IList<ElementId> elementIds = new List<ElementId>();
            RevitHelper.CreateBuiltinInstance(history, item.RelativeTransform, formItGroupInfo.sFamilyType, ref elementIds);
            AssociateElementsWithVisibleParameter(familyDoc, formItGroupInfo.sFamilyType, elementIds);
          }
        } else {
          string familyTypeName = string.Empty;
          RevitHelper.TransformManager.GetFamilyTypeName(item.InstanceOfHistoryPath, ref familyTypeName);

          IList<ElementId> elementIds = new List<ElementId>();
          RevitHelper.CreateInstance(history, item.InstanceID, item.RelativeTransform, formItGroupInfo, familyDoc, familyTypeName, ref elementIds);

          // Instances live in the parent's document, so the flag and visibility are set there
          // rather than in this history's own family.
          ulong parentHistory = RevitHelper.HistoryToParentHistory[history];
          Document parentFormItFamilyDocument = RevitHelper.FormItGroupInfosOfHistories[parentHistory].familyDoc;
          using (Transaction tr = new Transaction(parentFormItFamilyDocument)) {
            try {
              tr.Start("Set the ScaledOrRotated parameter");

              foreach (var instanceId in elementIds) {
                FamilyInstance familyInstance = parentFormItFamilyDocument.GetElement(instanceId) as FamilyInstance;

                if (familyInstance != null) {
                  IList<Parameter> scaledOrRotatedParams = familyInstance.GetParameters(RevitHelper.GetScaledOrRotatedParameterName());
                  foreach (Parameter param in scaledOrRotatedParams) {
                    // The flag is 1 when the instance transform is not a unit-scale vertical
                    // rotation or translation.
                    param.Set(item.IsRelativeTransformTrivial ? 0 : 1);
                  }
                }
              }

              tr.Commit();
            } catch (Exception ex) {
              Utils.logException(Logger, ex, "DidVisitHistory");
              tr.RollBack();
            }
          }

          // When the parent is the project itself there are no family types, so visibility is
          // linked only inside family documents.
          if (parentFormItFamilyDocument.IsFamilyDocument) {
            string parentHistoryFamilyTypeName = string.Empty;
            if (!RevitHelper.TransformManager.GetFamilyTypeName(item.ParentInstanceOfHistoryPath, ref parentHistoryFamilyTypeName)) {
              FormItGroupInfo parentFormItGroupInfo = RevitHelper.FormItGroupInfosOfHistories[parentHistory];

              // Create a new family type for current instance.
              parentHistoryFamilyTypeName = RevitHelper.CreateNewFamilyType(
                  parentFormItFamilyDocument,
                  parentFormItGroupInfo.bIsGeneratedFromRFA,
                  parentFormItGroupInfo.bIsGeneratedFromBuiltinRFA,
                  parentFormItGroupInfo.sFamilyCategory,
                  parentFormItGroupInfo.sFamilyReference,
                  parentFormItGroupInfo.sFamilyType,
                  parentFormItGroupInfo.sFamilyExtraData
                  );

              // Ensure item.ParentInstanceOfHistoryPath not added before.
              RevitHelper.TransformManager.Add(item.ParentInstanceOfHistoryPath, history, isTrivial);
              // Add keeps an existing entry, so this names the path's type whether or not Add
              // succeeded.
              RevitHelper.TransformManager.SetFamilyTypeName(item.ParentInstanceOfHistoryPath, parentHistoryFamilyTypeName);
            }

            AssociateElementsWithVisibleParameter(parentFormItFamilyDocument, parentHistoryFamilyTypeName, elementIds);
          }
        }
      }
    }
  }
}
