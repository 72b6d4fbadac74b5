namespace ThunderboltFWUtility
{
    partial class Form1
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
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

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            this.LogoBox = new System.Windows.Forms.PictureBox();
            this.Utilitylabel = new System.Windows.Forms.Label();
            this.WelcomeLabel = new System.Windows.Forms.Label();
            this.UpdateProgress = new System.Windows.Forms.ProgressBar();
            this.Continue_BTN = new System.Windows.Forms.Button();
            this.Cancel_BTN = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.LogoBox)).BeginInit();
            this.SuspendLayout();
            // 
            // LogoBox
            // 
            this.LogoBox.Image = ((System.Drawing.Image)(resources.GetObject("LogoBox.Image")));
            this.LogoBox.Location = new System.Drawing.Point(30, 30);
            this.LogoBox.Name = "LogoBox";
            this.LogoBox.Size = new System.Drawing.Size(100, 100);
            this.LogoBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.LogoBox.TabIndex = 0;
            this.LogoBox.TabStop = false;
            // 
            // Utilitylabel
            // 
            this.Utilitylabel.Font = new System.Drawing.Font("Segoe UI", 21.9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Utilitylabel.Location = new System.Drawing.Point(180, 55);
            this.Utilitylabel.Name = "Utilitylabel";
            this.Utilitylabel.Size = new System.Drawing.Size(1280, 100);
            this.Utilitylabel.TabIndex = 1;
            this.Utilitylabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // WelcomeLabel
            // 
            this.WelcomeLabel.AutoSize = true;
            this.WelcomeLabel.Font = new System.Drawing.Font("Segoe UI", 11.1F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.WelcomeLabel.Location = new System.Drawing.Point(30, 147);
            this.WelcomeLabel.Name = "WelcomeLabel";
            this.WelcomeLabel.Size = new System.Drawing.Size(0, 51);
            this.WelcomeLabel.TabIndex = 2;
            // 
            // UpdateProgress
            // 
            this.UpdateProgress.BackColor = System.Drawing.SystemColors.ControlDark;
            this.UpdateProgress.Location = new System.Drawing.Point(39, 549);
            this.UpdateProgress.Name = "UpdateProgress";
            this.UpdateProgress.Size = new System.Drawing.Size(100, 23);
            this.UpdateProgress.TabIndex = 3;
            // 
            // Continue_BTN
            // 
            this.Continue_BTN.BackColor = System.Drawing.SystemColors.ButtonHighlight;
            this.Continue_BTN.FlatAppearance.BorderColor = System.Drawing.SystemColors.Highlight;
            this.Continue_BTN.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.Continue_BTN.Font = new System.Drawing.Font("Segoe UI", 11.1F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Continue_BTN.Location = new System.Drawing.Point(1164, 647);
            this.Continue_BTN.Name = "Continue_BTN";
            this.Continue_BTN.Size = new System.Drawing.Size(75, 23);
            this.Continue_BTN.TabIndex = 4;
            this.Continue_BTN.Text = "Continue";
            this.Continue_BTN.UseVisualStyleBackColor = false;
            this.Continue_BTN.Click += new System.EventHandler(this.Continue_BTN_Click);
            // 
            // Cancel_BTN
            // 
            this.Cancel_BTN.BackColor = System.Drawing.SystemColors.ButtonHighlight;
            this.Cancel_BTN.FlatAppearance.BorderColor = System.Drawing.SystemColors.Highlight;
            this.Cancel_BTN.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.Cancel_BTN.Font = new System.Drawing.Font("Segoe UI", 11.1F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Cancel_BTN.Location = new System.Drawing.Point(1325, 647);
            this.Cancel_BTN.Name = "Cancel_BTN";
            this.Cancel_BTN.Size = new System.Drawing.Size(75, 23);
            this.Cancel_BTN.TabIndex = 5;
            this.Cancel_BTN.Text = "Cancel";
            this.Cancel_BTN.UseVisualStyleBackColor = false;
            this.Cancel_BTN.Click += new System.EventHandler(this.Cancel_BTN_Click);
            // 
            // Form1
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.BackColor = System.Drawing.SystemColors.ControlDark;
            this.ClientSize = new System.Drawing.Size(768, 412);
            this.Controls.Add(this.Cancel_BTN);
            this.Controls.Add(this.Continue_BTN);
            this.Controls.Add(this.UpdateProgress);
            this.Controls.Add(this.WelcomeLabel);
            this.Controls.Add(this.Utilitylabel);
            this.Controls.Add(this.LogoBox);
            this.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "Form1";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "    IXVEVO Thunderbolt™ Firmware Update Utility";
            this.Load += new System.EventHandler(this.Form1_Load);
            ((System.ComponentModel.ISupportInitialize)(this.LogoBox)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.PictureBox LogoBox;
        private System.Windows.Forms.Label Utilitylabel;
        private System.Windows.Forms.Label WelcomeLabel;
        private System.Windows.Forms.ProgressBar UpdateProgress;
        private System.Windows.Forms.Button Continue_BTN;
        private System.Windows.Forms.Button Cancel_BTN;
    }
}
