/*
 * Wraps NitrogenRestClient calls in lookups that return a bool, hand back an id through an out
 * parameter and report failures as false instead of exceptions. Existence by path is a signed HEAD
 * request whose x-ads-id reply header gives the id. Lookup by name lists a folder and matches the
 * decoded child names. Folder creation POSTs and reads the new id from a reply holding exactly one
 * folder.
 */
using System;
using System.Net;
using System.Xml.Serialization;
using System.Collections.Generic;

namespace Autodesk.Revit.Nitrogen
{
    public class NitrogenRestClientUtils
    {
        /// <summary>
        /// Any exception, such as the WebException GetResponse throws for a not-found status, is
        /// logged to the console and yields false. A successful reply yields true even if the
        /// x-ads-id header is missing, and then fileOrFolderId is null.
        /// </summary>
        public static bool DoesFileOrFolderExist (string path, AdWebServicesBaseUI adServiceUI, string userId, string serviceId, out string fileOrFolderId)
        {
            string url = NitrogenRestClient.GetPathItemUrl(path, userId, serviceId);
            HttpWebRequest request = NitrogenRestClient.CreateWebRequest(adServiceUI, url, HttpMethod.Head);
            if (request == null)
            {
                fileOrFolderId = null;
                return false;
            }

            WebResponse response = null;
            try
            {
                
                response = request.GetResponse();
                if (null != response)
                {
                    fileOrFolderId = response.Headers.Get(NitrogenConstants.X_ADS_ID);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
            finally
            {
                if (null != response)
                {
                    response.Close();
                }
            }
            fileOrFolderId = null;
            return false;
        }
        /// <summary>
        /// Makes one listing call per lookup. A failed listing, a missing item and a null id all
        /// return false, so the result doesn't tell a network error apart from an absent item.
        /// </summary>
        private static bool FindFolderOrFile(string itemName, AdWebServicesBaseUI adServiceUI, string userId, string serviceId, string folderId, bool bFindFolder, out string itemIdToFind)
        {
            itemIdToFind = null;

            try
            {
                StorageResponse response = NitrogenRestClient.List(adServiceUI, userId, serviceId, folderId);
                if (bFindFolder)
                {
                    if (!NitrogenRestClient.IsFolderExisted(itemName, response, out itemIdToFind))
                        return false;
                }
                else
                {
                    if (!NitrogenRestClient.IsFileExisted(itemName, response, out itemIdToFind))
                        return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
            if (itemIdToFind == null)
                return false;
            return true;
        }
        
        public static bool FindFolder(string folderName, AdWebServicesBaseUI adServiceUI, string userId, string serviceId, string folderId, out string folderIdToFind)
        {
            return FindFolderOrFile(folderName, adServiceUI, userId, serviceId, folderId, true, out folderIdToFind);
        }

        public static bool FindFile(string fileName, AdWebServicesBaseUI adServiceUI, string userId, string serviceId, string folderId, out string fileIdToFind)
        {
            return FindFolderOrFile(fileName, adServiceUI, userId, serviceId, folderId, false, out fileIdToFind);
        }

        /// <summary>
        /// Builds the same POST as NitrogenRestClient.CreateFolder and then takes the id from the
        /// reply's Folders array. A reply with zero or several folders, any exception, or a null id
        /// returns false, with createdFolderId left null.
        /// </summary>
        public static bool CreateFolder(string folderName, AdWebServicesBaseUI adServiceUI, string userId, string serviceId, string folderId, Dictionary<string, string> metadata, out string createdFolderId)
        {
            createdFolderId = null;
            try
            {
                string url = NitrogenRestClient.GetStoredItemUrl(StorageItemType.Folder, userId, serviceId, folderId, null);
                HttpWebRequest request = NitrogenRestClient.CreateWebRequest(adServiceUI, url, HttpMethod.Post);
                request.Headers.Add(NitrogenConstants.X_ADS_NAME, System.Web.HttpUtility.UrlEncode(folderName));
                if (null != metadata)
                {
                    foreach (KeyValuePair<string, string> kvp in metadata)
                    {
                        request.Headers.Add(kvp.Key, System.Web.HttpUtility.UrlEncode(kvp.Value));
                    }
                }

                StorageResponse response = NitrogenRestClient.HandleRequest(ref request);
                if (null != response.Response.Folders && response.Response.Folders.Length == 1)
                {
                    createdFolderId = response.Response.Folders[0].id;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }

            if (null == createdFolderId)
            {
                return false;
            }
            return true;
        }
    }
}
