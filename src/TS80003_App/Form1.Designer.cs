namespace TS80003_App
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
            this.buttonPort = new System.Windows.Forms.Button();
            this.comboBox1 = new System.Windows.Forms.ComboBox();
            this.buttonSelect = new System.Windows.Forms.Button();
            this.buttonReadMode = new System.Windows.Forms.Button();
            this.buttonReset = new System.Windows.Forms.Button();
            this.richTextBox1 = new System.Windows.Forms.RichTextBox();
            this.buttonSelectFile = new System.Windows.Forms.Button();
            this.richTextBox2 = new System.Windows.Forms.RichTextBox();
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.buttonProgram = new System.Windows.Forms.Button();
            this.progressBarFw = new System.Windows.Forms.ProgressBar();
            this.SuspendLayout();
            // 
            // buttonPort
            // 
            this.buttonPort.Location = new System.Drawing.Point(31, 43);
            this.buttonPort.Name = "buttonPort";
            this.buttonPort.Size = new System.Drawing.Size(85, 23);
            this.buttonPort.TabIndex = 0;
            this.buttonPort.Text = "Port";
            this.buttonPort.UseVisualStyleBackColor = true;
            this.buttonPort.Click += new System.EventHandler(this.buttonPort_Click);
            // 
            // comboBox1
            // 
            this.comboBox1.FormattingEnabled = true;
            this.comboBox1.Location = new System.Drawing.Point(142, 45);
            this.comboBox1.Name = "comboBox1";
            this.comboBox1.Size = new System.Drawing.Size(236, 21);
            this.comboBox1.TabIndex = 1;
            // 
            // buttonSelect
            // 
            this.buttonSelect.Location = new System.Drawing.Point(31, 72);
            this.buttonSelect.Name = "buttonSelect";
            this.buttonSelect.Size = new System.Drawing.Size(85, 23);
            this.buttonSelect.TabIndex = 2;
            this.buttonSelect.Text = "Select Port";
            this.buttonSelect.UseVisualStyleBackColor = true;
            this.buttonSelect.Click += new System.EventHandler(this.buttonSelect_Click);
            // 
            // buttonReadMode
            // 
            this.buttonReadMode.Location = new System.Drawing.Point(31, 127);
            this.buttonReadMode.Name = "buttonReadMode";
            this.buttonReadMode.Size = new System.Drawing.Size(85, 23);
            this.buttonReadMode.TabIndex = 3;
            this.buttonReadMode.Text = "Read Mode";
            this.buttonReadMode.UseVisualStyleBackColor = true;
            this.buttonReadMode.Click += new System.EventHandler(this.buttonReadMode_Click);
            // 
            // buttonReset
            // 
            this.buttonReset.Location = new System.Drawing.Point(31, 156);
            this.buttonReset.Name = "buttonReset";
            this.buttonReset.Size = new System.Drawing.Size(85, 23);
            this.buttonReset.TabIndex = 4;
            this.buttonReset.Text = "Reset";
            this.buttonReset.UseVisualStyleBackColor = true;
            this.buttonReset.Click += new System.EventHandler(this.buttonReset_Click);
            // 
            // richTextBox1
            // 
            this.richTextBox1.Location = new System.Drawing.Point(142, 127);
            this.richTextBox1.Name = "richTextBox1";
            this.richTextBox1.Size = new System.Drawing.Size(236, 50);
            this.richTextBox1.TabIndex = 6;
            this.richTextBox1.Text = "";
            // 
            // buttonSelectFile
            // 
            this.buttonSelectFile.Location = new System.Drawing.Point(31, 221);
            this.buttonSelectFile.Name = "buttonSelectFile";
            this.buttonSelectFile.Size = new System.Drawing.Size(85, 23);
            this.buttonSelectFile.TabIndex = 7;
            this.buttonSelectFile.Text = "Slect Firmware";
            this.buttonSelectFile.UseVisualStyleBackColor = true;
            this.buttonSelectFile.Click += new System.EventHandler(this.buttonSelectFile_Click);
            // 
            // richTextBox2
            // 
            this.richTextBox2.Location = new System.Drawing.Point(142, 221);
            this.richTextBox2.Name = "richTextBox2";
            this.richTextBox2.Size = new System.Drawing.Size(236, 50);
            this.richTextBox2.TabIndex = 8;
            this.richTextBox2.Text = "";
            // 
            // openFileDialog1
            // 
            this.openFileDialog1.FileName = "openFileDialog1";
            // 
            // buttonProgram
            // 
            this.buttonProgram.Location = new System.Drawing.Point(31, 250);
            this.buttonProgram.Name = "buttonProgram";
            this.buttonProgram.Size = new System.Drawing.Size(85, 23);
            this.buttonProgram.TabIndex = 9;
            this.buttonProgram.Text = "Program";
            this.buttonProgram.UseVisualStyleBackColor = true;
            this.buttonProgram.Click += new System.EventHandler(this.buttonProgram_Click);
            // 
            // progressBarFw
            // 
            this.progressBarFw.Location = new System.Drawing.Point(142, 292);
            this.progressBarFw.Name = "progressBarFw";
            this.progressBarFw.Size = new System.Drawing.Size(236, 23);
            this.progressBarFw.TabIndex = 10;
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(416, 367);
            this.Controls.Add(this.progressBarFw);
            this.Controls.Add(this.buttonProgram);
            this.Controls.Add(this.richTextBox2);
            this.Controls.Add(this.buttonSelectFile);
            this.Controls.Add(this.richTextBox1);
            this.Controls.Add(this.buttonReset);
            this.Controls.Add(this.buttonReadMode);
            this.Controls.Add(this.buttonSelect);
            this.Controls.Add(this.comboBox1);
            this.Controls.Add(this.buttonPort);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "Form1";
            this.Text = "TS80003 Programming App";
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Button buttonPort;
        private System.Windows.Forms.ComboBox comboBox1;
        private System.Windows.Forms.Button buttonSelect;
        private System.Windows.Forms.Button buttonReadMode;
        private System.Windows.Forms.Button buttonReset;
        private System.Windows.Forms.RichTextBox richTextBox1;
        private System.Windows.Forms.Button buttonSelectFile;
        private System.Windows.Forms.RichTextBox richTextBox2;
        private System.Windows.Forms.OpenFileDialog openFileDialog1;
        private System.Windows.Forms.Button buttonProgram;
        private System.Windows.Forms.ProgressBar progressBarFw;
        private System.ComponentModel.BackgroundWorker backgroundFwWorker;
    }
}
