using Autodesk.Revit.UI;
using Resources = FormItConverter.Properties.Resources;

namespace FormItConverter
{
    public partial class Ribbon
    {
        private const string TabName = "FormIt";
        private const string PanelName = "FormIt Conversion";

        /// <summary>
        /// The add-in's tab and panel with its three buttons: import a model, reload the families
        /// made from family files, and the about page.
        /// </summary>
        private static void CreateFormItConversionRibbonPanel(UIControlledApplication application)
        {
            application.CreateRibbonTab(TabName);
            RibbonPanel panel = application.CreateRibbonPanel(TabName, PanelName);

            PushButtonData importButton = new PushButtonData("ImportAXM", "Import\nFormIt Model", AddInPath, typeof(ImportAXMCommand).FullName);
            importButton.ToolTip = "Imports a FormIt model (.axm, .axme, .axmf) into the active project.";
            importButton.LargeImage = GetStdIcon(Resources.AXM32);
            importButton.Image = GetSmallIcon(Resources.AXM16);
            panel.AddItem(importButton);

            PushButtonData reloadButton = new PushButtonData("ReloadFamilies", "Reload\nFamilies", AddInPath, typeof(ReloadFamiliesCommand).FullName);
            reloadButton.ToolTip = "Reloads the families that an import made from family files, from a folder holding those files.";
            reloadButton.LargeImage = GetStdIcon(Resources.ReloadFamily32);
            reloadButton.Image = GetSmallIcon(Resources.ReloadFamily16);
            panel.AddItem(reloadButton);

            PushButtonData linkButton = new PushButtonData("FormItLink", "About\nFormIt", AddInPath, typeof(FormItLink).FullName);
            linkButton.ToolTip = "Opens the page about the FormIt add-in.";
            linkButton.LargeImage = GetStdIcon(Resources.formit360_32);
            linkButton.Image = GetSmallIcon(Resources.formit360_16);
            linkButton.AvailabilityClassName = typeof(FormItLinkAvailabilityCheck).FullName;
            panel.AddItem(linkButton);
        }
    }
}
