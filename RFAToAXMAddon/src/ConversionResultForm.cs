/*
 * Shows the outcome of a conversion run. On success the details button is hidden. On failure it
 * stays visible, and clicking it opens the file at logPath and then closes the dialog.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace RFAToAXMAddon
{
    public partial class ConversionResultForm : Form
    {
        private string logPath = string.Empty;

        public ConversionResultForm(string logPath, bool success)
        {
            InitializeComponent();

            if (success)
            {
                this.detailButton.Hide();
                this.Text = "Conversion Succeeded";
                this.messageLabel.Text = "Successfully converted into FormIt content";
            }
            else
            {
                this.Text = "Conversion Failed";
                this.messageLabel.Text = "A problem occurred during conversion. Please check the log file in the results folder for more details";
            }
            
            this.logPath = logPath;
        }

        private void detailButton_Click(object sender, EventArgs e)
        {
            // Process.Start with a file path hands it to the shell, which opens it in the program
            // associated with its file type.
            System.Diagnostics.Process.Start(logPath);
            this.Close();
        }
    }
}
