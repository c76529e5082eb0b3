/*
 * Shows a progress bar that moves one step per finished file. The cancel button tells any
 * subscribers of cancelButtonEvent and then closes the form.
 */
using System;
using System.Windows.Forms;

namespace RFAToAXMAddon
{
    public partial class ProgressForm : Form
    {
        public ProgressForm(int totalFiles)
        {
            InitializeComponent();
            // A range from 1 to totalFiles+1 means totalFiles steps fill the bar; with 3 files the
            // value goes 1, 2, 3, 4.
            progressBar1.Minimum = 1;
            progressBar1.Maximum = totalFiles + 1;
            progressBar1.Value = 1;
            progressBar1.Step = 1;
        }

        public delegate void CancelButtonDelegate();
        public event CancelButtonDelegate cancelButtonEvent;

        public void OneFileGenerateFinish()
        {
            // Calls from another thread are passed to the UI thread with Invoke, which waits until
            // the step is done.
            if (this.progressBar1.InvokeRequired)
            {
                this.Invoke(new RFAToAXMGenerator.FileGenerateFinishDelegate(OneFileGenerateFinish));
            }
            else
            {
                progressBar1.PerformStep();
            }
        }

        private void cancelButton_Click(object sender, EventArgs e)
        {
            if (cancelButtonEvent != null)
            {
                cancelButtonEvent.Invoke();
            }                
            this.Close();
        }
    }
}
