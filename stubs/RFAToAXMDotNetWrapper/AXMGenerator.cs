// Stand-in for the SAT-to-AXM converter: reads the SAT polygon list (one face a line, "x y z" per
// corner) and writes an .axmf in the kernel stand-in's model format: a main history placing, once
// where it is drawn, a history that holds the faces as one body and carries the family
// information. Only the members the parts call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace RFAToAXMDotNetWrapper
{
    /// <summary>Where a model came from: a family file or not, a built-in library one or not, its category, reference file, type and extra data.</summary>
    public class FamilyInformation
    {
        internal readonly bool IsGeneratedFromRFA;
        internal readonly bool IsBuiltin;
        internal readonly string Category;
        internal readonly string Reference;
        internal readonly string Type;
        internal readonly string ExtraData;

        public FamilyInformation(bool isGeneratedFromRFA, bool isBuiltin, string category, string reference, string type, string extraData)
        {
            IsGeneratedFromRFA = isGeneratedFromRFA;
            IsBuiltin = isBuiltin;
            Category = category ?? string.Empty;
            Reference = reference ?? string.Empty;
            Type = type ?? string.Empty;
            ExtraData = extraData ?? string.Empty;
        }
    }

    public class AXMGenerator
    {
        private const ulong MajorVersion = 10;
        private const ulong ForwardCompatibilityVersion = 1;

        /// <summary>False when the SAT file is missing, unreadable or holds no face, or the model cannot be written.</summary>
        public bool Generate(string satPath, string axmPath, FamilyInformation familyInformation, string imagePath)
        {
            List<string> points = new List<string>();
            Dictionary<string, int> numbers = new Dictionary<string, int>();
            List<List<int>> faces = new List<List<int>>();
            try
            {
                foreach (string line in File.ReadAllLines(satPath).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")))
                {
                    double[] c = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                                     .Select(w => double.Parse(w, NumberStyles.Float, CultureInfo.InvariantCulture)).ToArray();
                    if (c.Length % 3 != 0)
                    {
                        return false;
                    }
                    List<int> face = new List<int>();
                    for (int i = 0; i < c.Length; i += 3)
                    {
                        // Corners the faces share become one vertex, so the faces share their edges.
                        string point = string.Join(" ", c.Skip(i).Take(3).Select(x => Math.Round(x, 9).ToString("R", CultureInfo.InvariantCulture)));
                        int number;
                        if (!numbers.TryGetValue(point, out number))
                        {
                            points.Add(point);
                            number = numbers[point] = points.Count;
                        }
                        if (face.Count == 0 || face[face.Count - 1] != number)
                        {
                            face.Add(number);
                        }
                    }
                    if (face.Count > 1 && face[0] == face[face.Count - 1])
                    {
                        face.RemoveAt(face.Count - 1);
                    }
                    // A face that runs through a corner twice, or has under three, is no polygon.
                    if (face.Count >= 3 && face.Distinct().Count() == face.Count)
                    {
                        faces.Add(face);
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is FormatException)
            {
                return false;
            }
            if (faces.Count == 0)
            {
                return false;
            }

            string name = FamilyName(familyInformation.Reference, familyInformation.Type);
            List<string> model = new List<string>
            {
                "# " + Path.GetFileName(satPath) + " converted" + (string.IsNullOrEmpty(imagePath) ? "" : "; preview " + Path.GetFileName(imagePath)),
                "version " + MajorVersion + " " + ForwardCompatibilityVersion,
                "units imperial",
                "group " + name,
                "instance 0 0 0",
                "history " + name,
            };
            if (familyInformation.IsBuiltin || familyInformation.IsGeneratedFromRFA)
            {
                model.Add((familyInformation.IsBuiltin ? "library " : "family ") + familyInformation.Reference);
            }
            AddIfSet(model, "category", familyInformation.Category);
            AddIfSet(model, "type", familyInformation.Type);
            AddIfSet(model, "extra", familyInformation.ExtraData);
            model.Add("body " + (familyInformation.Type.Trim().Length > 0 ? familyInformation.Type.Trim() : name));
            model.AddRange(points.Select(p => "v " + p));
            model.AddRange(faces.Select(f => "f " + string.Join(" ", f)));
            try
            {
                File.WriteAllLines(axmPath, model);
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>The family file's name without folder and extension ("Chairs\Chair.rfa" gives "Chair"), else the type's name.</summary>
        private static string FamilyName(string reference, string type)
        {
            string file = reference.Split('\\', '/').Last();
            int dot = file.LastIndexOf('.');
            string name = (dot > 0 ? file.Substring(0, dot) : file).Trim();
            return name.Length > 0 ? name : type.Trim().Length > 0 ? type.Trim() : "Family";
        }

        private static void AddIfSet(List<string> model, string keyword, string value)
        {
            if (value.Trim().Length > 0)
            {
                model.Add(keyword + " " + value.Trim());
            }
        }
    }
}
