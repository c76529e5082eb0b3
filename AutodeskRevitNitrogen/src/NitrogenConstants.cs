/*
 * Wraps a REST storage service's folder and file endpoints in static calls that build URLs, sign
 * requests and parse XML replies. NitrogenConstants holds the two base locations and the header
 * names. initialize must run first: it stores the consumer keys and secrets that SignUrl reads,
 * and it may replace the production location from the environment. Each operation builds a URL
 * with GetStoredItemUrl and gets a signed HttpWebRequest from CreateWebRequest. It then adds name
 * and metadata headers or a multipart body, and passes the request to HandleRequest, which
 * deserializes the reply into a StorageResponse and closes the response.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using System.Globalization;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.Nitrogen
{
    public class NitrogenConstants
    {
        /// <summary>
        /// Mutable rather than const so that initialize can replace it from the
        /// NITROGEN_STORAGE_LOCATION environment variable; GetStoredItemUrl and GetPathItemUrl read
        /// it on every call, so a change applies to URLs built afterwards.
        /// </summary>
        public static string ProductionStorageLocation = "https://api.autodesk.com/storage";
        public static string StagingStorageLocation = "https://api-staging.autodesk.com/storage";

        public const string ME_USER = "@me";
        public const string ROOT_FOLDER = "@root";
        public const string SERVICE = "my";
        /// <summary>
        /// This header is read in two places: in ExtractStorageResponse a non-empty value marks the
        /// reply as carrying a parent folder, and in DoesFileOrFolderExist its value is the item id
        /// handed back.
        /// </summary>
        public const string X_ADS_ID = "x-ads-id";
        /// <summary>
        /// CreateFolder and CreateFile send the name URL-encoded in this header, and
        /// IsFolderExisted and IsFileExisted URL-decode listed names before comparing, so names
        /// with spaces or non-ASCII characters match on lookup.
        /// </summary>
        public const string X_ADS_NAME = "x-ads-name";
        public const string X_ADS_PARENTID = "x-ads-parentid";
        public const string X_ADS_OWNERID = "x-ads-ownerid";
        public const string X_ADS_META_PREFIX = "x-ads-meta";        
    }
    public class NitrogenRestClient
    {
        /// <summary>
        /// Set only by initialize and null until it runs; SignUrl hands either the staging or the
        /// production key and secret to SignRequest according to IsUsingStaging.
        /// </summary>
        static string CONSUMERKEY_STAGING;
        static string CONSUMERSECRETE_STAGING;

        static string CONSUMERKEY;
        static string CONSUMERSECRETE;

        static private bool IsUsingStaging()
        {
            return false;
        }

        public static void initialize(string stagingConsumerKey, string stagingConsumerSecret, string consumerKey, string consumerSecretkey)
        {
            CONSUMERKEY = consumerKey;
            CONSUMERSECRETE = consumerSecretkey;
            CONSUMERKEY_STAGING = stagingConsumerKey;
            CONSUMERSECRETE_STAGING = stagingConsumerSecret;
            // The ?? keeps the current value only when the variable is unset; a variable set to an
            // empty string still replaces it, and each call to initialize re-reads the variable.
            NitrogenConstants.ProductionStorageLocation = Environment.GetEnvironmentVariable("NITROGEN_STORAGE_LOCATION") ?? NitrogenConstants.ProductionStorageLocation;
        }

        /// <summary>
        /// Sends a GET to the folder URL; the Folders and Files arrays of the parsed reply are what
        /// FindFolderOrFile searches through IsFolderExisted and IsFileExisted.
        /// </summary>
        public static StorageResponse List(AdWebServicesBaseUI adServiceUI, string userId, string serviceId, string folderId)
        {
            string url = GetStoredItemUrl(StorageItemType.Folder, userId, serviceId, folderId, null);

            HttpWebRequest request = CreateWebRequest(adServiceUI, url, HttpMethod.Get);
            return HandleRequest(ref request);
        }

        /// <summary>
        /// Takes a ready URL instead of ids, so the caller decides which item it targets; each
        /// metadata entry becomes a request header whose value, not its key, is URL-encoded.
        /// </summary>
        internal static StorageResponse UpdateFileFolder(AdWebServicesBaseUI adServiceUI, string url, Dictionary<string, string> metadata)
        {
            HttpWebRequest request = CreateWebRequest(adServiceUI, url, HttpMethod.Put);
            if (null != metadata)
            {
                foreach (KeyValuePair<string, string> kvp in metadata)
                {
                    // WebHeaderCollection.Add throws ArgumentException for headers the request
                    // restricts, such as Content-Type, so metadata keys have to be custom header
                    // names.
                    request.Headers.Add(kvp.Key, System.Web.HttpUtility.UrlEncode(kvp.Value));
                }
            }
            return HandleRequest(ref request);
        }

        /// <summary>
        /// POSTs to the parent folder's URL with an empty body; the new folder's name travels only
        /// in the x-ads-name header.
        /// </summary>
        internal static StorageResponse CreateFolder(string folderName, AdWebServicesBaseUI adServiceUI, string userId, string serviceId, string folderId, Dictionary<string, string> metadata)
        {
            string url = GetStoredItemUrl(StorageItemType.Folder, userId, serviceId, folderId, null);
            HttpWebRequest request = CreateWebRequest(adServiceUI, url, HttpMethod.Post);
            request.Headers.Add(NitrogenConstants.X_ADS_NAME, System.Web.HttpUtility.UrlEncode(folderName));
            if (null != metadata)
            {
                foreach (KeyValuePair<string, string> kvp in metadata)
                {
                    request.Headers.Add(kvp.Key, System.Web.HttpUtility.UrlEncode(kvp.Value));
                }
            }
            return HandleRequest(ref request);            
        }

        internal static StorageResponse DeleteFolder(AdWebServicesBaseUI adServiceUI, string userId, string serviceId, string folderId)
        {
            string url = GetStoredItemUrl(StorageItemType.Folder, userId, serviceId, folderId, null);
            HttpWebRequest request = CreateWebRequest(adServiceUI, url, HttpMethod.Delete);
            return HandleRequest(ref request);
        }

        /// <summary>
        /// Uploads a local file into folderId as one multipart/form-data part named "file" that
        /// carries the file's name and bytes as application/octet-stream.
        /// </summary>
        public static StorageResponse UploadFile(AdWebServicesBaseUI adServiceUI, string userId, string serviceId, string folderId, string file, Dictionary<string, string> metadata)
        {
            string url = GetStoredItemUrl(StorageItemType.File, userId, serviceId, folderId, null);
            HttpWebRequest request = CreateWebRequest(adServiceUI, url, HttpMethod.Post);
            if (null != metadata)
            {
                foreach (KeyValuePair<string, string> kvp in metadata)
                {
                    request.Headers.Add(kvp.Key, System.Web.HttpUtility.UrlEncode(kvp.Value));
                }
            }
            // DateTime.Now.Ticks formatted as hex makes the boundary differ between calls; both
            // the opening line and the closing line of the body are derived from beginBoundary.
            string boundary = "----------------------------" + DateTime.Now.Ticks.ToString("x");
            string beginBoundary = "\r\n--" + boundary + "\r\n";

            request.ContentType = "multipart/form-data; boundary=" + boundary;
            request.Method = "POST";
            request.KeepAlive = true;
            // An infinite timeout stops the default request timeout from cutting off a long
            // upload; turning Expect100Continue off sends the body at once instead of waiting for
            // an interim 100 reply.
            request.Timeout = System.Threading.Timeout.Infinite;
            request.ServicePoint.Expect100Continue = false;
            // With write buffering off, HttpWebRequest needs ContentLength set before
            // GetRequestStream, which is why the whole body is built in memStream first and its
            // length is taken below.
            request.AllowWriteStreamBuffering = false;

            Stream memStream = new MemoryStream();
            BinaryWriter boundaryWriter = new BinaryWriter(memStream);

            // Write the initial boundary
            boundaryWriter.Write(beginBoundary);

            // Write the headers for the file
            Stream inStr = new FileStream(file, FileMode.Open, FileAccess.Read);

            // Only the file name, without its directory, goes into the filename field of the part
            // header.
            string fileName = Path.GetFileName(file);

            AddFileToMultiPartBody(boundaryWriter, beginBoundary, "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\nContent-Type: {2}\r\n\r\n", fileName, inStr);

            // The body is complete at this point: opening boundary, part header, file bytes and
            // then the closing boundary line.
            request.ContentLength = memStream.Length;

            // GetRequestStream starts sending the request, so ContentLength must already be set;
            // the body is then copied out of memStream into one array and written in a single
            // call.
            Stream requestStream = request.GetRequestStream();
            memStream.Position = 0;
            byte[] requestBodyBuffer = new byte[memStream.Length];
            memStream.Read(requestBodyBuffer, 0, requestBodyBuffer.Length);
            memStream.Close();
            requestStream.Write(requestBodyBuffer, 0, requestBodyBuffer.Length);

            boundaryWriter.Close();
            requestStream.Close();

            // An error status from the server surfaces inside HandleRequest as a WebException from
            // GetResponse.
            return HandleRequest(ref request);
        }

        /// <summary>
        /// Same body layout as UploadFile, but sent with PUT to the file's own URL, where fileId is
        /// appended as /file/{fileId}; a null or empty fileId leaves the folder's files URL.
        /// </summary>
        public static StorageResponse UpdateFile(AdWebServicesBaseUI adServiceUI, string userId, string serviceId, string folderId, string file, string fileId, Dictionary<string, string> metadata)
        {
            string url = GetStoredItemUrl(StorageItemType.File, userId, serviceId, folderId, fileId);

            HttpWebRequest request = CreateWebRequest(adServiceUI, url, HttpMethod.Put);
            if (null != metadata)
            {
                foreach (KeyValuePair<string, string> kvp in metadata)
                {
                    request.Headers.Add(kvp.Key, System.Web.HttpUtility.UrlEncode(kvp.Value));
                }
            }

            string boundary = "----------------------------" + DateTime.Now.Ticks.ToString("x");
            string beginBoundary = "\r\n--" + boundary + "\r\n";

            request.ContentType = "multipart/form-data; boundary=" + boundary;
            request.Method = "PUT";
            request.KeepAlive = true;
            request.Timeout = System.Threading.Timeout.Infinite;
            request.ServicePoint.Expect100Continue = false;
            request.AllowWriteStreamBuffering = false;

            Stream memStream = new MemoryStream();
            BinaryWriter boundaryWriter = new BinaryWriter(memStream);

            // Write the initial boundary
            boundaryWriter.Write(beginBoundary);

            // Write the headers for the file
            Stream inStr = new FileStream(file, FileMode.Open, FileAccess.Read);

            string fileName = Path.GetFileName(file);

            AddFileToMultiPartBody(boundaryWriter, beginBoundary, "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\nContent-Type: {2}\r\n\r\n", fileName, inStr);

            request.ContentLength = memStream.Length;

            Stream requestStream = request.GetRequestStream();
            memStream.Position = 0;
            byte[] requestBodyBuffer = new byte[memStream.Length];
            memStream.Read(requestBodyBuffer, 0, requestBodyBuffer.Length);
            memStream.Close();
            requestStream.Write(requestBodyBuffer, 0, requestBodyBuffer.Length);

            boundaryWriter.Close();
            requestStream.Close();

            return HandleRequest(ref request);
        }

        /// <summary>
        /// Creates a file entry with a POST that carries only the x-ads-name header and no body;
        /// unlike CreateFolder it sends no metadata.
        /// </summary>
        internal static StorageResponse CreateFile(AdWebServicesBaseUI adServiceUI, string userId, string serviceId, string folderId, string fileName)
        {
            string url = GetStoredItemUrl(StorageItemType.File, userId, serviceId, folderId, null);
            HttpWebRequest request = CreateWebRequest(adServiceUI, url, HttpMethod.Post);
            request.Headers.Add(NitrogenConstants.X_ADS_NAME, System.Web.HttpUtility.UrlEncode(fileName));

            request.KeepAlive = true;
            return HandleRequest(ref request);
        }

        /// <summary>
        /// When x-ads-id is present, the StorageElement constructor reads the reply headers as the
        /// parent folder's properties, with IsFolder forced to true; without it HasParent is false
        /// and ParentFolder stays unset.
        /// </summary>
        internal static StorageResponse ExtractStorageResponse(WebResponse response)
        {
            StorageResponse storageResponse = new StorageResponse();
            if (string.IsNullOrEmpty(response.Headers.Get(NitrogenConstants.X_ADS_ID)))
            {
                storageResponse.HasParent = false;
            }
            else
            {
                StorageElement parentFolder = new StorageElement(response.Headers) { IsFolder = true };
                storageResponse.HasParent = true;
                storageResponse.ParentFolder = parentFolder;
            }

            // The body must be XML matching Response; XmlSerializer.Deserialize throws
            // InvalidOperationException on a body that doesn't match, which HandleRequest logs and
            // rethrows.
            XmlSerializer deserializer = new XmlSerializer(typeof(Response));
            storageResponse.Response = (Response)deserializer.Deserialize(response.GetResponseStream());

            return storageResponse;
        }

        /// <summary>
        /// Linear search over the listed folders: names are URL-decoded and then compared with ==,
        /// which is ordinal and case-sensitive. The first match wins, and a null Folders array or
        /// no match yields false with folderID null.
        /// </summary>
        internal static bool IsFolderExisted(string folderName, StorageResponse response, out string folderID)
        {
            if (null != response.Response.Folders)
            {
                foreach (Folder folder in response.Response.Folders)
                {
                    if (System.Web.HttpUtility.UrlDecode(folder.name) == folderName)
                    {
                        folderID = folder.id;
                        return true;
                    }
                }
            }
            folderID = null;
            return false;
        }

        /// <summary>
        /// Same search over Files; for example a stored name "my+plan.txt" decodes to "my plan.txt"
        /// and matches that fileName.
        /// </summary>
        internal static bool IsFileExisted(string fileName, StorageResponse response, out string fileID)
        {
            if (null != response.Response.Files)
            {
                foreach (File file in response.Response.Files)
                {
                    if (System.Web.HttpUtility.UrlDecode(file.name) == fileName)
                    {
                        fileID = file.id;
                        return true;
                    }
                }
            }
            fileID = null;
            return false;
        }

        internal static string GetStoredItemUrl(StorageItemType type, string userId, string serviceId, string folderId, string fileId)
        {
            string baseUrl = null;

            string storageLocation = IsUsingStaging() ? NitrogenConstants.StagingStorageLocation : NitrogenConstants.ProductionStorageLocation;
            if (type == StorageItemType.File)
            {
                baseUrl = storageLocation + "/files/v1/user/" + userId + "/service/" + serviceId + "/folder/" + folderId;
                if (!string.IsNullOrEmpty(fileId))
                {
                    baseUrl = baseUrl + "/file/" + fileId;
                }
            }
            else if (type == StorageItemType.Folder)
            {
                baseUrl = storageLocation + "/folders/v1/user/" + userId + "/service/" + serviceId + "/folder/" + folderId;
            }
            return baseUrl;
        }

        /// <summary>
        /// Addresses an item by path instead of id: path "A/b.txt" with user "u" and service "s"
        /// gives {location}/folders/v1/user/u/service/s/path/A/b.txt. It uses the folders endpoint
        /// for files and folders alike, and the path is not escaped.
        /// </summary>
        internal static string GetPathItemUrl(string path, string userId, string serviceId)
        {
            string storageLocation = IsUsingStaging() ? NitrogenConstants.StagingStorageLocation : NitrogenConstants.ProductionStorageLocation;

            string baseUrl = storageLocation + "/folders/v1/user/" + userId +
                "/service/" + serviceId + "/path/" + path;
            return baseUrl;
        }

        /// <summary>
        /// Writes the part header and copies the stream in 4096-byte chunks; the closing boundary
        /// line ("--" after the boundary) goes after the bytes, and the stream is closed once it
        /// has been read.
        /// </summary>
        private static void AddFileToMultiPartBody(BinaryWriter requestWriter, string boundaryLine, string headerTemplate,
                string filename, Stream stream)
        {
            string contentType = "application/octet-stream";
            // The form field name is fixed to "file" and the content type to
            // application/octet-stream whatever the file holds; InvariantCulture keeps the
            // formatting independent of the current culture.
            string fileHeader = String.Format(CultureInfo.InvariantCulture, headerTemplate, "file", filename, contentType);
            byte[] bytesOfHeader = Encoding.UTF8.GetBytes(fileHeader);
            // TrimEnd strips the trailing CRLF, so "\r\n--B\r\n" becomes "\r\n--B--\r\n", the
            // closing delimiter that ends the body.
            byte[] boundaryCloseLine = Encoding.UTF8.GetBytes(boundaryLine.TrimEnd() + "--\r\n");

            requestWriter.Write(bytesOfHeader);

            byte[] data = new byte[4096];
            // Reads until Read returns 0 at end of stream and writes only the count read each
            // time, so a 5096-byte file goes out as 4096 then 1000 bytes with no padding.
            while (true)
            {
                int read = stream.Read(data, 0, data.Length);
                if (read == 0)
                {
                    break;
                }
                requestWriter.Write(data, 0, read);
            }
            requestWriter.Write(boundaryCloseLine);
            stream.Close();
        }
        
        /// <summary>
        /// On success the reply is fully deserialized before finally closes it, because the return
        /// value is computed before finally runs. Any exception, including a WebException for an
        /// error status, is written to the console and rethrown with throw, which keeps its stack
        /// trace. Null comes back only if GetResponse returns null.
        /// </summary>
        internal static StorageResponse HandleRequest(ref HttpWebRequest request)
        {
            WebResponse response = null;
            try
            {
                response = request.GetResponse();
                if (null != response)
                {
                    return ExtractStorageResponse(response);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                throw;
            }
            finally
            {
                if (null != response)
                {
                    response.Close();
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the Authorization header value that SignRequest computes from the URL,
        /// parameters, method, parsing mode and the key and secret stored by initialize.
        /// </summary>
        internal static string SignUrl(AdWebServicesBaseUI adServiceUI, string url, HttpMethod method, List<RequestParam> param = null, ParsingMode mode = ParsingMode.Url)
        {
            // Any exception from this login check is swallowed so that signing still goes ahead.
            try
            {
                AdWebServicesBase adws = AdWebServicesBase.GetInstance();
                if (null != adws && adws.IsLoggedIn())
                {
                    adws.IsLoginExpired();
                }
            }
            catch (System.Exception)
            {
                //nothing
            }

            // SignRequest always receives a list, empty when the caller passed none.
            if (param == null)
            {
                param = new List<RequestParam>();
            }
            

            System.String key = (IsUsingStaging() ? CONSUMERKEY_STAGING : CONSUMERKEY);
            System.String secret = (IsUsingStaging() ? CONSUMERSECRETE_STAGING : CONSUMERSECRETE);
            return adServiceUI.SignRequest(url, param, method, mode, key, secret);
        }

        /// <summary>
        /// Signs the bare URL with param handed over separately, then creates the request on the
        /// URL with param appended as a query; a null, empty or whitespace URL returns null before
        /// any signing.
        /// </summary>
        internal static HttpWebRequest CreateWebRequest(AdWebServicesBaseUI adServiceUI, string url, HttpMethod method, List<RequestParam> param = null)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return null;
            }
            string authorization = SignUrl(adServiceUI, url, method, param, ParsingMode.Url);

            HttpWebRequest request = HttpWebRequest.Create(GetUrlWithParameter(url, param)) as HttpWebRequest;
            request.Headers["Authorization"] = authorization;

            switch (method)
            {
                case HttpMethod.Get:
                    request.Method = "GET";
                    break;
                case HttpMethod.Post:
                    request.Method = "POST";
                    break;
                case HttpMethod.Put:
                    request.Method = "PUT";
                    break;
                case HttpMethod.Delete:
                    request.Method = "DELETE";
                    break;
                case HttpMethod.Head:
                    request.Method = "HEAD";
                    break;
                // Only the five listed methods are mapped; any other value throws after signing
                // has already run.
                default:
                    throw new System.InvalidOperationException("Not supported http method: " + method.ToString());
            }
            return request;
        }

        /// <summary>
        /// Replaces any existing query with the joined params without escaping names or values, so
        /// [(a,1),(b,2)] gives ?a=1&amp;b=2; with null or empty param the URL only passes through
        /// UriBuilder.
        /// </summary>
        internal static string GetUrlWithParameter(string basicUrl, List<RequestParam> param = null)
        {
            UriBuilder uriBuilder = new UriBuilder(basicUrl);
            if (param != null && param.Count > 0)
            {
                IEnumerable<string> paramString = param.Select(kvp => string.Format("{0}={1}", kvp.Name, kvp.Value));
                uriBuilder.Query = string.Join("&", paramString);
            }
            return uriBuilder.ToString();
        }
    }
}
