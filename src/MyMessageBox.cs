/*
 * Detail dialog: InitializeComponent lays out an icon box, a read-only multiline text box with
 * both scroll bars and an OK button. The constructor then fills in the system bitmap for the given
 * icon and the text.
 */
using System.Drawing;
using System.Windows.Forms;

namespace torneTec.EIF.GUI.MessagesListControl
{
    /// <summary>
    /// Dialog that shows the whole text of a message with the icon of its severity
    /// </summary>
    public class MyMessageBox : System.Windows.Forms.Form
    {
        private System.Windows.Forms.PictureBox pictureBoxIcon;
        private System.Windows.Forms.TextBox textBoxMessage;
        private System.Windows.Forms.Button buttonOK;

        /// <summary>
        /// Construtor
        /// </summary>
        /// <param name="icon">the icon to show</param>
        /// <param name="text">the message text</param>
        public MyMessageBox(MessageBoxIcon icon, string text)
        {
            InitializeComponent();

            // MessageBoxIcon.Error, Warning and Information have the same values as Hand,
            // Exclamation and Asterisk, so they match these cases too. Question or None leaves the
            // picture empty.
            switch (icon)
            {
                case MessageBoxIcon.Hand: pictureBoxIcon.Image = SystemIcons.Hand.ToBitmap(); break;
                case MessageBoxIcon.Exclamation: pictureBoxIcon.Image = SystemIcons.Exclamation.ToBitmap(); break;
                case MessageBoxIcon.Asterisk: pictureBoxIcon.Image = SystemIcons.Asterisk.ToBitmap(); break;
            }
            textBoxMessage.Text = text;
        }

        private void InitializeComponent()
        {
            this.pictureBoxIcon = new System.Windows.Forms.PictureBox();
            this.textBoxMessage = new System.Windows.Forms.TextBox();
            this.buttonOK = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // pictureBoxIcon
            // 
            this.pictureBoxIcon.Location = new System.Drawing.Point(12, 12);
            this.pictureBoxIcon.Name = "pictureBoxIcon";
            this.pictureBoxIcon.Size = new System.Drawing.Size(32, 32);
            this.pictureBoxIcon.TabIndex = 0;
            // 
            // textBoxMessage
            // 
            this.textBoxMessage.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.textBoxMessage.Location = new System.Drawing.Point(56, 12);
            this.textBoxMessage.Multiline = true;
            this.textBoxMessage.Name = "textBoxMessage";
            this.textBoxMessage.ReadOnly = true;
            this.textBoxMessage.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.textBoxMessage.Size = new System.Drawing.Size(416, 150);
            this.textBoxMessage.TabIndex = 1;
            // 
            // buttonOK
            // 
            this.buttonOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.buttonOK.Location = new System.Drawing.Point(397, 172);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new System.Drawing.Size(75, 23);
            this.buttonOK.TabIndex = 0;
            this.buttonOK.Text = "OK";
            // 
            // MyMessageBox
            // 
            this.AcceptButton = this.buttonOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(484, 207);
            this.Controls.Add(this.pictureBoxIcon);
            this.Controls.Add(this.textBoxMessage);
            this.Controls.Add(this.buttonOK);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MyMessageBox";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Message Details";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
