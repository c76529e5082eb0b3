/*
 * Holds staging and production consumer key/secret pairs and hands all four to the Nitrogen REST
 * client. Command_IMP calls InitNitrogenLib only when saving to A360, just before it builds the
 * content-library uploader.
 */
#region Namespaces
using System.Drawing.Imaging;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.ApplicationServices;

using log4net;

#endregion

namespace RFAToAXMAddon
{
    class RFAToAXMAddonConstants
    {
        internal const string CONSUMERKEY_STAGING = "<CONSUMER_KEY_STAGING>";
        internal const string CONSUMERSECRETE_STAGING = "<CONSUMER_SECRET_STAGING>";

        internal const string CONSUMERKEY = "<CONSUMER_KEY>";
        internal const string CONSUMERSECRETE = "<CONSUMER_SECRET>";

        internal static void InitNitrogenLib()
        {
            // The staging pair is passed first, then the production pair.
            Autodesk.Revit.Nitrogen.NitrogenRestClient.initialize(CONSUMERKEY_STAGING, CONSUMERSECRETE_STAGING, CONSUMERKEY, CONSUMERSECRETE);
        }
    }
}
