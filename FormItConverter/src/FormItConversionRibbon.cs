/*
 * Revit add-in start-up and the commands behind its ribbon. On start-up it builds the ribbon
 * panel, registers failure definitions and initializes the material wrapper, in that order, inside
 * one try, so any exception shows a dialog and fails the add-in's start-up. Shutdown releases the
 * materials again. A command opens the add-in's web page and records the outcome in analytics, and
 * its availability class keeps the command enabled everywhere. Two helpers turn System.Drawing
 * icons into WPF bitmaps.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Resources = FormItConverter.Properties.Resources;

namespace FormItConverter
{
    [Transaction(TransactionMode.Manual), Regeneration(RegenerationOption.Manual), Journaling(JournalingMode.UsingCommandData)]
    public partial class Ribbon : IExternalApplication
    {
        /// <summary>
        /// Full path of the loaded add-in assembly.
        /// </summary>
        private static string AddInPath = typeof(Ribbon).Assembly.Location;
        /// <summary>
        /// Static initializers run in textual order, so AddInPath is already set when its directory
        /// is taken here.
        /// </summary>
        private static string ButtonIconsFolder = Path.GetDirectoryName(AddInPath);

        public Result OnStartup(UIControlledApplication application)
        {
            try
            {
                // If this step throws, the two later initializations are skipped and start-up
                // returns Failed.
                CreateFormItConversionRibbonPanel(application);
                ErrorUtils.initializeFailureDefinition();
                MaterialWrapper.MaterialAPI.InitializeMaterials();
                return Result.Succeeded;
            }
            catch (Exception e)
            {
                // Shows the whole exception text, stack trace included.
                TaskDialog.Show("FormIt Conversion", e.ToString());
                return Result.Failed;
            }
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            // Undoes InitializeMaterials from start-up.
            MaterialWrapper.MaterialAPI.UninitializeMaterials();
            return Result.Succeeded;
        }

        private static BitmapSource GetStdIcon(System.Drawing.Icon icon)
        {
            // Int32Rect.Empty converts the whole icon at its current size. The handle stays owned
            // by the caller's icon.
            return Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
        }

        private static BitmapSource GetSmallIcon(System.Drawing.Icon icon)
        {
            // Asks the icon for its 16x16 image, so a 32x32 resource still gives a small ribbon
            // image. The bitmap source copies the image, so the small icon is released after.
            using (System.Drawing.Icon smallIcon = new System.Drawing.Icon(icon, new System.Drawing.Size(16, 16)))
            {
                return Imaging.CreateBitmapSourceFromHIcon(smallIcon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            }
        }
    }

    [Transaction(TransactionMode.Manual), Regeneration(RegenerationOption.Manual), Journaling(JournalingMode.UsingCommandData)]
    class FormItLink : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            Autodesk.Revit.UI.Result result;
            try
            {
                // Set before the call so that only an exception from Process.Start turns the
                // result into Failed.
                result = Autodesk.Revit.UI.Result.Succeeded;
                // Passing a web address to Process.Start hands it to the shell, which opens it in
                // the default browser.
                Process.Start("http://converter-info.example/Revit");
            }
            catch (Exception e)
            {
                result = Autodesk.Revit.UI.Result.Failed;
                // The exception is swallowed after logging. Revit sees Failed but gets no message
                // text.
                FormItConversionAnalytics.FormItAddInAnalytics.logException(e);
            }
            
            // Picks the analytics message from the final result.
            if (result == Autodesk.Revit.UI.Result.Succeeded)
            {
                FormItConversionAnalytics.FormItAddInAnalytics.logEvent(
                    FormItConversionAnalytics.FormItAddInAnalytics.EventCategoryTypes.RibbonUI,
                    FormItConversionAnalytics.FormItAddInAnalytics.EventActionTypes.Open,
                    "About FormIt Add-In (http://converter-info.example/Revit) loaded.",
                    null);
            }
            else if (result == Autodesk.Revit.UI.Result.Failed)
            {
                FormItConversionAnalytics.FormItAddInAnalytics.logEvent(
                    FormItConversionAnalytics.FormItAddInAnalytics.EventCategoryTypes.RibbonUI,
                    FormItConversionAnalytics.FormItAddInAnalytics.EventActionTypes.Open,
                    "Failed to load FormIt Add-In page.",
                    null);
            }
            else if (result == Autodesk.Revit.UI.Result.Cancelled)
            {
                FormItConversionAnalytics.FormItAddInAnalytics.logEvent(
                    FormItConversionAnalytics.FormItAddInAnalytics.EventCategoryTypes.RibbonUI,
                    FormItConversionAnalytics.FormItAddInAnalytics.EventActionTypes.Open,
                    "Cancelled loading FormIt Add-In page.",
                    null);
            }

            return result;
        }
    }
        
    class FormItLinkAvailabilityCheck : IExternalCommandAvailability
    {
        public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
        {
            // Returning true keeps the button enabled in every context, even with no document open
            // or nothing selected.
            return true;
        }
    }
}
