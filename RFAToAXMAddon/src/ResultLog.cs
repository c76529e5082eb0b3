/*
 * Collects the paths of files and folders handled by a conversion run, one list per outcome, and
 * writes them as a plain text report named result.txt in the output folder. AddFile can be called
 * from several threads: it locks the target list and ignores duplicates. hasFailure and the
 * report's headline both check the failure lists. Successes only affect the headline and are not
 * listed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace RFAToAXMAddon
{
    public class ResultLog
    {
        public enum ResultLogType { GenerateSuccess, GenerateFailed,  FileNotSupported, UploadFailed, UploadOverwritten, NoFileReadPermission, NoDirectoryReadPermission}

        /// <summary>
        /// This prefix is removed from every listed path in the report, so entries appear relative
        /// to the source folder.
        /// </summary>
        private string inputPath;
        private string outputPath;
        private LinkedList<string> generateSuccessFileList = new LinkedList<string>();
        private LinkedList<string> generateFailedFileList = new LinkedList<string>();
        private LinkedList<string> notSupportedFileList = new LinkedList<string>();
        private LinkedList<string> uploadFailedFileList = new LinkedList<string>();
        private LinkedList<string> uploadOverwrittenFileList = new LinkedList<string>();
        private LinkedList<string> noReadPermissionFileList = new LinkedList<string>();
        private LinkedList<string> noReadPermissionDirectoryList = new LinkedList<string>();

        public ResultLog(string inputPath, string outputPath)
        {
            this.inputPath = inputPath;
            this.outputPath = outputPath;
        }

        public string getPath()
        {
            return Path.Combine(outputPath, "result.txt");
        }

        /// <summary>
        /// Successes and overwritten uploads do not count as failures, so a run whose only entries
        /// are overwrites reports no failure.
        /// </summary>
        public bool hasFailure()
        {
            return (generateFailedFileList.Count > 0 || notSupportedFileList.Count > 0 || uploadFailedFileList.Count > 0 || noReadPermissionFileList.Count > 0 || noReadPermissionDirectoryList.Count > 0);
        }

        /// <summary>
        /// A type with no list gets null from getList and is ignored. Contains is a linear scan, so
        /// each add takes time in proportion to the list's length.
        /// </summary>
        public void AddFile(string filePath, ResultLog.ResultLogType type)
        {
            LinkedList<string> list = getList(type);
            if( list != null)
            {
                lock(list)
                {
                    if( !list.Contains(filePath))
                    {
                        list.AddLast(filePath);
                    }
                }
            }            
       }

        /// <summary>
        /// Overwrites any earlier result.txt. Sections are written in a fixed order, and each one
        /// is printed even when empty, with just its header and a blank line. I/O errors are caught
        /// and printed to the console, so the caller gets no exception.
        /// </summary>
        public void Save()
        {
            try
            {
                StreamWriter sw = new StreamWriter(getPath(), false);
                sw.WriteLine("RESULT");
                sw.WriteLine("Conversion from RFA to AXMF is " + getResultString());
                sw.WriteLine();

                sw.WriteLine("DETAIL INFO");
                sw.WriteLine();
                this.writeSection(sw, "The following files are not supported and skipped", this.notSupportedFileList);
                this.writeSection(sw, "The following files had problem during conversion", this.generateFailedFileList);
                this.writeSection(sw, "The following files had problem during uploading", this.uploadFailedFileList);
                this.writeSection(sw, "The following files were overwritten with the latest version", this.uploadOverwrittenFileList);
                this.writeSection(sw, "No permission to read the following files", this.noReadPermissionFileList);
                this.writeSection(sw, "No permission to read the following directories", this.noReadPermissionDirectoryList);
                sw.Flush();
                sw.Close();
            }
            catch(Exception e)
            {
                Console.Write(e.ToString());
            }
        }

        private void writeSection(StreamWriter sw, string sectionHeader, LinkedList<string> fileList)
        {
            sw.WriteLine(sectionHeader);
            foreach (string file in fileList)
            {
                // Replace removes every occurrence of inputPath; for example, input C:\Fam and
                // file C:\Fam\Chairs\a.rfa gives \Chairs\a.rfa.
                sw.WriteLine(file.Replace(this.inputPath, ""));
            }
            sw.WriteLine();
        }

        /// <summary>
        /// With at least one success, the result is SUCCEEDED if no failure list has entries and
        /// PARTIALLY FAILED otherwise. With no success at all it is FAILED, even when nothing
        /// failed, such as when no file was processed.
        /// </summary>
        private string getResultString()
        {
            if (this.generateSuccessFileList.Count > 0)
            {
                if (this.generateFailedFileList.Count > 0 ||
                    this.notSupportedFileList.Count > 0 ||
                    this.uploadFailedFileList.Count > 0 ||
                    this.noReadPermissionFileList.Count > 0 ||
                    this.noReadPermissionDirectoryList.Count > 0)
                {
                    return "PARTIALLY FAILED";
                }
                else
                {
                    return "SUCCEEDED";
                }
            }
            else
            {
                return "FAILED";
            }
        }

        /// <summary>
        /// Maps each enum value to its list; the default branch handles values outside the enum,
        /// such as a cast integer.
        /// </summary>
        private LinkedList<string> getList(ResultLog.ResultLogType type)
        {
            switch (type)
            {
                case ResultLog.ResultLogType.GenerateSuccess:
                    return this.generateSuccessFileList;
                case ResultLog.ResultLogType.GenerateFailed:
                    return this.generateFailedFileList;
                case ResultLog.ResultLogType.FileNotSupported:
                    return this.notSupportedFileList;
                case ResultLog.ResultLogType.UploadFailed:
                    return this.uploadFailedFileList;
                case ResultLog.ResultLogType.UploadOverwritten:
                    return this.uploadOverwrittenFileList;
                case ResultLog.ResultLogType.NoFileReadPermission:
                    return this.noReadPermissionFileList;
                case ResultLog.ResultLogType.NoDirectoryReadPermission:
                    return this.noReadPermissionDirectoryList;
                default:
                    return null;
            }
        }
    }
}
