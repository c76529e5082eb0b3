/*
 * Maps WSM level nodes to Revit levels. Each node reuses an existing level at an almost equal
 * elevation; otherwise a new level is created and given a name made unique against the level names
 * already in use.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using WSMDotNetWrapper;

namespace AXMImporter
{
    internal class RevitTranslationUtility
    {
        /// <summary>
        /// Fills levelMap from each WSM level node id to a Revit level id. If a node appears twice
        /// in the list, its later mapping overwrites the earlier one.
        /// </summary>
        public static void TranslateLevels(Document doc, UInt64 history, ArrayList levels, Dictionary<UInt64, ElementId> levelMap)
        {
            FilteredElementIterator it = new FilteredElementCollector(doc).OfClass(typeof(Level)).GetElementIterator();
            it.Reset();
            List<Level> existingLevels = new List<Level>();

            SortedSet<string> existingLevelNames = new SortedSet<string>();
            while (!it.IsDone())
            {
                Level level = it.Current as Level;
                existingLevels.Add(level);
                existingLevelNames.Add(level.Name);
                it.MoveNext();
            }

            foreach(UInt64 node in levels)
            {
                String levelName;
                Double levelElevation;
                WSMAPI.APIGetLevelDataReadOnly(history, node, out levelName, out levelElevation);

                Boolean foundSameLevel = false;
                foreach(Level l in existingLevels)
                {
                    // The first level within tolerance wins; this includes levels created earlier
                    // in this loop, since each new level is added to existingLevels.
                    if(AXMImporterUtility.almostEqual(l.Elevation, levelElevation))
                    {
                        levelMap[node] = l.Id;
                        foundSameLevel = true;
                        break;
                    }
                }

                //if foundSameLevel is true there is already a level at this elevation,
                // so map it to the level id we found
                if (foundSameLevel)
                {
                    continue;
                }

                //if foundSameLevel is false, we need to create the level
                
                // create the revit level
                Level revitLevel = Level.Create(doc, levelElevation);
                // Adding the new level here lets later nodes at the same elevation reuse it
                // instead of creating a duplicate.
                existingLevels.Add(revitLevel);
                
                //create a mapping
                levelMap[node] = revitLevel.Id;

                //uniquefy the level name
                int ctr = 1;
                string originalLevelName = levelName;
                // The counter starts at 2 for the first clash, e.g. "Level 1" becomes "Level 1
                // (2)" and then "Level 1 (3)" if that name is taken too.
                while (existingLevelNames.Contains(levelName))
                {
                    ctr++;
                    levelName = originalLevelName + " (" + ctr.ToString() + ")";
                }
                revitLevel.Name = levelName;
                // The chosen name is recorded so later nodes in this call cannot reuse it.
                existingLevelNames.Add(levelName);
            }
        }
    }
}
