/*
 * Builds a fixed-size dialog with a message area, three label and text-box rows and OK/Cancel
 * buttons, all placed by absolute coordinates. The caller fills the properties before showing it
 * modally and reads them back afterwards. The static AddField and AddButton helpers are shared
 * with NewMail.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace briveTra
{
    /// <summary>
    /// Asks for access data after a failed login: OK retries with what the user typed, Cancel
    /// fails the call.
    /// </summary>
    public class Login : Form
    {
        /// <summary>
        /// The label is 400 by 60 pixels above the first field, so a message of several lines fits
        /// without overlapping the rows.
        /// </summary>
        private Label m_lblMessage;
        private TextBox m_txtUser;
        private TextBox m_txtDomain;
        private TextBox m_txtPassword;

        public Login()
        {
            Text = "Zugangsdaten";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(420, 190);

            m_lblMessage = new Label();
            m_lblMessage.SetBounds(10, 10, 400, 60);
            Controls.Add(m_lblMessage);

            // Rows are 25 pixels apart (tops 80, 105, 130); a width of 310 ends each box at x 410,
            // inside the 420-pixel client area.
            m_txtUser = AddField(this, "Benutzer:", 80, 310);
            m_txtDomain = AddField(this, "Domäne:", 105, 310);
            m_txtPassword = AddField(this, "Kennwort:", 130, 310);
            // Only the password box masks its input; user and domain stay readable.
            m_txtPassword.UseSystemPasswordChar = true;

            // Because each button carries a DialogResult, Enter and Esc close a modal dialog with
            // OK or Cancel without any click handler.
            AcceptButton = AddButton(this, "OK", DialogResult.OK, 240, 160);
            CancelButton = AddButton(this, "Abbrechen", DialogResult.Cancel, 330, 160);
        }

        /// <summary>
        /// A label and a text box in one row of a dialog.
        /// </summary>
        internal static TextBox AddField(Form Dialog, string strLabel, int nTop, int nWidth)
        {
            // The label column is fixed at x 10 and 90 wide, and the box always starts at x 100,
            // so callers choose only the row top and the box width. The label sits 3 pixels lower
            // so its text lines up with the box text.
            Label label = new Label();
            label.Text = strLabel;
            label.SetBounds(10, nTop + 3, 90, 20);
            Dialog.Controls.Add(label);

            TextBox textBox = new TextBox();
            textBox.SetBounds(100, nTop, nWidth, 20);
            Dialog.Controls.Add(textBox);
            return (textBox);
        }

        /// <summary>
        /// Every button is 80 by 24. With DialogResult.None a click leaves the form open; any other
        /// value closes a modal form with that result.
        /// </summary>
        internal static Button AddButton(Form Dialog, string strText, DialogResult Result, int nLeft, int nTop)
        {
            Button button = new Button();
            button.Text = strText;
            button.DialogResult = Result;
            button.SetBounds(nLeft, nTop, 80, 24);
            Dialog.Controls.Add(button);
            return (button);
        }

        public string message
        {
            get { return m_lblMessage.Text; }
            set { m_lblMessage.Text = value; }
        }

        public string user
        {
            get { return m_txtUser.Text; }
            set { m_txtUser.Text = value; }
        }

        public string domain
        {
            get { return m_txtDomain.Text; }
            set { m_txtDomain.Text = value; }
        }

        public string password
        {
            get { return m_txtPassword.Text; }
            set { m_txtPassword.Text = value; }
        }

        /// <summary>
        /// Read-only boxes still show and return their text, so the value can be prefilled and
        /// locked while staying readable by the caller.
        /// </summary>
        public bool edit_user
        {
            get { return !m_txtUser.ReadOnly; }
            set { m_txtUser.ReadOnly = !value; }
        }

        public bool edit_domain
        {
            get { return !m_txtDomain.ReadOnly; }
            set { m_txtDomain.ReadOnly = !value; }
        }
    }
}
