#region Namespaces
using System.Drawing.Imaging;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

using log4net;

using FormItConversionAnalytics;
#endregion

namespace RFAToAXMAddon
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    [Journaling(JournalingMode.NoCommandData)]
    public class RFAToAXMCommand : IExternalCommand
    {
        #region External Command Execute

        // The external command entry point invoked by the Revit framework.
        // The external application is activated right before the command execution and deactivated right after it is finished.
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // All the work is delegated to Command_IMP, so this command and SketchUpToAXMCommand
            // run exactly the same flow.
            return new Command_IMP().Execute(commandData, ref message, elements);
        }

        #endregion
    }
}
