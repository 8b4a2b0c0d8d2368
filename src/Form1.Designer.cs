using System.Drawing;
using System.Windows.Forms;

namespace selrivia.CloudCpmputerN
{
    partial class Form1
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            animationPictureBox = new PictureBox();
            label1 = new Label();
            ((System.ComponentModel.ISupportInitialize)animationPictureBox).BeginInit();
            SuspendLayout();
            // 
            // animationPictureBox
            // 
            animationPictureBox.BackColor = Color.Transparent;
            animationPictureBox.Image = (Image)resources.GetObject("animationPictureBox.Image");
            animationPictureBox.Location = new Point(197, 96);
            animationPictureBox.Margin = new Padding(4, 4, 4, 4);
            animationPictureBox.Name = "animationPictureBox";
            animationPictureBox.Size = new Size(35, 39);
            animationPictureBox.SizeMode = PictureBoxSizeMode.Zoom;
            animationPictureBox.TabIndex = 0;
            animationPictureBox.TabStop = false;
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new Point(409, 449);
            label1.Margin = new Padding(4, 0, 4, 0);
            label1.Name = "label1";
            label1.Size = new Size(53, 20);
            label1.TabIndex = 1;
            label1.Text = "label1";
            // 
            // Form1
            // 
            AutoScaleDimensions = new SizeF(9F, 20F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(1029, 529);
            Controls.Add(label1);
            Controls.Add(animationPictureBox);
            Margin = new Padding(4, 4, 4, 4);
            Name = "Form1";
            Text = "Form1";
            ((System.ComponentModel.ISupportInitialize)animationPictureBox).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        private PictureBox animationPictureBox;
        private Label label1;
    }
}
