// Stand-in for the solid-modeling kernel's model files (.axm, .axme, .axmf) and their header
// reader. The stand-in's files are plain text of its own, one statement a line (README, "Model
// files of the kernel stand-in"): a header, then histories of levels, materials, bodies given as
// vertices and polygons, loose faces and edges, groups and their instances.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ObjectType = WSMDotNetWrapper.APIWSMConstants.APIObjectType;

namespace WSMDotNetWrapper
{
    /// <summary>One statement: its keyword, its words, and the line it is on.</summary>
    internal class Statement
    {
        public int Line;
        public string Keyword;
        public string[] Words;

        public static List<Statement> ReadAll(string path)
        {
            List<Statement> statements = new List<Statement>();
            string[] lines = File.ReadAllLines(path);
            for (int i = 0; i < lines.Length; i++)
            {
                string text = lines[i].Trim();
                if (text.Length == 0 || text.StartsWith("#"))
                {
                    continue;
                }
                string[] words = text.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                statements.Add(new Statement { Line = i + 1, Keyword = words[0].ToLowerInvariant(), Words = words.Skip(1).ToArray() });
            }
            return statements;
        }

        /// <summary>All words as one name.</summary>
        public string Text { get { return string.Join(" ", Words); } }

        /// <summary>The words before the last count ones, as a name.</summary>
        public string NameBefore(int count)
        {
            return string.Join(" ", Words.Take(Math.Max(0, Words.Length - count)));
        }

        /// <summary>The last count words as numbers.</summary>
        public double[] LastNumbers(int count)
        {
            if (Words.Length < count)
            {
                throw Error("expects " + count + " numbers");
            }
            return Words.Skip(Words.Length - count).Select(Number).ToArray();
        }

        public double Number(string word)
        {
            double value;
            if (!double.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                throw Error("'" + word + "' is not a number");
            }
            return value;
        }

        public FormatException Error(string message)
        {
            return new FormatException("line " + Line + ": " + Keyword + ": " + message);
        }
    }

    /// <summary>Reads the header of a model file: version, units, sun data.</summary>
    public class APIAXMReader
    {
        private UInt64 majorVersion;
        private UInt64 forwardCompatibilityVersion;
        private UnitMeasure units = UnitMeasure.UnitMeasureImperial;
        private APISunData sunData;

