// Small working replacement of the cloud storage REST service that the storage client (part 002)
// calls: listens on http://127.0.0.1:<port>/ and keeps folders and files on disk under a root
// folder. It serves only what the client sends: folder listing, folder creation, file upload and
// update (multipart), and the path look-up, for the signed-in user's own storage.
// Usage: mono StorageServer.exe <port> <root folder>
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace StorageServer
{
    /// <summary>An error answered to the client with its HTTP status and an error message.</summary>
    class StorageException : Exception
    {
        public int Status { get; }

        public StorageException(int status, string message) : base(message)
        {
            Status = status;
        }
    }

    /// <summary>One HTTP request as read from the connection.</summary>
    class Request
    {
        public string Method;
        public string Target;
        public NameValueCollection Headers = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
        public byte[] Body = new byte[0];
    }

    /// <summary>One HTTP answer: status, headers and an optional XML body.</summary>
    class Reply
    {
        public int Status = 200;
        public NameValueCollection Headers = new NameValueCollection();
        public XElement Body;
    }

    /// <summary>
    /// Serves, under an optional "storage" first segment:
    ///   GET  folders/v1/user/@me/service/my/folder/{id}          listing of the folder
    ///   POST folders/v1/user/@me/service/my/folder/{id}          new subfolder named by x-ads-name
    ///   POST files/v1/user/@me/service/my/folder/{id}            upload (multipart), or an empty
    ///                                                            file named by x-ads-name
    ///   PUT  files/v1/user/@me/service/my/folder/{id}/file/{id}  replace a file's bytes (multipart)
    ///   HEAD folders/v1/user/@me/service/my/path/{a/b/c}         x-ads-id of the item, or 404
    /// Folder id "@root" is the root folder. Ids are derived from the item's path below the root
    /// ("p" + unpadded URL-safe base64 of its UTF-8 relative path), so they stay stable across
    /// restarts and need no id map. Names in XML and headers are URL-encoded, as the client decodes
    /// them before comparing.
    /// HTTP is spoken over a plain TcpListener, one request per connection: HttpListener answers
    /// 411 by itself to the client's folder creation, a POST sent without Content-Length.
    /// </summary>
    public static class Program
    {
        const string MeUser = "@me";
        const string MyService = "my";
        const string RootAlias = "@root";
        static readonly XNamespace Ns = "http://ns.autodesk.com/storage/v1";
        static readonly object Gate = new object();
        static string root;

        public static int Main(string[] args)
        {
            if (args.Length != 2 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("usage: mono StorageServer.exe <port> <root folder>");
                return 2;
            }
            root = Path.GetFullPath(args[1]).TrimEnd(Path.DirectorySeparatorChar);
            Directory.CreateDirectory(root);

            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("Storage server listening on http://127.0.0.1:" + port + "/, root " + root);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        /// <summary>Reads one request, answers it under the lock and closes the connection.</summary>
        static void Serve(TcpClient client)
        {
            using (client)
            using (var stream = new BufferedStream(client.GetStream()))
            {
                try
                {
                    client.ReceiveTimeout = 60000;
                    Request request = Read(stream);
                    if (request == null)
                    {
                        return;
                    }
                    Reply reply;
                    lock (Gate)
                    {
                        try
                        {
                            reply = Handle(request);
                        }
                        catch (Exception ex)
                        {
                            reply = new Reply { Status = (ex as StorageException)?.Status ?? 500, Body = Response(error: ex.Message) };
                        }
                    }
                    Console.WriteLine("{0} {1} -> {2}", request.Method, request.Target, reply.Status);
                    Write(stream, reply, request.Method == "HEAD");
                }
                catch (IOException ex)
                {
                    Console.WriteLine("connection dropped: " + ex.Message);
                }
            }
        }

        /// <summary>The request line, the headers and a body of Content-Length bytes; null at end.</summary>
        static Request Read(Stream stream)
        {
            var head = new MemoryStream();
            while (head.Length < 4 || Encoding.ASCII.GetString(head.GetBuffer(), (int)head.Length - 4, 4) != "\r\n\r\n")
            {
                int b = stream.ReadByte();
                if (b < 0)
                {
                    return null;
                }
                head.WriteByte((byte)b);
            }
            string[] lines = Encoding.UTF8.GetString(head.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            string[] requestLine = lines[0].Split(' ');
            var request = new Request { Method = requestLine[0].ToUpperInvariant(), Target = requestLine.Length > 1 ? requestLine[1] : "/" };
            foreach (string line in lines.Skip(1).Where(l => l.IndexOf(':') > 0))
            {
                request.Headers.Add(line.Substring(0, line.IndexOf(':')).Trim(), line.Substring(line.IndexOf(':') + 1).Trim());
            }
            if (long.TryParse(request.Headers["Content-Length"], out long length) && length > 0)
            {
                request.Body = new byte[length];
                for (int read = 0, n; read < length; read += n)
                {
                    if ((n = stream.Read(request.Body, read, (int)(length - read))) == 0)
                    {
                        throw new IOException("body cut short");
                    }
                }
            }
            return request;
        }

        static void Write(Stream stream, Reply reply, bool headOnly)
        {
            byte[] body = reply.Body == null ? new byte[0] : Encoding.UTF8.GetBytes(reply.Body.ToString(SaveOptions.DisableFormatting));
            var head = new StringBuilder();
            string reason = Regex.Replace(((HttpStatusCode)reply.Status).ToString(), "(?<=[a-z])(?=[A-Z])", " ");
            head.Append("HTTP/1.1 ").Append(reply.Status).Append(' ').Append(reason).Append("\r\n");
            foreach (string name in reply.Headers)
            {
                head.Append(name).Append(": ").Append(reply.Headers[name]).Append("\r\n");
            }
            if (reply.Body != null)
            {
                head.Append("Content-Type: application/xml; charset=utf-8\r\n");
            }
            head.Append("Content-Length: ").Append(body.Length).Append("\r\nConnection: close\r\n\r\n");
            byte[] headBytes = Encoding.ASCII.GetBytes(head.ToString());
            stream.Write(headBytes, 0, headBytes.Length);
            if (!headOnly)
            {
                stream.Write(body, 0, body.Length);
            }
            stream.Flush();
        }

        static Reply Handle(Request request)
        {
            string method = request.Method;
            List<string> s = request.Target.Split('?')[0].Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(Uri.UnescapeDataString).ToList();
            if (s.Count > 0 && s[0] == "storage")
            {
                s.RemoveAt(0);
            }
            if (s.Count < 8 || (s[0] != "folders" && s[0] != "files") || s[1] != "v1" || s[2] != "user" || s[4] != "service")
            {
                throw new StorageException(404, "Unknown resource");
            }
            if (s[3] != MeUser || s[5] != MyService)
            {
                throw new StorageException(404, "Unknown user or service");
            }
            bool files = s[0] == "files";

            if (!files && s[6] == "path" && method == "HEAD")
            {
                string path = Resolve(s.Skip(7));
                if (!Directory.Exists(path) && !System.IO.File.Exists(path))
                {
                    throw new StorageException(404, "No such path");
                }
                return Answer(200, path, null);
            }
            if (s[6] != "folder")
            {
                throw new StorageException(404, "Unknown resource");
            }
            string folder = s[7] == RootAlias ? root : PathOf(s[7]);
            if (!Directory.Exists(folder))
            {
                throw new StorageException(404, "No such folder");
            }

            if (!files && s.Count == 8 && method == "GET")
            {
                return Answer(200, folder, Response(
                    Directory.GetFiles(folder).OrderBy(f => f, StringComparer.Ordinal),
                    Directory.GetDirectories(folder).OrderBy(f => f, StringComparer.Ordinal)));
            }
            if (!files && s.Count == 8 && method == "POST")
            {
                string created = Path.Combine(folder, CheckName(WebUtility.UrlDecode(request.Headers["x-ads-name"])));
                if (System.IO.File.Exists(created))
                {
                    throw new StorageException(409, "A file of that name exists");
                }
                // An existing folder of that name is answered as if it had just been made.
                Directory.CreateDirectory(created);
                return Answer(201, folder, Response(folders: new[] { created }));
            }
            if (files && s.Count == 8 && method == "POST")
            {
                // Without a multipart body the file is made empty, named by x-ads-name.
                string name = WebUtility.UrlDecode(request.Headers["x-ads-name"]);
                byte[] content = IsMultipart(request) ? ReadFilePart(request, out name) : new byte[0];
                string target = Path.Combine(folder, CheckName(name));
                if (Directory.Exists(target))
                {
                    throw new StorageException(409, "A folder of that name exists");
                }
                System.IO.File.WriteAllBytes(target, content);
                return Answer(201, folder, Response(files: new[] { target }));
            }
            if (files && s.Count == 10 && s[8] == "file" && method == "PUT")
            {
                string target = PathOf(s[9]);
                if (!System.IO.File.Exists(target) || Path.GetDirectoryName(target) != folder)
                {
                    throw new StorageException(404, "No such file in the folder");
                }
                if (!IsMultipart(request))
                {
                    throw new StorageException(400, "Expected multipart/form-data");
                }
                System.IO.File.WriteAllBytes(target, ReadFilePart(request, out _));
                return Answer(200, folder, Response(files: new[] { target }));
            }
            throw new StorageException(405, "Not supported: " + method + " " + string.Join("/", s));
        }

        /// <summary>
        /// The status, the x-ads headers of the item (the listed or target folder, or the looked-up
        /// path) and the XML body, if any.
        /// </summary>
        static Reply Answer(int status, string item, XElement body)
        {
            var reply = new Reply { Status = status, Body = body };
            reply.Headers.Add("x-ads-id", IdOf(item));
            reply.Headers.Add("x-ads-name", WebUtility.UrlEncode(Path.GetFileName(item)));
            if (item != root)
            {
                reply.Headers.Add("x-ads-parentid", IdOf(Path.GetDirectoryName(item)));
            }
            reply.Headers.Add("x-ads-ownerid", MeUser);
            return reply;
        }

        /// <summary>The Response element: paging counts, then Files, Folders and error.</summary>
        static XElement Response(IEnumerable<string> files = null, IEnumerable<string> folders = null, string error = null)
        {
            var fileItems = (files ?? new string[0]).Select(f => Item("File", f)).ToList();
            var folderItems = (folders ?? new string[0]).Select(f => Item("Folder", f)).ToList();
            int count = fileItems.Count + folderItems.Count;
            return new XElement(Ns + "Response",
                new XElement(Ns + "itemsPerPage", count),
                new XElement(Ns + "startIndex", 0),
                new XElement(Ns + "totalResults", count),
                files != null ? new XElement(Ns + "Files", fileItems) : null,
                folders != null ? new XElement(Ns + "Folders", folderItems) : null,
                error != null ? new XElement(Ns + "error", error) : null);
        }

        static XElement Item(string kind, string path)
        {
            FileSystemInfo info = kind == "File" ? (FileSystemInfo)new FileInfo(path) : new DirectoryInfo(path);
            var item = new XElement(Ns + kind,
                new XElement(Ns + "name", WebUtility.UrlEncode(info.Name)),
                new XElement(Ns + "id", IdOf(path)),
                new XElement(Ns + "parentId", IdOf(Path.GetDirectoryName(path))),
                new XElement(Ns + "ownerId", MeUser),
                new XElement(Ns + "created", XmlConvert.ToString(info.CreationTimeUtc, XmlDateTimeSerializationMode.Utc)),
                new XElement(Ns + "modified", XmlConvert.ToString(info.LastWriteTimeUtc, XmlDateTimeSerializationMode.Utc)));
            if (info is FileInfo file)
            {
                item.Add(new XElement(Ns + "fileSize", file.Length), new XElement(Ns + "mimeType", "application/octet-stream"));
            }
            return item;
        }

        static string IdOf(string path)
        {
            string relative = path.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '/');
            return "p" + Convert.ToBase64String(Encoding.UTF8.GetBytes(relative)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        static string PathOf(string id)
        {
            string base64 = id.Substring(Math.Min(1, id.Length)).Replace('-', '+').Replace('_', '/');
            try
            {
                string relative = Encoding.UTF8.GetString(Convert.FromBase64String(base64.PadRight((base64.Length + 3) / 4 * 4, '=')));
                if (id.StartsWith("p"))
                {
                    return Resolve(relative.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries));
                }
            }
            catch (FormatException)
            {
            }
            throw new StorageException(404, "Unknown id " + id);
        }

        /// <summary>The disk path of the given names below the root; every name is checked.</summary>
        static string Resolve(IEnumerable<string> names)
        {
            return names.Aggregate(root, (path, name) => Path.Combine(path, CheckName(name)));
        }

        static string CheckName(string name)
        {
            if (string.IsNullOrEmpty(name) || name == "." || name == ".." || name.IndexOfAny(new[] { '/', '\\', '\0' }) >= 0)
            {
                throw new StorageException(400, "Bad name: " + name);
            }
            return name;
        }

        static bool IsMultipart(Request request)
        {
            return (request.Headers["Content-Type"] ?? "").StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the bytes and file name of the body's first part, which runs from its header to
        /// the closing "\r\n--boundary--" of the body; a body without it is refused, as by
        /// any multipart parser. Bytes before the first delimiter (the client writes a length byte
        /// there) are the preamble and ignored.
        /// </summary>
        static byte[] ReadFilePart(Request request, out string fileName)
        {
            Match boundary = Regex.Match(request.Headers["Content-Type"], "boundary=\"?([^\";]+)\"?");
            byte[] body = request.Body;
            byte[] delimiter = Encoding.ASCII.GetBytes("\r\n--" + boundary.Groups[1].Value);
            int first = IndexOf(body, delimiter.Skip(2).ToArray(), 0, 1);
            int headerEnd = first < 0 ? -1 : IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), first, 1);
            byte[] closing = Encoding.ASCII.GetBytes("\r\n--" + boundary.Groups[1].Value + "--");
            int end = IndexOf(body, closing, body.Length - closing.Length, -1);
            if (!boundary.Success || headerEnd < 0 || end < headerEnd + 4)
            {
                throw new StorageException(400, "Malformed multipart body");
            }
            string headers = Encoding.UTF8.GetString(body, first, headerEnd - first);
            fileName = Regex.Match(headers, "filename=\"([^\"]*)\"").Groups[1].Value;
            var content = new byte[end - headerEnd - 4];
            Buffer.BlockCopy(body, headerEnd + 4, content, 0, content.Length);
            return content;
        }

        /// <summary>Searches from start in the given direction (1 or -1); -1 if absent.</summary>
        static int IndexOf(byte[] data, byte[] pattern, int start, int step)
        {
            for (int i = start; i >= 0 && i <= data.Length - pattern.Length; i += step)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j])
                {
                    j++;
                }
                if (j == pattern.Length)
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
