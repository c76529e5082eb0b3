using System;
using Autodesk.Revit.DB;

namespace AXMImporter
{
    /// <summary>
    /// What the import keeps per group history: the family document built or opened for it, the
    /// family information the model stores for the group, and, for a built-in family file, the file
    /// and the id of the family loaded from it. Ordered by history id, so it can sit in a SortedSet.
    /// </summary>
    public class FormItGroupInfo : IComparable<FormItGroupInfo>
    {
        public UInt64 historyId;
        public Document familyDoc;
        public bool bIsGeneratedFromRFA;
        public bool bIsGeneratedFromBuiltinRFA;
        public string sFamilyCategory;
        public string sFamilyReference;
        public string sFamilyType;
        public string sFamilyExtraData;
        public bool bSucceedToLoadBuiltinRFA;
        public string m_rfaPath;
        public ElementId m_familyId;

        public FormItGroupInfo(UInt64 historyId, Document familyDoc, bool bIsGeneratedFromRFA, bool bIsGeneratedFromBuiltinRFA)
            : this(historyId, familyDoc, bIsGeneratedFromRFA, bIsGeneratedFromBuiltinRFA, string.Empty, string.Empty, string.Empty, string.Empty)
        {
        }

        public FormItGroupInfo(UInt64 historyId, Document familyDoc, bool bIsGeneratedFromRFA, bool bIsGeneratedFromBuiltinRFA,
                               string sFamilyCategory, string sFamilyReference, string sFamilyType, string sFamilyExtraData)
            : this(historyId, familyDoc, bIsGeneratedFromRFA, bIsGeneratedFromBuiltinRFA, sFamilyCategory, sFamilyReference, sFamilyType, sFamilyExtraData, false, null, null)
        {
        }

        public FormItGroupInfo(UInt64 historyId, Document familyDoc, bool bIsGeneratedFromRFA, bool bIsGeneratedFromBuiltinRFA,
                               string sFamilyCategory, string sFamilyReference, string sFamilyType, string sFamilyExtraData,
                               bool bSucceedToLoadBuiltinRFA, string rfaPath, ElementId familyId)
        {
            this.historyId = historyId;
            this.familyDoc = familyDoc;
            this.bIsGeneratedFromRFA = bIsGeneratedFromRFA;
            this.bIsGeneratedFromBuiltinRFA = bIsGeneratedFromBuiltinRFA;
            this.sFamilyCategory = sFamilyCategory;
            this.sFamilyReference = sFamilyReference;
            this.sFamilyType = sFamilyType;
            this.sFamilyExtraData = sFamilyExtraData;
            this.bSucceedToLoadBuiltinRFA = bSucceedToLoadBuiltinRFA;
            this.m_rfaPath = rfaPath;
            this.m_familyId = familyId;
        }

        public int CompareTo(FormItGroupInfo other)
        {
            return historyId.CompareTo(other.historyId);
        }
    }
}
