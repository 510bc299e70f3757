/*
 * Builds the mail editing form by hand from Login's row and button helpers: header fields, an HTML
 * switch, a multi-line body and an attachment list with add and remove buttons. Callers set the
 * properties, show the form modally and read the edited values back once it closes with OK. The
 * attachment list is handed out as its live item collection, so the caller and the two button
 * handlers work on the same entries.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace briveTra
{
    /// <summary>
    /// Lets the user edit the mail before it is sent: Senden gives OK, Abbrechen Cancel. The sender
    /// is shown only; attach holds the attachment paths, which the user can remove and add.
    /// </summary>
    public class NewMail : Form
    {
        private TextBox m_txtFrom;
        private TextBox m_txtTo;
        private TextBox m_txtCC;
        private TextBox m_txtBCC;
        private TextBox m_txtSubject;
        private TextBox m_txtBody;
        private CheckBox m_chkHTML;
        private ListBox m_lstAttach;

        public NewMail()
        {
            Text = "Neue E-Mail";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(600, 500);

            // Header rows start at 10 and step by 25; a width of 490 ends each box at x 590 inside
            // the 600-pixel client width.
            m_txtFrom = Login.AddField(this, "Von:", 10, 490);
            m_txtFrom.ReadOnly = true;
            m_txtTo = Login.AddField(this, "An:", 35, 490);
            m_txtCC = Login.AddField(this, "Cc:", 60, 490);
            m_txtBCC = Login.AddField(this, "Bcc:", 85, 490);
            m_txtSubject = Login.AddField(this, "Betreff:", 110, 490);

            // The check box sits in the text-box column (x 100) on the row below the subject and
            // drives SendHTML.
            m_chkHTML = new CheckBox();
            m_chkHTML.Text = "HTML";
            m_chkHTML.SetBounds(100, 135, 100, 20);
            Controls.Add(m_chkHTML);

            m_txtBody = new TextBox();
            m_txtBody.Multiline = true;
            // With AcceptsReturn, Enter in the body adds a line break instead of triggering the
            // Senden button as AcceptButton.
            m_txtBody.AcceptsReturn = true;
            m_txtBody.ScrollBars = ScrollBars.Vertical;
            m_txtBody.SetBounds(10, 160, 580, 220);
            Controls.Add(m_txtBody);

            m_lstAttach = new ListBox();
            m_lstAttach.SetBounds(10, 390, 490, 70);
            Controls.Add(m_lstAttach);

            // DialogResult.None keeps the form open when attachments are added or removed; only
            // Senden and Abbrechen close it.
            Button btnAdd = Login.AddButton(this, "Hinzufügen", DialogResult.None, 510, 390);
            btnAdd.Click += new EventHandler(OnAddAttachment);
            Button btnRemove = Login.AddButton(this, "Entfernen", DialogResult.None, 510, 420);
            btnRemove.Click += new EventHandler(OnRemoveAttachment);

            AcceptButton = Login.AddButton(this, "Senden", DialogResult.OK, 420, 470);
            CancelButton = Login.AddButton(this, "Abbrechen", DialogResult.Cancel, 510, 470);
        }

        private void OnAddAttachment(object sender, EventArgs e)
        {
            OpenFileDialog FileDialog = new OpenFileDialog();

            // One file per click; cancelling the file dialog adds nothing, and the same path can
            // be added more than once because there is no check.
            if (FileDialog.ShowDialog(this) == DialogResult.OK)
            {
                m_lstAttach.Items.Add(FileDialog.FileName);
            }
        }

        private void OnRemoveAttachment(object sender, EventArgs e)
        {
            // SelectedIndex is -1 when nothing is selected, and the guard keeps RemoveAt from
            // getting that invalid index.
            if (m_lstAttach.SelectedIndex >= 0)
            {
                m_lstAttach.Items.RemoveAt(m_lstAttach.SelectedIndex);
            }
        }

        public string from
        {
            get { return m_txtFrom.Text; }
            set { m_txtFrom.Text = value; }
        }

        public string to
        {
            get { return m_txtTo.Text; }
            set { m_txtTo.Text = value; }
        }

        public string cc
        {
            get { return m_txtCC.Text; }
            set { m_txtCC.Text = value; }
        }

        public string bcc
        {
            get { return m_txtBCC.Text; }
            set { m_txtBCC.Text = value; }
        }

        public string subject
        {
            get { return m_txtSubject.Text; }
            set { m_txtSubject.Text = value; }
        }

        public string body
        {
            get { return m_txtBody.Text; }
            set { m_txtBody.Text = value; }
        }

        public bool SendHTML
        {
            get { return m_chkHTML.Checked; }
            set { m_chkHTML.Checked = value; }
        }

        /// <summary>
        /// Returns the list box's own collection, so items the caller adds appear in the list and
        /// removals by the user show up in what the caller reads.
        /// </summary>
        public ListBox.ObjectCollection attach
        {
            get { return m_lstAttach.Items; }
        }
    }
}