        /// <summary>A missing or unreadable file reads as version 0 with no sun data; the messages go to log when given.</summary>
        public APIAXMReader(string path, TextWriter log)
        {
            try
            {
                foreach (Statement s in Statement.ReadAll(path))
                {
                    if (s.Keyword == "version")
                    {
                        double[] v = s.LastNumbers(2);
                        majorVersion = (UInt64)v[0];
                        forwardCompatibilityVersion = (UInt64)v[1];
                    }
                    else if (s.Keyword == "units")
                    {
                        string text = s.Text.ToLowerInvariant();
                        if (text != "imperial" && text != "metric")
                        {
                            throw s.Error("is imperial or metric");
                        }
                        units = text == "metric" ? UnitMeasure.UnitMeasureMetric : UnitMeasure.UnitMeasureImperial;
                    }
                    else if (s.Keyword == "sun")
                    {
                        sunData = ReadSun(s);
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is FormatException)
            {
                log?.WriteLine(path + ": " + ex.Message);
            }
        }

        private static APISunData ReadSun(Statement s)
        {
            // sun latitude longitude utc-offset yyyy-mm-dd hours
            if (s.Words.Length != 5)
            {
                throw s.Error("expects latitude, longitude, UTC offset, date and hour");
            }
            DateTime date;
            if (!DateTime.TryParseExact(s.Words[3], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
            {
                throw s.Error("'" + s.Words[3] + "' is not a date yyyy-mm-dd");
            }
            return new APISunData
            {
                Latitude = s.Number(s.Words[0]),
                Longitude = s.Number(s.Words[1]),
                UTCTimeZone = s.Number(s.Words[2]),
                SunLocationYear = date.Year,
                SunLocationMonth = date.Month,
                SunLocationDay = date.Day,
                SunLocationTime = s.Number(s.Words[4]),
            };
        }

        public UInt64 GetFileMajorVersion() { return majorVersion; }

        public UInt64 GetFileForwardCompatibilityVersion() { return forwardCompatibilityVersion; }

        public UnitMeasure GetUnitMeasure() { return units; }

        /// <summary>Null when the file has no sun statement.</summary>
        public APISunData GetAPISunData() { return sunData; }

        /// <summary>Null: the stand-in's files hold no ground data.</summary>
        public APIGBSData GetAPIGBSData() { return null; }
    }

    /// <summary>Loads the histories of a model file.</summary>
    internal class ModelLoader
    {
        private readonly List<History> histories = new List<History>();
        private readonly List<Tuple<WSMObject, string, Statement, History>> groupReferences = new List<Tuple<WSMObject, string, Statement, History>>();
        private History history;
        private Dictionary<string, UInt64> levels, materials;
        private WSMObject last;                      // the object the modifiers apply to
        private WSMObject shape;                     // the body or loose face that v, f and hole lines build
        private List<APIPoint3d> points;             // the shape's v lines
        private Dictionary<int, WSMObject> vertices; // the vertices made for them so far
        private Dictionary<Tuple<UInt64, UInt64>, WSMObject> edges;
        private WSMObject face;                      // the face a hole line adds to
        private WSMObject group;                     // the group that instance lines place

        /// <summary>
        /// Loads the file: its first history into the given one (replacing what it held), the
        /// others into new histories. On an error nothing changes and the message goes to the
        /// error output.
        /// </summary>
        public static bool Load(UInt64 target, string path)
        {
            ModelLoader loader = new ModelLoader();
            try
            {
                loader.Read(Statement.ReadAll(path));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is FormatException)
            {
                Console.Error.WriteLine(path + ": " + ex.Message);
                return false;
            }

            History.Put(target, loader.histories[0]);
            foreach (History other in loader.histories.Skip(1))
            {
                History.Register(other);
            }
            foreach (var reference in loader.groupReferences)
            {
                reference.Item1.ReferencedHistory = loader.histories.First(h => h.Name == reference.Item2).Id;
            }
            return true;
        }

        private void Read(List<Statement> statements)
        {
            StartHistory(string.Empty);
            bool first = true;
            foreach (Statement s in statements)
            {
                if (s.Keyword == "history")
                {
                    if (!first)
                    {
                        StartHistory(s.Text);
                    }
                    history.Name = s.Text;
                }
                else
                {
                    ReadStatement(s);
                }
                first &= s.Keyword == "version" || s.Keyword == "units" || s.Keyword == "sun";
            }
            foreach (var reference in groupReferences)
            {
                int count = histories.Count(h => h.Name == reference.Item2);
                if (count != 1)
                {
                    throw reference.Item3.Error(count == 0 ? "no history named '" + reference.Item2 + "'" : "several histories named '" + reference.Item2 + "'");
                }
            }
            foreach (var reference in groupReferences)
            {
                if (Places(histories.First(h => h.Name == reference.Item2), reference.Item4, new HashSet<History>()))
                {
                    throw reference.Item3.Error("history '" + reference.Item2 + "' places this one in turn");
                }
            }
        }

        /// <summary>Whether the history places the other one, through its groups or theirs.</summary>
        private bool Places(History placing, History placed, HashSet<History> seen)
        {
            return placing == placed || (seen.Add(placing) && groupReferences.Where(r => r.Item4 == placing)
                .Any(r => Places(histories.First(h => h.Name == r.Item2), placed, seen)));
        }

        private void StartHistory(string name)
        {
            history = new History { Name = name };
            histories.Add(history);
            levels = new Dictionary<string, UInt64>();
            materials = new Dictionary<string, UInt64>();
            last = shape = face = group = null;
        }

        private void ReadStatement(Statement s)
        {
            if (new[] { "level", "material", "body", "face", "edge", "group" }.Contains(s.Keyword))
            {
                shape = group = null;
            }
            switch (s.Keyword)
            {
                case "version": case "units": case "sun":
                    break; // read by APIAXMReader
                case "level":
                    last = history.Add(ObjectType.APILevel, s.NameBefore(1));
                    last.Elevation = s.LastNumbers(1)[0];
                    levels[last.Name] = last.Id;
                    break;
                case "material":
                    double[] c = s.LastNumbers(4);
                    last = history.Add(ObjectType.APIMaterial, s.NameBefore(4));
                    last.MaterialData = new APIMaterialData { sName = last.Name, nRed = (byte)c[0], nGreen = (byte)c[1], nBlue = (byte)c[2], dTransparency = c[3] };
                    materials[last.Name] = last.Id;
                    break;
                case "body":
                case "face":
                    last = shape = history.Add(s.Keyword == "body" ? ObjectType.APIBody : ObjectType.APIFace, s.Text);
                    points = new List<APIPoint3d>();
                    vertices = new Dictionary<int, WSMObject>();
                    edges = new Dictionary<Tuple<UInt64, UInt64>, WSMObject>();
                    face = null;
                    break;
                case "v":
                    RequireShape(s);
                    double[] p = s.LastNumbers(3);
                    points.Add(new APIPoint3d(p[0], p[1], p[2]));
                    break;
                case "f":
                    RequireShape(s);
                    if (shape.Type == ObjectType.APIFace && shape.Children.Count > 0)
                    {
                        throw s.Error("a loose face has one polygon (add holes with 'hole')");
                    }
                    face = shape.Type == ObjectType.APIFace ? shape : history.Add(ObjectType.APIFace);
                    if (face != shape)
                    {
                        History.Link(shape, face);
                    }
                    AddLoop(s);
                    break;
                case "hole":
                    if (face == null)
                    {
                        throw s.Error("comes before any polygon");
                    }
                    AddLoop(s);
                    break;
                case "edge":
                    double[] e = s.LastNumbers(6);
                    last = history.Add(ObjectType.APIEdge, s.NameBefore(6));
                    WSMObject start = history.Add(ObjectType.APIVertex), end = history.Add(ObjectType.APIVertex);
                    start.Point = new APIPoint3d(e[0], e[1], e[2]);
                    end.Point = new APIPoint3d(e[3], e[4], e[5]);
                    History.Link(last, start);
                    History.Link(last, end);
                    break;
                case "group":
                    if (s.Words.Length == 0)
                    {
                        throw s.Error("names the history it places");
                    }
                    last = group = history.Add(ObjectType.APIGroup, s.Text);
                    groupReferences.Add(Tuple.Create(last, s.Text, s, history));
                    break;
                case "instance":
                    if (group == null)
                    {
                        throw s.Error("belongs to a group");
                    }
                    last = history.Add(ObjectType.APIInstance);
                    last.Transform = Placement(s);
                    History.Link(group, last);
                    break;
                case "paint":
                    RequireLast(s).Material = Lookup(materials, s, "material");
                    break;
                case "onlevel":
                    RequireLast(s).Levels.Add(Lookup(levels, s, "level"));
                    break;
                case "hidden":
                    RequireLast(s).Hidden = true;
                    break;
                case "family":
                case "library":
                    history.HasFamilyInformation = true;
                    history.FromFamilyFile = true;
                    history.FromBuiltinFamilyFile = s.Keyword == "library";
                    history.Reference = s.Text;
                    break;
                case "category":
                    history.HasFamilyInformation = true;
                    history.Category = s.Text;
                    break;
                case "type":
                    history.HasFamilyInformation = true;
                    history.FamilyType = s.Text;
                    break;
                case "extra":
                    history.HasFamilyInformation = true;
                    history.ExtraData = s.Text;
                    break;
                default:
                    throw s.Error("unknown statement");
            }
        }

        private void RequireShape(Statement s)
        {
            if (shape == null)
            {
                throw s.Error("belongs to a body or a face");
            }
        }

        private WSMObject RequireLast(Statement s)
        {
            if (last == null)
            {
                throw s.Error("comes before any object");
            }
            return last;
        }

        private static UInt64 Lookup(Dictionary<string, UInt64> table, Statement s, string what)
        {
            UInt64 id;
            if (!table.TryGetValue(s.Text, out id))
            {
                throw s.Error("no " + what + " named '" + s.Text + "' in this history");
            }
            return id;
        }

        /// <summary>instance x y z [degrees about the vertical] | instance xDir yDir zDir origin (12 numbers).</summary>
        private static APITransf3d Placement(Statement s)
        {
            double[] n = s.Words.Select(s.Number).ToArray();
            if (n.Length == 3 || n.Length == 4)
            {
                return APITransf3d.Placement(n[0], n[1], n[2], n.Length == 4 ? n[3] : 0.0);
            }
            if (n.Length == 12)
            {
                return new APITransf3d(n);
            }
            throw s.Error("expects x y z, x y z angle, or 12 numbers");
        }

        /// <summary>
        /// Adds a loop to the current face through the numbered vertices of the shape (from 1), each
        /// side on the edge it shares with other polygons of the shape, made the first time.
        /// </summary>
        private void AddLoop(Statement s)
        {
            int[] corners = s.Words.Select(w => (int)s.Number(w)).ToArray();
            if (corners.Length < 3 || corners.Distinct().Count() != corners.Length)
            {
                throw s.Error("needs three or more different vertices");
            }
            WSMObject loop = history.Add(ObjectType.APILoop);
            History.Link(face, loop);
            for (int i = 0; i < corners.Length; i++)
            {
                WSMObject a = Vertex(s, corners[i]), b = Vertex(s, corners[(i + 1) % corners.Length]);
                Tuple<UInt64, UInt64> key = a.Id < b.Id ? Tuple.Create(a.Id, b.Id) : Tuple.Create(b.Id, a.Id);
                WSMObject edge;
                if (!edges.TryGetValue(key, out edge))
                {
                    edge = edges[key] = history.Add(ObjectType.APIEdge);
                    History.Link(edge, a);
                    History.Link(edge, b);
                }
                WSMObject coedge = history.Add(ObjectType.APICoedge);
                coedge.SameAsEdge = edge.Children[0] == a.Id;
                History.Link(loop, coedge);
                History.Link(coedge, edge);
            }
        }

        private WSMObject Vertex(Statement s, int number)
        {
            if (number < 1 || number > points.Count)
            {
                throw s.Error("no vertex " + number + " (the shape has " + points.Count + ")");
            }
            WSMObject vertex;
            if (!vertices.TryGetValue(number, out vertex))
            {
                vertex = vertices[number] = history.Add(ObjectType.APIVertex);
                vertex.Point = points[number - 1];
            }
            return vertex;
        }
    }
}
