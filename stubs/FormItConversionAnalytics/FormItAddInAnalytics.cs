// Stand-in for the usage-analytics client: each event or exception becomes one line in a log file
// in the temp folder; nothing is sent anywhere.
using System;
using System.IO;

namespace FormItConversionAnalytics
{
    public static class FormItAddInAnalytics
    {
        public enum EventCategoryTypes
        {
            RibbonUI,
            ConversionProcessSuccess,
            ConversionProcessWarning,
            SystemActionSuccess,
            SystemActionFailure,
            UserActionCancel,
        }

        public enum EventActionTypes
        {
            Open,
            GetSum,
            GetValue,
            SetValue,
            LoadFamilyFromFile,
        }

        private static readonly object fileLock = new object();

        public static string LogPath
        {
            get { return Path.Combine(Path.GetTempPath(), "FormItConversionAnalytics.log"); }
        }

        public static void logEvent(EventCategoryTypes category, EventActionTypes action, string label, int? value = null)
        {
            Append(category + "\t" + action + "\t" + label + (value.HasValue ? "\t" + value.Value : ""));
        }

        public static void logException(Exception ex)
        {
            Append("Exception\t" + ex.GetType().FullName + "\t" + ex.Message.Replace(Environment.NewLine, " "));
        }

        private static void Append(string line)
        {
            lock (fileLock)
                File.AppendAllText(LogPath, DateTime.Now.ToString("s") + "\t" + line + Environment.NewLine);
        }
    }
}
