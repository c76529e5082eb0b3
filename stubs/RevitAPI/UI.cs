// Plain stand-in of the host CAD program's API, only the members the parts call:
// the add-in interfaces, the application and document as commands see them, the ribbon (which
// records the tabs, panels and buttons made) and the task dialog (printed to the console).
// Only the image properties use WPF types (ImageSource), as in the host.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

// The host example reads the recorded ribbon.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("RevitHost")]

namespace Autodesk.Revit.UI
{
    public enum Result
    {
        Failed = -1,
        Succeeded = 0,
        Cancelled = 1
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalCommandAvailability
    {
        bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories);
    }

    public class UIDocument
    {
        public UIDocument(Document document)
        {
            Document = document ?? throw new Exceptions.ArgumentNullException(nameof(document));
        }

        public Document Document { get; }

        public View ActiveView => Document.ActiveView;
    }

    public class UIApplication
    {
        public UIApplication(Application application)
        {
            Application = application ?? throw new Exceptions.ArgumentNullException(nameof(application));
        }

        /// <summary>The application with a document active in it (the stand-in's way to make a document active).</summary>
        public UIApplication(Application application, Document activeDocument) : this(application)
        {
            ActiveUIDocument = new UIDocument(activeDocument);
            application.Remember(activeDocument);
        }

        public Application Application { get; }
        public UIDocument ActiveUIDocument { get; }
    }

    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application)
        {
            Application = application ?? throw new Exceptions.ArgumentNullException(nameof(application));
        }

        public UIApplication Application { get; }
    }

    /// <summary>What the application offers add-ins at start-up; it records the ribbon they build.</summary>
    public class UIControlledApplication
    {
        internal const string AddInsTab = "Add-Ins";
        private readonly List<string> tabs = new List<string> { AddInsTab };
        private readonly List<RibbonPanel> panels = new List<RibbonPanel>();

        public UIControlledApplication(Application application)
        {
            Application = application;
        }

        internal Application Application { get; }

        /// <summary>Tabs, panels and buttons made, one line each, for the host example to print.</summary>
        internal List<string> Made { get; } = new List<string>();

        /// <summary>
        /// This stub puts no limit on the number of tabs, while Revit throws once an add-in creates
        /// more custom tabs than it allows.
        /// </summary>
        public void CreateRibbonTab(string tabName)
        {
            if (string.IsNullOrWhiteSpace(tabName) || tabs.Contains(tabName))
            {
                throw new Exceptions.ArgumentException("The tab name is empty or already in use: " + tabName);
            }
            tabs.Add(tabName);
            Made.Add("tab " + tabName);
        }

        public RibbonPanel CreateRibbonPanel(string panelName) => CreateRibbonPanel(AddInsTab, panelName);

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (!tabs.Contains(tabName))
            {
                throw new Exceptions.ArgumentException("There is no tab " + tabName + ".");
            }
            if (panels.Any(p => p.Tab == tabName && p.Name == panelName))
            {
                throw new Exceptions.ArgumentException("The tab " + tabName + " already has a panel " + panelName + ".");
            }
            RibbonPanel panel = new RibbonPanel(this, tabName, panelName);
            panels.Add(panel);
            Made.Add("panel " + tabName + " / " + panelName);
            return panel;
        }
    }

    public class RibbonPanel
    {
        private readonly UIControlledApplication owner;
        private readonly List<RibbonItem> items = new List<RibbonItem>();

        internal RibbonPanel(UIControlledApplication owner, string tab, string name)
        {
            this.owner = owner;
            Tab = tab;
            Name = name;
        }

        internal string Tab { get; }
        public string Name { get; }

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            // Only PushButtonData is accepted in this stub, whereas Revit's AddItem also takes
            // pulldown, split, radio group, text box and combo box data.
            PushButtonData data = itemData as PushButtonData;
            if (data == null)
            {
                throw new Exceptions.ArgumentException("Only push buttons are supported.");
            }
            if (items.Any(i => i.Name == data.Name))
            {
                throw new Exceptions.ArgumentException("The panel already has an item named " + data.Name + ".");
            }
            PushButton button = new PushButton(data);
            items.Add(button);
            owner.Made.Add("button " + Tab + " / " + Name + " / " + data.Name + " \"" + data.Text + "\" -> " + data.ClassName
                + (string.IsNullOrEmpty(data.AvailabilityClassName) ? string.Empty : " (availability " + data.AvailabilityClassName + ")"));
            return button;
        }
    }

    public abstract class RibbonItemData
    {
        internal RibbonItemData(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public string ToolTip { get; set; }
    }

    public abstract class ButtonData : RibbonItemData
    {
        internal ButtonData(string name, string text) : base(name)
        {
            Text = text;
        }

        public string Text { get; set; }
        public ImageSource Image { get; set; }
        public ImageSource LargeImage { get; set; }
    }

    public class PushButtonData : ButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text)
        {
            AssemblyName = assemblyName;
            ClassName = className;
        }

        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
        public string AvailabilityClassName { get; set; }
    }

    public abstract class RibbonItem
    {
        internal RibbonItem(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class PushButton : RibbonItem
    {
        internal PushButton(PushButtonData data) : base(data.Name)
        {
        }
    }

    public enum TaskDialogIcon
    {
        TaskDialogIconNone,
        TaskDialogIconWarning,
        TaskDialogIconError,
        TaskDialogIconInformation,
        TaskDialogIconShield
    }

    public enum TaskDialogResult
    {
        /// <summary>
        /// Revit's TaskDialogResult also has Retry, Yes, No and command link results, which this
        /// stub leaves out.
        /// </summary>
        None = 0,
        Ok = 1,
        Cancel = 2,
        Close = 8
    }

    /// <summary>A dialog that prints its title and texts to the console; it is closed at once.</summary>
    public class TaskDialog
    {
        public TaskDialog(string title)
        {
            Title = title;
        }

        public string Title { get; set; }
        public string MainInstruction { get; set; }
        public string MainContent { get; set; }
        public string ExpandedContent { get; set; }
        public TaskDialogIcon MainIcon { get; set; }

        public static TaskDialogResult Show(string title, string mainInstruction)
        {
            return new TaskDialog(title) { MainInstruction = mainInstruction }.Show();
        }

        /// <summary>
        /// This stub prints the title and the texts that are not empty, indents each line break,
        /// and returns Close at once, whereas Revit shows a modal dialog and returns the button the
        /// user chose.
        /// </summary>
        public TaskDialogResult Show()
        {
            Console.WriteLine("[TaskDialog] " + Title);
            foreach (string text in new[] { MainInstruction, MainContent, ExpandedContent })
            {
                if (!string.IsNullOrEmpty(text))
                {
                    Console.WriteLine("  " + text.Replace("\n", "\n  "));
                }
            }
            return TaskDialogResult.Close;
        }
    }
}
