namespace EvriNor
{
    partial class DeviceTab
    {
        /// <summary> 
        ///  Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        ///  Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            contentPanel = new Panel();
            optionTree = new TreeView();
            SuspendLayout();
            // 
            // contentPanel
            // 
            contentPanel.Dock = DockStyle.Fill;
            contentPanel.Location = new Point(200, 0);
            contentPanel.Name = "contentPanel";
            contentPanel.Size = new Size(873, 648);
            contentPanel.TabIndex = 7;
            contentPanel.Paint += contentPanel_Paint;
            // 
            // optionTree
            // 
            optionTree.Dock = DockStyle.Left;
            optionTree.Location = new Point(0, 0);
            optionTree.Name = "optionTree";
            optionTree.Size = new Size(200, 648);
            optionTree.TabIndex = 6;
            optionTree.AfterSelect += optionTree_AfterSelect;
            // 
            // DeviceTab
            // 
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(contentPanel);
            Controls.Add(optionTree);
            Name = "DeviceTab";
            Size = new Size(1073, 648);
            Load += DeviceTab_Load;
            ResumeLayout(false);
        }

        #endregion

        private Panel contentPanel;
        private TreeView optionTree;
    }
}
