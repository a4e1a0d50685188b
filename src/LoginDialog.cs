/*
 * Builds a fixed-size activation dialog that collects a licence key and closes with OK once
 * non-blank text is present. Build lays out a gradient header and a body panel that holds the key
 * box, the activate button and a status label. Enter in the box or on the button, and a button
 * click, all route to DoActivate. The caller reads LicenseKey after the dialog returns and reports
 * outcomes through SetError and SetInfo, which share the one status label.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
namespace DocumentScanner
{
    public class LoginDialog : Form
    {
        private TextBox _txtLicense;
        private Label _lblStatus;
        private Button _btnActivate;

        /// <summary>
        /// Trimmed on every read, so "  ABCD-1234 " comes back as "ABCD-1234".
        /// </summary>
        public string LicenseKey => _txtLicense.Text.Trim();

        public LoginDialog() { Build(); }

        private void Build()
        {
            Text = "SVSCAN Activation"; Size = new Size(540, 340); MinimumSize = new Size(540, 340);
            FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White; MaximizeBox = false; MinimizeBox = false; ShowIcon = false;
            Font = new Font("Segoe UI", 9f);

            var header = new Panel { Dock = DockStyle.Top, Height = 72 };
            // Runs on each Paint with a new brush that is disposed by using, and fills the header
            // from top to bottom from near-white to pale blue.
            header.Paint += (s, e) => { using var b = new LinearGradientBrush(header.ClientRectangle, Color.FromArgb(250,250,250), Color.FromArgb(235,245,255), LinearGradientMode.Vertical); e.Graphics.FillRectangle(b, header.ClientRectangle); };
            Controls.Add(header);

            var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(28) };
            Controls.Add(body);

            var lblTitle = new Label { Text = "Software Activation", Font = new Font("Segoe UI Semibold", 16f), ForeColor = Color.FromArgb(30,30,30), AutoSize = true, Location = new Point(12,12) };
            header.Controls.Add(lblTitle);

            var lblSub = new Label { Text = "Please enter your enterprise license key to continue.", Font = new Font("Segoe UI", 10f), ForeColor = Color.FromArgb(100,100,100), AutoSize = true, Location = new Point(12,36) };
            header.Controls.Add(lblSub);

            // Positioned by fixed coordinates inside body, so body's Padding does not move it.
            _txtLicense = new TextBox { Font = new Font("Consolas", 15f, FontStyle.Bold), TextAlign = HorizontalAlignment.Center, Location = new Point(28,115), Size = new Size(464, 40), BackColor = Color.White, ForeColor = Color.FromArgb(0,80,160), BorderStyle = BorderStyle.FixedSingle };
            // Lets Enter submit straight from the key box, without moving focus to the button
            // first.
            _txtLicense.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) DoActivate(); };
            body.Controls.Add(_txtLicense);

            _btnActivate = new Button { Text = "Activate Now", Location = new Point(28,175), Size = new Size(464, 48), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(0,114,188), ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 12f), Cursor = Cursors.Hand };
            _btnActivate.FlatAppearance.BorderSize = 0;
            _btnActivate.FlatAppearance.MouseOverBackColor = Color.FromArgb(25,135,205);
            _btnActivate.FlatAppearance.MouseDownBackColor = Color.FromArgb(0,90,160);
            _btnActivate.Click += (_, _) => DoActivate();
            _btnActivate.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) DoActivate(); };
            body.Controls.Add(_btnActivate);

            _lblStatus = new Label { Location = new Point(28,235), Size = new Size(464,25), TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.FromArgb(180,30,30), Font = new Font("Segoe UI", 9f) };
            body.Controls.Add(_lblStatus);

            // Focus is set in Shown because the box must be visible to take focus, and SelectAll
            // marks any text already present so typing replaces it.
            Shown += (_, _) => { _txtLicense.Focus(); _txtLicense.SelectAll(); };
        }

        private void DoActivate()
        {
            // IsNullOrWhiteSpace rejects whitespace-only input such as "   ", so LicenseKey is
            // never empty once OK is returned; the dialog stays open and shows the message.
            if (string.IsNullOrWhiteSpace(_txtLicense.Text)) { SetError("Please enter your license key."); return; }
            // On a modal form this closes the dialog and makes ShowDialog return OK, and the key's
            // format is never checked, so "abc" is accepted.
            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// SetError and SetInfo overwrite the same label, so the latest call decides both the text
        /// and the colour.
        /// </summary>
        public void SetError(string message) { _lblStatus.ForeColor = Color.FromArgb(180,30,30); _lblStatus.Text = "✗  " + message; }
        public void SetInfo(string message) { _lblStatus.ForeColor = Color.FromArgb(0,130,60); _lblStatus.Text = "⟳  " + message; }
    }
}
