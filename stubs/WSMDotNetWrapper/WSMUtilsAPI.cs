// Stand-in for the utility part of the solid-modeling kernel's wrapper: the name of a history that
// groups place. Only the members the parts call.
using System;

namespace WSMUtilsDotNetWrapper
{
    public static class WSMUtilsAPI
    {
        /// <summary>The history's name when a group places it; empty otherwise.</summary>
        public static string GetGroupHistoryName(UInt64 nHistoryId)
        {
            WSMDotNetWrapper.History history = WSMDotNetWrapper.History.Find(nHistoryId);
            return history != null && history.ReferencingGroups().Count > 0 ? history.Name : string.Empty;
        }
    }
}
