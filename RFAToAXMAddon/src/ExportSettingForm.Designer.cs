namespace RFAToAXMAddon
{
    partial class ExportSettingForm
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.outlineGroup = new System.Windows.Forms.GroupBox();
            this.cancelButton = new System.Windows.Forms.Button();
            this.okButton = new System.Windows.Forms.Button();
            this.outputSettingGroup = new System.Windows.Forms.GroupBox();
            this.m_saveToA360CheckBox = new System.Windows.Forms.CheckBox();
            this.browseContentBtn = new System.Windows.Forms.Button();
            this.label3 = new System.Windows.Forms.Label();
            this.contentLibPathTextbox = new System.Windows.Forms.TextBox();
            this.exportSourceGroup = new System.Windows.Forms.GroupBox();
            this.extraMessage = new System.Windows.Forms.Label();
            this.browseFamilyBtn = new System.Windows.Forms.Button();
            this.familyLibPathTextBox = new System.Windows.Forms.TextBox();
            this.messageForPath = new System.Windows.Forms.Label();
            this.outlineGroup.SuspendLayout();
            this.outputSettingGroup.SuspendLayout();
            this.exportSourceGroup.SuspendLayout();
            this.SuspendLayout();
            // 
            // outlineGroup
            // 
            this.outlineGroup.Controls.Add(this.cancelButton);
            this.outlineGroup.Controls.Add(this.okButton);
            this.outlineGroup.Controls.Add(this.outputSettingGroup);
            this.outlineGroup.Controls.Add(this.exportSourceGroup);
            this.outlineGroup.Location = new System.Drawing.Point(12, 1);
            this.outlineGroup.Name = "outlineGroup";
            this.outlineGroup.Size = new System.Drawing.Size(516, 319);
            this.outlineGroup.TabIndex = 0;
            this.outlineGroup.TabStop = false;
            // 
            // cancelButton
            // 
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Location = new System.Drawing.Point(428, 283);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(75, 23);
            this.cancelButton.TabIndex = 3;
            this.cancelButton.Text = "&Cancel";
            this.cancelButton.UseVisualStyleBackColor = true;
            // 
            // okButton
            // 
            this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.okButton.Location = new System.Drawing.Point(347, 283);
            this.okButton.Name = "okButton";
            this.okButton.Size = new System.Drawing.Size(75, 23);
            this.okButton.TabIndex = 2;
            this.okButton.Text = "&OK";
            this.okButton.UseVisualStyleBackColor = true;
            this.okButton.Click += new System.EventHandler(this.okButton_Click);
            // 
            // outputSettingGroup
            // 
            this.outputSettingGroup.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.outputSettingGroup.Controls.Add(this.m_saveToA360CheckBox);
            this.outputSettingGroup.Controls.Add(this.browseContentBtn);
            this.outputSettingGroup.Controls.Add(this.label3);
            this.outputSettingGroup.Controls.Add(this.contentLibPathTextbox);
            this.outputSettingGroup.Location = new System.Drawing.Point(15, 166);
            this.outputSettingGroup.Name = "outputSettingGroup";
            this.outputSettingGroup.Size = new System.Drawing.Size(488, 106);
            this.outputSettingGroup.TabIndex = 1;
            this.outputSettingGroup.TabStop = false;
            this.outputSettingGroup.Text = "Converted Files";
            // 
            // m_saveToA360CheckBox
            // 
            this.m_saveToA360CheckBox.AutoSize = true;
            this.m_saveToA360CheckBox.Location = new System.Drawing.Point(10, 74);
            this.m_saveToA360CheckBox.Name = "m_saveToA360CheckBox";
            this.m_saveToA360CheckBox.Size = new System.Drawing.Size(197, 17);
            this.m_saveToA360CheckBox.TabIndex = 5;
            this.m_saveToA360CheckBox.Text = "Upload to A360 Drive Content folder";
            this.m_saveToA360CheckBox.UseVisualStyleBackColor = true;
            this.m_saveToA360CheckBox.CheckedChanged += new System.EventHandler(this.saveToA360CheckBoxCheckedChanged);
            // 
            // browseContentBtn
            // 
            this.browseContentBtn.Location = new System.Drawing.Point(406, 39);
            this.browseContentBtn.Name = "browseContentBtn";
            this.browseContentBtn.Size = new System.Drawing.Size(75, 23);
            this.browseContentBtn.TabIndex = 4;
            this.browseContentBtn.Text = "Browse...";
            this.browseContentBtn.UseVisualStyleBackColor = true;
            this.browseContentBtn.Click += new System.EventHandler(this.browseContentLibBtn_Click);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(7, 25);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(137, 13);
            this.label3.TabIndex = 3;
            this.label3.Text = "Path to FormIt Content:";
            // 
            // contentLibPathTextbox
            // 
            this.contentLibPathTextbox.Location = new System.Drawing.Point(7, 41);
            this.contentLibPathTextbox.Name = "contentLibPathTextbox";
            this.contentLibPathTextbox.Size = new System.Drawing.Size(386, 20);
            this.contentLibPathTextbox.TabIndex = 2;
            // 
            // exportSourceGroup
            // 
            this.exportSourceGroup.Controls.Add(this.extraMessage);
            this.exportSourceGroup.Controls.Add(this.browseFamilyBtn);
            this.exportSourceGroup.Controls.Add(this.familyLibPathTextBox);
            this.exportSourceGroup.Controls.Add(this.messageForPath);
            this.exportSourceGroup.Location = new System.Drawing.Point(14, 19);
            this.exportSourceGroup.Name = "exportSourceGroup";
            this.exportSourceGroup.Size = new System.Drawing.Size(489, 138);
            this.exportSourceGroup.TabIndex = 0;
            this.exportSourceGroup.TabStop = false;
            this.exportSourceGroup.Text = "Source Files";
            // 
            // extraMessage
            // 
            this.extraMessage.AutoSize = true;
            this.extraMessage.Location = new System.Drawing.Point(7, 71);
            this.extraMessage.Name = "extraMessage";
            this.extraMessage.Size = new System.Drawing.Size(391, 52);
            this.extraMessage.TabIndex = 3;
            this.extraMessage.Text = "Only Revit Families of the following categories will be converted:\r\n\r\nMass, Casework, Entourage, Furniture, Furniture System, Generic Model, Parking,\r\nSite, Specialty Equipment";
            // 
            // browseFamilyBtn
            // 
            this.browseFamilyBtn.Location = new System.Drawing.Point(407, 35);
            this.browseFamilyBtn.Name = "browseFamilyBtn";
            this.browseFamilyBtn.Size = new System.Drawing.Size(75, 23);
            this.browseFamilyBtn.TabIndex = 2;
            this.browseFamilyBtn.Text = "Browse...";
            this.browseFamilyBtn.UseVisualStyleBackColor = true;
            this.browseFamilyBtn.Click += new System.EventHandler(this.browseFamilyLibBtn_Click);
            // 
            // familyLibPathTextBox
            // 
            this.familyLibPathTextBox.Location = new System.Drawing.Point(7, 37);
            this.familyLibPathTextBox.Name = "familyLibPathTextBox";
            this.familyLibPathTextBox.Size = new System.Drawing.Size(389, 20);
            this.familyLibPathTextBox.TabIndex = 1;
            // 
            // messageForPath
            // 
            this.messageForPath.AutoSize = true;
            this.messageForPath.Location = new System.Drawing.Point(7, 20);
            this.messageForPath.Name = "messageForPath";
            this.messageForPath.Size = new System.Drawing.Size(125, 13);
            this.messageForPath.TabIndex = 0;
            this.messageForPath.Text = "Path to Revit Family Files";
            // 
            // ExportSettingForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(540, 332);
            this.Controls.Add(this.outlineGroup);
            this.Name = "ExportSettingForm";
            this.Text = "Convert Revit Families";
            this.Load += new System.EventHandler(this.ExportSettingForm_Load);
            this.outlineGroup.ResumeLayout(false);
            this.outputSettingGroup.ResumeLayout(false);
            this.outputSettingGroup.PerformLayout();
            this.exportSourceGroup.ResumeLayout(false);
            this.exportSourceGroup.PerformLayout();
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.GroupBox outlineGroup;
        private System.Windows.Forms.Button cancelButton;
        private System.Windows.Forms.Button okButton;
        private System.Windows.Forms.GroupBox outputSettingGroup;
        private System.Windows.Forms.Button browseContentBtn;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.TextBox contentLibPathTextbox;
        private System.Windows.Forms.GroupBox exportSourceGroup;
        private System.Windows.Forms.Label extraMessage;
        private System.Windows.Forms.Button browseFamilyBtn;
        private System.Windows.Forms.TextBox familyLibPathTextBox;
        private System.Windows.Forms.Label messageForPath;
        private System.Windows.Forms.CheckBox m_saveToA360CheckBox;
    }
}
