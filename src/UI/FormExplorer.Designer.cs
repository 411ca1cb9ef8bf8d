namespace AldeVio.UI
{
    partial class FormExplorer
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
            this.elementHostExplorer = new System.Windows.Forms.Integration.ElementHost();
            this.userControlExplorer = new AldeVio.View.UserControlExplorer();
            this.SuspendLayout();
            // 
            // elementHostExplorer
            // 
            this.elementHostExplorer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.elementHostExplorer.Location = new System.Drawing.Point(0, 0);
            this.elementHostExplorer.Name = "elementHostExplorer";
            this.elementHostExplorer.Size = new System.Drawing.Size(300, 300);
            this.elementHostExplorer.TabIndex = 0;
            this.elementHostExplorer.Child = this.userControlExplorer;
            // 
            // FormExplorer
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(300, 300);
            this.Controls.Add(this.elementHostExplorer);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "FormExplorer";
            this.ShowInTaskbar = false;
            this.Text = "TimeTable";
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Integration.ElementHost elementHostExplorer;
        private AldeVio.View.UserControlExplorer userControlExplorer;
    }
}
