using System.Drawing;
using System.IO;
using Autodesk.Revit.UI;

namespace RFAToAXMAddon
{
    public partial class Ribbon
    {
        /// <summary>
        /// The panel with the two conversion buttons; their images are the icon files beside the
        /// add-in's DLL.
        /// </summary>
        private void CreateFormItRibbonPanel(UIControlledApplication application)
        {
            RibbonPanel panel = application.CreateRibbonPanel("FormIt Content");

            // The first argument is the button's internal name and must be unique within the
            // panel. The class name must be a public IExternalCommand in the assembly at
            // AddInPath.
            PushButtonData rfaButton = new PushButtonData("RFAToAXM", "Convert Family\nLibrary", AddInPath, typeof(RFAToAXMCommand).FullName);
            rfaButton.ToolTip = "Converts a folder of family files (.rfa) into FormIt content (.axmf).";
            // new Bitmap throws if an icon file is missing. The exception reaches OnStartup, which
            // shows it and returns Failed.
            rfaButton.LargeImage = GetImage(new Bitmap(Path.Combine(ButtonIconsFolder, "RFAToAXM32.png")));
            rfaButton.Image = GetImage(new Bitmap(Path.Combine(ButtonIconsFolder, "RFAToAXM16.png")));
            // Both buttons share this availability class, so both are enabled at all times.
            rfaButton.AvailabilityClassName = typeof(RFAToAXMAvailabilityCheck).FullName;
            panel.AddItem(rfaButton);

            PushButtonData sketchUpButton = new PushButtonData("SketchUpToAXM", "Convert to\nFormIt Content", AddInPath, typeof(SketchUpToAXMCommand).FullName);
            sketchUpButton.ToolTip = "Converts a folder of family files (.rfa) into FormIt content (.axmf).";
            sketchUpButton.LargeImage = GetImage(new Bitmap(Path.Combine(ButtonIconsFolder, "SketchUpToAXM32.png")));
            sketchUpButton.Image = GetImage(new Bitmap(Path.Combine(ButtonIconsFolder, "SketchUpToAXM16.png")));
            sketchUpButton.AvailabilityClassName = typeof(RFAToAXMAvailabilityCheck).FullName;
            panel.AddItem(sketchUpButton);
        }
    }
}
