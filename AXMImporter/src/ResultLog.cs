using System;
using System.Collections.Generic;
using System.IO;

namespace AXMImporter
{
    /// <summary>
    /// Collects the family files of a reload by outcome and writes them as result.txt in the output
    /// folder.
    /// </summary>
    public class ResultLog
    {
        public enum ResultLogType { FileNotFound, ReloadFailed, InstanceChangeFailed }

        private string outputPath;
        private LinkedList<string> fileNotFoundList = new LinkedList<string>();
        private LinkedList<string> reloadFailedList = new LinkedList<string>();
        private LinkedList<string> instanceChangeFailedList = new LinkedList<string>();

        public ResultLog(string outputPath)
        {
            this.outputPath = outputPath;
        }

        public string getPath()
        {
            return Path.Combine(outputPath, "result.txt");
        }

        public bool hasFailure()
        {
            return (fileNotFoundList.Count > 0 || reloadFailedList.Count > 0 || instanceChangeFailedList.Count > 0);
        }

        /// <summary>
        /// A path already in the list of its type is not added again.
        /// </summary>
        public void AddFile(string filePath, ResultLog.ResultLogType type)
        {
            LinkedList<string> list = getList(type);
            if (!list.Contains(filePath))
            {
                list.AddLast(filePath);
            }
        }

        /// <summary>
        /// Replaces any existing result.txt. Any error is written to the console and not rethrown.
        /// </summary>
        public void Save()
        {
            try
            {
                using (StreamWriter sw = new StreamWriter(getPath(), false))
                {
                    sw.WriteLine("RESULT");
                    sw.WriteLine("Reload of families is " + (hasFailure() ? "FAILED" : "SUCCEEDED"));
                    sw.WriteLine();

                    sw.WriteLine("DETAIL INFO");
                    sw.WriteLine();
                    writeSection(sw, "The following family files were not found", fileNotFoundList);
                    writeSection(sw, "The following family files failed to reload", reloadFailedList);
                    writeSection(sw, "The instances of the following family files failed to change type", instanceChangeFailedList);
                }
            }
            catch (Exception e)
            {
                Console.Write(e.ToString());
            }
        }

        private void writeSection(StreamWriter sw, string sectionHeader, LinkedList<string> fileList)
        {
            sw.WriteLine(sectionHeader);
            foreach (string file in fileList)
            {
                sw.WriteLine(file);
            }
            sw.WriteLine();
        }

        private LinkedList<string> getList(ResultLog.ResultLogType type)
        {
            switch (type)
            {
                case ResultLog.ResultLogType.FileNotFound:
                    return fileNotFoundList;
                case ResultLog.ResultLogType.ReloadFailed:
                    return reloadFailedList;
                default:
                    return instanceChangeFailedList;
            }
        }
    }
}
