using System.Drawing;
using System.Windows.Forms;

namespace QBAT.Utils.UI
{
    /// <summary>
    /// A modal dialog that shows a message and takes input from the operator in the given mode.
    /// </summary>
    public class QBATMultiBox : Form
    {
        private readonly bool confirm;
        private readonly Label typedLabel;
        private char lastChar;

        /// <summary>
        /// The kinds of input the dialog takes.
        /// </summary>
        public enum Mode
        {
            /// <summary>
            /// One typed character. Without confirm the first character typed closes the dialog;
            /// with confirm the last character typed is shown and OK closes it.
            /// </summary>
            GET_CHAR
        }

        /// <summary>
        /// Builds the dialog; ShowDialog shows it.
        /// </summary>
        /// <param name="title">Window caption</param>
        /// <param name="message">Text shown to the operator</param>
        /// <param name="mode">Kind of input taken</param>
        /// <param name="confirm">Whether an OK button must confirm the input</param>
        public QBATMultiBox(string title, string message, Mode mode, bool confirm)
        {
            this.confirm = confirm;

            this.Text = title;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.AutoSize = true;
            this.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.Padding = new Padding(12);
            // Keys reach OnKeyPress whichever control has focus.
            this.KeyPreview = true;

            FlowLayoutPanel panel = new FlowLayoutPanel();
            panel.Location = new Point(this.Padding.Left, this.Padding.Top);
            panel.FlowDirection = FlowDirection.TopDown;
            panel.AutoSize = true;
            panel.AutoSizeMode = AutoSizeMode.GrowAndShrink;

            Label messageLabel = new Label();
            messageLabel.AutoSize = true;
            messageLabel.MaximumSize = new Size(400, 0);
            messageLabel.Text = message;
            panel.Controls.Add(messageLabel);

            this.typedLabel = new Label();
            this.typedLabel.AutoSize = true;
            this.typedLabel.Font = new Font(FontFamily.GenericMonospace, 14, FontStyle.Bold);
            this.typedLabel.Text = "Typed: ";
            this.typedLabel.Visible = confirm;
            panel.Controls.Add(this.typedLabel);

            if (confirm)
            {
                Button okButton = new Button();
                okButton.Text = "OK";
                okButton.DialogResult = DialogResult.OK;
                panel.Controls.Add(okButton);
                this.AcceptButton = okButton;
            }

            this.Controls.Add(panel);
        }

        /// <summary>
        /// The last character typed, or '\0' when none was typed.
        /// </summary>
        public char GetLastChar()
        {
            return this.lastChar;
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            base.OnKeyPress(e);

            // Enter is left to the OK button, and other control keys are not characters.
            if (char.IsControl(e.KeyChar))
            {
                return;
            }

            this.lastChar = e.KeyChar;
            e.Handled = true;
            if (this.confirm)
            {
                this.typedLabel.Text = "Typed: " + e.KeyChar;
            }
            else
            {
                this.DialogResult = DialogResult.OK;
            }
        }
    }
}
