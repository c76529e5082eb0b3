#region Namespaces
using System;
using System.IO;
using System.Reflection;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Media.Imaging;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.ApplicationServices;

using FormItConversionAnalytics;

#endregion

namespace RFAToAXMAddon
{
    [TransactionAttribute(TransactionMode.ReadOnly)]
    [RegenerationAttribute(RegenerationOption.Manual)]
    [JournalingAttribute(JournalingMode.NoCommandData)]
    public partial class Ribbon : IExternalApplication
    {
        /// <summary>
        /// Implements the OnStartup event
        /// </summary>
        ///
        /// <param name="application">
        /// Handle to the application being started
        /// </param>
        ///
        /// <returns>
        /// Indicates if the external application completes its work successfully.
        /// <returns>
        public Result OnStartup(UIControlledApplication application)
        {
            // If the panel cannot be created, the exception is shown to the user and Failed is
            // returned instead of crashing at startup.
            try
            {
                CreateFormItRibbonPanel(application);

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                TaskDialog.Show("FormIt Ribbon", ex.ToString());
                return Result.Failed;
            }
        }

        /// <summary>
        /// Implements the OnShutdown event
        /// </summary>
        ///
        /// <param name="application">
        /// Handle to the application being started
        /// </param>
        ///
        /// <returns>
        /// Indicates if the external application completes its work successfully.
        /// <returns>
        public Result OnShutdown(UIControlledApplication application)
        {
            return Result.Succeeded;
        }

        /// <summary>
        /// The stream is rewound before it is assigned to StreamSource so that decoding starts at
        /// the first byte. The stream is not disposed here and stays attached to the image.
        /// </summary>
        private BitmapImage GetImage(Bitmap bitmap)
        {
            MemoryStream stream = new MemoryStream();
            bitmap.Save(stream, ImageFormat.Bmp);
            BitmapImage imageSource = new BitmapImage();
            imageSource.BeginInit();
            stream.Seek(0, SeekOrigin.Begin);
            imageSource.StreamSource = stream;
            imageSource.EndInit();

            return imageSource;
        }

        /// <summary>
        /// The add-in folder is resolved from this assembly's location, so the icons must sit next
        /// to the DLL.
        /// </summary>
        static string AddInPath = typeof(Ribbon).Assembly.Location;
        static string ButtonIconsFolder = Path.GetDirectoryName(AddInPath);
    }

    /// <summary>
    /// Determines when the command of loading rfa family is available,
    /// the other commands are set to available by default
    /// </summary>
    public class RFAToAXMAvailabilityCheck : IExternalCommandAvailability
    {
        /// <summary>
        /// Always returns true, so the command stays enabled whatever the document or selection is.
        /// </summary>
        public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
        {
            // Any command is  available
            return true;
        }
    }
}
