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
        private View activeView;

        public UIDocument(Document document)
        {
            Document = document ?? throw new Exceptions.ArgumentNullException(nameof(document));
        }

        public Document Document { get; }

        public View ActiveView
        {
            get { return activeView ?? Document.ActiveView; }
            set { activeView = value; }
        }

        public void RefreshActiveView()
        {
        }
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
        public UIDocument ActiveUIDocument { get; private set; }

        public UIDocument OpenAndActivateDocument(string fileName)
        {
            ActiveUIDocument = new UIDocument(Application.OpenDocumentFile(fileName));
            return ActiveUIDocument;
        }
    }

    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application)
        {
            Application = application ?? throw new Exceptions.ArgumentNullException(nameof(application));
        }

        public UIApplication Application { get; }
        public IDictionary<string, string> JournalData { get; set; } = new Dictionary<string, string>();
        public View View => Application.ActiveUIDocument?.ActiveView;
    }

    /// <summary>What the application offers add-ins at start-up; it records the ribbon they build.</summary>
    public class UIControlledApplication
    {
        internal const string AddInsTab = "Add-Ins";
        private readonly List<string> tabs = new List<string> { AddInsTab };
        private readonly List<RibbonPanel> panels = new List<RibbonPanel>();

        public UIControlledApplication(Application application)
        {
            ControlledApplication = new ControlledApplication(application);
        }

        public ControlledApplication ControlledApplication { get; }

        /// <summary>Tabs, panels and buttons made, one line each, for the host example to print.</summary>
        internal List<string> Made { get; } = new List<string>();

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

        public List<RibbonPanel> GetRibbonPanels() => GetRibbonPanels(AddInsTab);
        public List<RibbonPanel> GetRibbonPanels(string tabName) => panels.Where(p => p.Tab == tabName).ToList();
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
            Title = name;
        }

        internal string Tab { get; }
        public string Name { get; }
        public string Title { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;

        public IList<RibbonItem> GetItems() => items.ToList();

        public RibbonItem AddItem(RibbonItemData itemData)
        {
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

        public void AddSeparator()
        {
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
        public string LongDescription { get; set; }
        public ImageSource ToolTipImage { get; set; }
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
        internal RibbonItem(string name, string text)
        {
            Name = name;
            ItemText = text;
        }

        public string Name { get; }
        public string ItemText { get; set; }
        public string ToolTip { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;
    }

    public class RibbonButton : RibbonItem
    {
        internal RibbonButton(ButtonData data) : base(data.Name, data.Text)
        {
            ToolTip = data.ToolTip;
            Image = data.Image;
            LargeImage = data.LargeImage;
            ToolTipImage = data.ToolTipImage;
        }

        public ImageSource Image { get; set; }
        public ImageSource LargeImage { get; set; }
        public ImageSource ToolTipImage { get; set; }
    }

    public class PushButton : RibbonButton
    {
        internal PushButton(PushButtonData data) : base(data)
        {
            AssemblyName = data.AssemblyName;
            ClassName = data.ClassName;
            AvailabilityClassName = data.AvailabilityClassName;
        }

        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
        public string AvailabilityClassName { get; set; }
    }

    public enum TaskDialogIcon
    {
        TaskDialogIconNone,
        TaskDialogIconWarning,
        TaskDialogIconError,
        TaskDialogIconInformation,
        TaskDialogIconShield
    }

    [Flags]
    public enum TaskDialogCommonButtons
    {
        None = 0,
        Ok = 1,
        Yes = 2,
        No = 4,
        Cancel = 8,
        Retry = 16,
        Close = 32
    }

    public enum TaskDialogResult
    {
        None = 0,
        Ok = 1,
        Cancel = 2,
        Retry = 4,
        Yes = 6,
        No = 7,
        Close = 8,
        CommandLink1 = 1001,
        CommandLink2 = 1002,
        CommandLink3 = 1003,
        CommandLink4 = 1004
    }

    /// <summary>A dialog that prints its title and texts to the console and answers with its default button.</summary>
    public class TaskDialog
    {
        public TaskDialog(string title)
        {
            Title = title;
        }

        public string Title { get; set; }
        public bool TitleAutoPrefix { get; set; } = true;
        public string MainInstruction { get; set; }
        public string MainContent { get; set; }
        public string ExpandedContent { get; set; }
        public string FooterText { get; set; }
        public string VerificationText { get; set; }
        public bool AllowCancellation { get; set; } = true;
        public TaskDialogIcon MainIcon { get; set; }
        public TaskDialogCommonButtons CommonButtons { get; set; } = TaskDialogCommonButtons.None;
        public TaskDialogResult DefaultButton { get; set; } = TaskDialogResult.None;

        public static TaskDialogResult Show(string title, string mainInstruction)
        {
            return new TaskDialog(title) { MainInstruction = mainInstruction }.Show();
        }

        public static TaskDialogResult Show(string title, string mainInstruction, TaskDialogCommonButtons buttons)
        {
            return new TaskDialog(title) { MainInstruction = mainInstruction, CommonButtons = buttons }.Show();
        }

        public static TaskDialogResult Show(string title, string mainInstruction, TaskDialogCommonButtons buttons, TaskDialogResult defaultButton)
        {
            return new TaskDialog(title) { MainInstruction = mainInstruction, CommonButtons = buttons, DefaultButton = defaultButton }.Show();
        }

        public TaskDialogResult Show()
        {
            Console.WriteLine("[TaskDialog] " + Title);
            foreach (string text in new[] { MainInstruction, MainContent, ExpandedContent, FooterText })
            {
                if (!string.IsNullOrEmpty(text))
                {
                    Console.WriteLine("  " + text.Replace("\n", "\n  "));
                }
            }
            if (DefaultButton != TaskDialogResult.None)
            {
                return DefaultButton;
            }
            foreach (TaskDialogCommonButtons button in new[] { TaskDialogCommonButtons.Ok, TaskDialogCommonButtons.Yes, TaskDialogCommonButtons.Retry, TaskDialogCommonButtons.No, TaskDialogCommonButtons.Cancel })
            {
                if ((CommonButtons & button) != 0)
                {
                    return (TaskDialogResult)Enum.Parse(typeof(TaskDialogResult), button.ToString());
                }
            }
            return TaskDialogResult.Close;
        }
    }
}
