using System.Windows.Forms;

namespace QBAT.Utils.MessageBoxes
{
    /// <summary>
    /// Modal message boxes shown to the operator, all under one caption.
    /// </summary>
    public static class QBATMessageBox
    {
        private const string Caption = "QBAT Message";

        /// <summary>
        /// Shows text with an OK button and the given icon, and waits until it is closed.
        /// </summary>
        public static void ShowMessage(string text, MessageBoxIcon icon)
        {
            MessageBox.Show(text, Caption, MessageBoxButtons.OK, icon);
        }

        /// <summary>
        /// Asks a Yes/No question and returns the operator's answer (Yes or No).
        /// </summary>
        public static DialogResult AskYesNoQuestion(string text)
        {
            return MessageBox.Show(text, Caption, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        }
    }
}
