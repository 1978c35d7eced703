namespace ErrorOutNamespace
{
    partial class ErrorReportForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ErrorReportForm));
            this.m_label1 = new System.Windows.Forms.Label();
            this.m_outputLabel = new System.Windows.Forms.Label();
            this.m_exitButton = new System.Windows.Forms.Button();
            this.m_detailTextBox = new System.Windows.Forms.TextBox();
            this.m_outputTextBox = new System.Windows.Forms.TextBox();
            this.m_cutButton = new System.Windows.Forms.Button();
            this.m_copyButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            //
            // m_label1
            //
            this.m_label1.AutoSize = true;
            this.m_label1.Location = new System.Drawing.Point(8, 8);
            this.m_label1.Name = "m_label1";
            this.m_label1.Size = new System.Drawing.Size(91, 13);
            this.m_label1.TabIndex = 0;
            this.m_label1.Text = "Problem Summary";
            //
            // m_outputLabel
            //
            this.m_outputLabel.AutoSize = true;
            this.m_outputLabel.Location = new System.Drawing.Point(8, 92);
            this.m_outputLabel.Name = "m_outputLabel";
            this.m_outputLabel.Size = new System.Drawing.Size(136, 13);
            this.m_outputLabel.TabIndex = 1;
            this.m_outputLabel.Text = "Detailed Problem Description";
            //
            // m_exitButton
            //
            this.m_exitButton.Location = new System.Drawing.Point(540, 156);
            this.m_exitButton.Name = "m_exitButton";
            this.m_exitButton.Size = new System.Drawing.Size(98, 42);
            this.m_exitButton.TabIndex = 2;
            this.m_exitButton.Text = "Exit";
            this.m_exitButton.UseVisualStyleBackColor = true;
            this.m_exitButton.Click += new System.EventHandler(this.onExitButton);
            //
            // m_detailTextBox
            //
            this.m_detailTextBox.Location = new System.Drawing.Point(11, 26);
            this.m_detailTextBox.Multiline = true;
            this.m_detailTextBox.Name = "m_detailTextBox";
            this.m_detailTextBox.ReadOnly = true;
            this.m_detailTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.m_detailTextBox.Size = new System.Drawing.Size(625, 56);
            this.m_detailTextBox.TabIndex = 0;
            //
            // m_outputTextBox
            //
            this.m_outputTextBox.Location = new System.Drawing.Point(11, 110);
            this.m_outputTextBox.Multiline = true;
            this.m_outputTextBox.Name = "m_outputTextBox";
            this.m_outputTextBox.ReadOnly = true;
            this.m_outputTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.m_outputTextBox.Size = new System.Drawing.Size(625, 19);
            this.m_outputTextBox.TabIndex = 1;
            //
            // m_cutButton
            //
            this.m_cutButton.Location = new System.Drawing.Point(300, 85);
            this.m_cutButton.Name = "m_cutButton";
            this.m_cutButton.Size = new System.Drawing.Size(50, 20);
            this.m_cutButton.TabIndex = 6;
            this.m_cutButton.Text = "Cut";
            this.m_cutButton.UseVisualStyleBackColor = true;
            this.m_cutButton.Click += new System.EventHandler(this.onCutButton);
            //
            // m_copyButton
            //
            this.m_copyButton.Location = new System.Drawing.Point(350, 85);
            this.m_copyButton.Name = "m_copyButton";
            this.m_copyButton.Size = new System.Drawing.Size(50, 20);
            this.m_copyButton.TabIndex = 7;
            this.m_copyButton.Text = "Copy";
            this.m_copyButton.UseVisualStyleBackColor = true;
            this.m_copyButton.Click += new System.EventHandler(this.onCopyButton);
            //
            // ErrorReportForm
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(653, 203);
            this.Controls.Add(this.m_copyButton);
            this.Controls.Add(this.m_cutButton);
            this.Controls.Add(this.m_outputTextBox);
            this.Controls.Add(this.m_detailTextBox);
            this.Controls.Add(this.m_exitButton);
            this.Controls.Add(this.m_outputLabel);
            this.Controls.Add(this.m_label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ErrorReportForm";
            this.ShowIcon = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "TITLE_STRING";
            this.TopMost = true;
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        private System.Windows.Forms.Label m_label1;
        private System.Windows.Forms.Label m_outputLabel;
        private System.Windows.Forms.Button m_exitButton;
        private System.Windows.Forms.TextBox m_detailTextBox;
        private System.Windows.Forms.TextBox m_outputTextBox;
        private System.Windows.Forms.Button m_cutButton;
        private System.Windows.Forms.Button m_copyButton;
    }
}
