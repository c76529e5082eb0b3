/*
 * Translates one WSM body into Revit geometry along one of two paths. With an invalid instance ID,
 * the body goes into a temporary family document made from the empty-category template; that
 * family is loaded into the project at the lowest level, the document is closed unsaved, and the
 * loaded element is tied to levels. Otherwise the body goes into the group family document
 * registered for the original history, and its elements are bound to a family type's visibility
 * parameter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Collections;

using Autodesk.Revit.DB;

using WSMDotNetWrapper;

namespace AXMImporter.WSMVisitor
{
  public class WSMBodyVisitor : WSMVisitorBase
  {
    public WSMBodyVisitor(RevitHelper revitHelper, StreamWriter logger, bool isMetric) : base(revitHelper, logger, isMetric) { }

    public void VisitingBody(UInt64 originalHistory, UInt64 history, UInt64 instance, string instancestr, UInt64 originalBody, UInt64 body)
    {
      if (instance == APIWSMConstants.APIINVALID_ID) {
        // Create a reference family
        string categoryName = string.Empty;
        string templatePath = RevitHelper.GetFamilyTemplatePath(categoryName, IsMetric);
        var familyDoc = RevitAPIUtils.CreateFamilyDocument(RevitHelper.App, RevitHelper.Doc, templatePath, false, Logger);

        // The name, built from the document title, history and body, is passed both to the
        // translation and to the family load.
        string sName = ObjectNameGenerator.Instance.getNonOwnedName(RevitHelper.Doc.Title, history, body);
        IList<ElementId> elementIds = new List<ElementId>();
        bool bSuccess = TranslateUtils.TranslateBody(RevitHelper.App, RevitHelper.Doc, familyDoc, history, body, sName,
                                                     categoryName, Logger, ref elementIds);

        ElementId referencedElemID = ElementId.InvalidElementId;

        if (bSuccess) {
          referencedElemID = RevitHelper.LoadFamilyToDoc(familyDoc, RevitHelper.LowestLevel.GetPlaneReference(), sName, Logger);
        }

        // The temporary family document is closed without saving on success and on failure alike.
        familyDoc.Close(false);

        // Create an element in the main document
        if (referencedElemID != ElementId.InvalidElementId) {
          RevitHelper.AssociateLevelsWithElement(originalHistory, originalBody, referencedElemID);
        }
      } else {
        // Create a group family in the main document
        if (RevitHelper.FormItGroupInfosOfHistories.ContainsKey(originalHistory)) {
          FormItGroupInfo formItGroupInfo = RevitHelper.FormItGroupInfosOfHistories[originalHistory];
          Document groupDoc = formItGroupInfo.familyDoc;
          IList<ElementId> elementIds = new List<ElementId>();

          string sName = ObjectNameGenerator.Instance.getNonOwnedName(RevitHelper.Doc.Title, history, body);
          bool bSuccess = TranslateUtils.TranslateBody(RevitHelper.App, RevitHelper.Doc, groupDoc, history, body, sName,
                                                       formItGroupInfo.sFamilyCategory, Logger, ref elementIds);

          // Groups built from a built-in RFA get no family type or visibility binding here.
          if (bSuccess && !formItGroupInfo.bIsGeneratedFromBuiltinRFA) {
            string familyTypeName = string.Empty;
            // A type name already stored for this instance path is reused; otherwise a new type is
            // created and passed to TransformManager for the path, so later edges and faces of the
            // same instance can share it.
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
