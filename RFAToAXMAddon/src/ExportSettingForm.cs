/*
 * Collects and checks the source folder of Revit family files and the destination folder for
 * converted content, and keeps the last used pair in a per-user XML file. ConfigurationHelper
 * reads that file through RecentPaths and PersistableObject, creating it with defaults on first
 * read, and writes it back. ExportSettingForm fills its text boxes from the stored paths when it
 * is constructed. When OK is pressed it validates both folders, counts the .rfa files into
 * totalFiles and saves the paths if they changed. The caller reads the dialog result, totalFiles
 * and saveToA360 afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Autodesk.Revit.ApplicationServices;
using Application = Autodesk.Revit.ApplicationServices.Application;

namespace RFAToAXMAddon
{
    internal class ConfigurationHelper
    {
        /// <summary>
        /// Resolves to LocalApplicationData\Autodesk\FormItConversion\RFAToAXMAddon.xml for the
        /// current Windows user; Create makes the folder when it is missing.
        /// </summary>
        private static string UserLocalConfigFilePath
        {
            get
            {
                var appdata = System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                var autodeskDir = System.IO.Path.Combine(appdata, "Autodesk");

                var fiDir = System.IO.Path.Combine(autodeskDir, "FormItConversion");

                return System.IO.Path.Combine(fiDir, "RFAToAXMAddon.xml");
            }

        }

        /// <summary>
        /// Every call reads the file anew. When the file is missing, defaults are built and written
        /// at once, so later Read and Write calls find an existing file.
        /// </summary>
        public static RecentPaths Read()
        {

            RecentPaths recentPaths = null;
            if (File.Exists(UserLocalConfigFilePath))
            {
                recentPaths = RecentPaths.Load<RecentPaths>(UserLocalConfigFilePath);
            }
            else
            {
                recentPaths = new RecentPaths();
                recentPaths.FamilyLibraryPath = string.Empty;
                recentPaths.ContentLibraryPath = @"C:\FormIt360\Contents";
                recentPaths.Create<RecentPaths>(UserLocalConfigFilePath);
            }

            return recentPaths;
        }

        public static void Write(RecentPaths recentPaths)
        {
            // Save opens with FileMode.Truncate, which needs the file to exist already;
            // okButton_Click calls Read before this, and Read creates the file when it is absent.
            recentPaths.Save<RecentPaths>(UserLocalConfigFilePath);
        }
    }

    /// <summary>
    /// Serialized with XmlSerializer, so the class needs a public parameterless constructor and
    /// public read-write properties; both strings become XML elements.
    /// </summary>
    [Serializable]
    public class RecentPaths : PersistableObject
    {
        public string FamilyLibraryPath { get; set; }
        public string ContentLibraryPath { get; set; }
    }

    public class PersistableObject
    {
        /// <summary>
        /// Deserialize throws InvalidOperationException on malformed XML; this method does not
        /// catch it, so Read passes it on to its caller.
        /// </summary>
        public static T Load<T>(string fileName) where T : PersistableObject, new()
        {
            T settings = default(T);
            using (var stream = File.OpenRead(fileName))
            {
                var xs = new System.Xml.Serialization.XmlSerializer(typeof(T));
                settings = xs.Deserialize(stream) as T;
            }

            return settings;

        }

        /// <summary>
        /// FileMode.Truncate empties the existing file before writing, so no bytes of a longer
        /// earlier version remain; a missing file throws FileNotFoundException.
        /// </summary>
        public void Save<T>(string fileName) where T : PersistableObject
        {
            using (var stream = new FileStream(fileName, FileMode.Truncate))
            {
                var xs = new System.Xml.Serialization.XmlSerializer(typeof(T));
                xs.Serialize(stream, this);
            }
        }

        /// <summary>
        /// FileMode.CreateNew throws IOException if the file already exists, so this succeeds only
        /// for the first write. The parent folder is made first because FileStream does not create
        /// directories.
        /// </summary>
        public void Create<T>(string fileName) where T : PersistableObject
        {
            string directory = Path.GetDirectoryName(fileName);
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            using (var stream = new FileStream(fileName, FileMode.CreateNew))
            {
                var xs = new System.Xml.Serialization.XmlSerializer(typeof(T));
                xs.Serialize(stream, this);
            }
        }
    }

    
    public partial class ExportSettingForm : Form
    {
        const string familyLibPathAppConfigKey = "recent-family-lib-path";
        const string contentLibPathAppConfigKey = "recent-content-lib-path";

        /// <summary>
        /// Starts false, so the checkbox begins unchecked; saveToA360CheckBoxCheckedChanged keeps
        /// it in step with the checkbox afterwards.
        /// </summary>
        private bool bSaveToA360;
        private Application revitApp { get; set; }
        public bool saveToA360
        {
            get { return bSaveToA360; }
            private set { bSaveToA360 = value; }
        }     

        /// <summary>
        /// Stays zero until okButton_Click counts the .rfa files under the chosen family folder.
        /// </summary>
        public int totalFiles { get; set; }
        /// <summary>
        /// Order of preference: the stored path from the config file, then the Revit library path
        /// named "Imperial Library", then an empty string. Reading the config also creates the file
        /// on first use.
        /// </summary>
        public string getFamilyLibraryPath()
        {
            var paths = ConfigurationHelper.Read();
            if (!string.IsNullOrEmpty(paths.FamilyLibraryPath))
            {
                return paths.FamilyLibraryPath;
            }

            IDictionary<string, string> libraryPaths = revitApp.GetLibraryPaths();

            if (libraryPaths.ContainsKey("Imperial Library"))
            {
                return libraryPaths["Imperial Library"];
            } 

            return string.Empty;
        }

        /// <summary>
        /// Returns the stored content path; the fixed fallback is used only if the stored value is
        /// null or empty.
        /// </summary>
        public string getContentLibraryPath()
        {
            var paths = ConfigurationHelper.Read();

            if (!string.IsNullOrEmpty(paths.ContentLibraryPath))
            {
                return paths.ContentLibraryPath;
            }

            return "C:\\FormIt\\Contents";
        }

        public ExportSettingForm(Application app)
        {
            revitApp = app;
            totalFiles = 0;
            InitializeComponent();
            m_saveToA360CheckBox.Checked = saveToA360;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            
            // Each getter calls ConfigurationHelper.Read, so the config file is read twice here.
            familyLibPathTextBox.Text = getFamilyLibraryPath();
            contentLibPathTextbox.Text = getContentLibraryPath();            
        }

        private void ExportSettingForm_Load(object sender, EventArgs e)
        {

        }

        private void browseFamilyLibBtn_Click(object sender, EventArgs e)
        {
            FolderBrowserDialog selectFolderDlg = new FolderBrowserDialog();
            selectFolderDlg.SelectedPath = familyLibPathTextBox.Text;
            // The source folder must already exist, so the new-folder button is hidden. The
            // content dialog keeps that button, since okButton_Click can create the destination
            // folder.
            selectFolderDlg.ShowNewFolderButton = false;
            if (selectFolderDlg.ShowDialog() == DialogResult.OK)
            {
                familyLibPathTextBox.Text = selectFolderDlg.SelectedPath;
            }
        }

        private void browseContentLibBtn_Click(object sender, EventArgs e)
        {
            FolderBrowserDialog selectFolderDlg = new FolderBrowserDialog();
            selectFolderDlg.SelectedPath = contentLibPathTextbox.Text;
            if (selectFolderDlg.ShowDialog() == DialogResult.OK)
            {
                contentLibPathTextbox.Text = selectFolderDlg.SelectedPath;
            }
        }

        /// <summary>
        /// The OK button's DialogResult closes the dialog with OK unless a check fails. Each
        /// failing check shows an error and sets DialogResult to No, which replaces OK so the
        /// caller sees No. The checks run in order: source exists, source is readable, it holds at
        /// least one .rfa file, and the destination is writable or can be created.
        /// </summary>
        private void okButton_Click(object sender, EventArgs e)
        {
            // Check Family Library Path
            if (!Directory.Exists(familyLibPathTextBox.Text))
            {
                MessageBox.Show("Path for Revit Family Files doesn't exists", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                this.DialogResult = DialogResult.No;
                return;
            }
            else
            {
                if(!PermissionHelper.CanReadFilesInDirectory(familyLibPathTextBox.Text))
                {
                    MessageBox.Show("You have no permission to read files under " + familyLibPathTextBox.Text, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    this.DialogResult = DialogResult.No;
                    return;
                }
            }
            // Example: a folder holding a.rfa and sub\b.rfa gives 2; a folder with only .txt files
            // gives 0, and the handler stops here.
            totalFiles = getConvertibleFileNumber(familyLibPathTextBox.Text, "*.rfa");
            if (totalFiles <= 0)
            {
                MessageBox.Show("No convertible files found in the selected folder", "No convertible files", MessageBoxButtons.OK, MessageBoxIcon.Error);
                this.DialogResult = DialogResult.No;
                return;
            }

            // Check Content Library Path
            if (Directory.Exists(contentLibPathTextbox.Text))
            {
                if(!PermissionHelper.CanWriteFilesInDirectory(contentLibPathTextbox.Text))
                {
                    MessageBox.Show("You have no permission to write files under " + contentLibPathTextbox.Text, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    this.DialogResult = DialogResult.No;
                    return;
                }
            }                
            else
            {
                // CreateDirectory also makes any missing parent folders; a bad path or missing
                // rights throws, and the error is reported here.
                try
                {
                    Directory.CreateDirectory(contentLibPathTextbox.Text);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Create folder '" + contentLibPathTextbox.Text + "' failed with details: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    this.DialogResult = DialogResult.No;
                    return;
                }
            }

            // A failure to save the recent paths does not stop the conversion; the error goes only
            // to the console, and the file is rewritten only when a path changed.
            try
            {
                var paths = ConfigurationHelper.Read();
                if (paths.FamilyLibraryPath != familyLibPathTextBox.Text ||
                    paths.ContentLibraryPath != contentLibPathTextbox.Text)
                {
                    RecentPaths newPaths = new RecentPaths
                    {
                        FamilyLibraryPath = familyLibPathTextBox.Text,
                        ContentLibraryPath = contentLibPathTextbox.Text,
                    };

                    ConfigurationHelper.Write(newPaths);
                }
            }
            catch(Exception ex)
            {
                Console.WriteLine("Save recent paths failed with details: " + ex.Message);
            }            
        }

        /// <summary>
        /// Counts readable files that match searchPattern under rootPath, descending into every
        /// subfolder. A file path counts 1 when it is readable, and the pattern is not checked
        /// again for it. A directory adds its matching top-level files and then the count of each
        /// subdirectory. A folder without read permission adds 0.
        /// </summary>
        private int getConvertibleFileNumber(string rootPath, string searchPattern)
        {
            int number = 0;
            try {
                if (File.Exists(rootPath))
                {
                    if (PermissionHelper.CanReadFile(rootPath))
                    {
                        number = 1;
                    }
                }
                else if (Directory.Exists(rootPath))
                {
                    if (PermissionHelper.CanReadFilesInDirectory(rootPath))
                    {
                        DirectoryInfo dirInfo = new DirectoryInfo(rootPath);

                        foreach (FileInfo info in dirInfo.GetFiles(searchPattern, SearchOption.TopDirectoryOnly))
                        {
                            number += this.getConvertibleFileNumber(info.FullName, searchPattern);
                        }

                        foreach (DirectoryInfo dir in dirInfo.GetDirectories())
                        {
                            number += this.getConvertibleFileNumber(dir.FullName, searchPattern);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Shows the message, then returns the count gathered so far in this call. The rest
                // of that folder is skipped, while the caller still counts its other entries.
                MessageBox.Show(ex.Message);
            }

            return number;
        }

        private void saveToA360CheckBoxCheckedChanged(object sender, EventArgs e)
        {
            // The sender check ties the field to this one checkbox, even if the handler is
            // attached to other controls.
            if (sender == m_saveToA360CheckBox)
            {
                saveToA360 = m_saveToA360CheckBox.Checked;
            } 
        }
    }
}
