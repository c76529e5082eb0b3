using System;
using System.Collections.Generic;
using System.Linq;

namespace AXMImporter
{
    /// <summary>
    /// Keep track of names already assigned to objects of this import.
    /// </summary>
    public class ObjectNameGenerator
    {
        /// <summary>
        /// Gets the single shared instance.
        /// </summary>
        public static ObjectNameGenerator Instance
        {
            get
            {
                // The instance is created on first use, and its recorded names are kept for every
                // later import in the process.
                if (instance == null)
                {
                    instance = new ObjectNameGenerator();
                }
                return instance;
            }
        }

        private static ObjectNameGenerator instance = null;

        /// <summary>
        /// Gets the non-owned name.
        /// </summary>
        /// <param name="projectTitle">The project title.</param>
        /// <param name="nHistory">The n history.</param>
        /// <param name="nonOwnedId">The non owned identifier.</param>
        /// <returns></returns>
        public string getNonOwnedName(string projectTitle, ulong nHistory, ulong nonOwnedId)
        {
            string objectName = null;
            bool reportAreaByLevel;

            // The name read from the modelling history is recorded like any other, so later
            // duplicates of it get an index.
            WSMDotNetWrapper.WSMAPI.APIGetObjectPropertiesReadOnly(nHistory, nonOwnedId, out objectName, out reportAreaByLevel);

            return getUniqueName(projectTitle, objectName, false);
        }

        /// <summary>
        /// Checks if there is another objectName with this name.  If so, it generates a new name that should be unique
        /// by appending an increasing positive integer to the name.
        /// </summary>
        /// <param name="projectTitle">The project the name belongs to.</param>
        /// <param name="name">Text to turn into a unique objectName.</param>
        /// <param name="addIndex">If true, always append an index, skipping any existing objects with the same name.</param>
        /// <returns></returns>
        public string getUniqueName(string projectTitle, string name, bool addIndex)
        {
            // Names are tracked per project title, so the same name can be handed out once in each
            // project.
            if (!mProjectsNameList.ContainsKey(projectTitle))
            {
                mProjectsNameList[projectTitle] = new List<string>();
            }

            string uniqueName = name;

            // A null or empty name is returned unchanged without an index, but it is still
            // recorded.
            if (!string.IsNullOrEmpty(name))
            {
                if (addIndex || mProjectsNameList[projectTitle].Contains(name))
                {
                    int i = 1;
                    do
                    {
                        // The index is appended with no separator. If "Wall" and "Wall1" are
                        // taken, the result is "Wall2". With addIndex the first result is "Wall1"
                        // even when "Wall" is free.
                        uniqueName = name + i;
                        i++;
                    }
                    while (mProjectsNameList[projectTitle].Contains(uniqueName));
                }
            }

            mProjectsNameList[projectTitle].Add(uniqueName);
            return uniqueName;
        }

        /// <summary>
        /// Add a name to the list
        /// </summary>
        /// <param name="projectTitle"></param>
        /// <param name="name"></param>
        public void addSkipName(string projectTitle, string name)
        {
            if (!mProjectsNameList.ContainsKey(projectTitle))
            {
                mProjectsNameList[projectTitle] = new List<string>();
            }
            // Empty names and names already present are ignored, so reserving the same name twice
            // records it once. A reserved name forces later getUniqueName calls to append an
            // index.
            if (!string.IsNullOrEmpty(name) && !mProjectsNameList[projectTitle].Contains(name))
            {
                mProjectsNameList[projectTitle].Add(name);
            }
        }


        /// <summary>
        /// Private constructor.
        /// </summary>
        private ObjectNameGenerator()
        {
        }

        private Dictionary<string, List<string>> mProjectsNameList = new Dictionary<string, List<string>>();
    }
}
