/*
 * A modal prompt that shows the scanned page and collects a 12-digit ID typed by the operator.
 * Controls stack by a running y offset; the preview adds 260 pixels only when given. Every edit
 * revalidates, enabling Confirm only for a valid number. Confirm stores it with spaces and dashes
 * removed and closes with OK; Cancel or Escape leaves AadhaarNumber null.
 */
namespace DocumentScanner.Forms
{
    using System.Drawing;

    /// <summary>
    /// Shown when OCR cannot locate an Aadhaar number with confidence.
    /// Displays the scanned image so the operator can manually type the number.
    /// </summary>
    public class AadhaarInputDialog : Form
    {
        private TextBox _txtAadhaar;
        private Label   _lblStatus;
        private Button  _btnOk;
        private Button  _btnCancel;
        private PictureBox? _previewBox;

        /// <summary>The 12-digit Aadhaar number entered by the user.</summary>
        public string AadhaarNumber { get; private set; }

        public AadhaarInputDialog(System.Drawing.Bitmap? scannedPreview = null)
        {
            InitializeComponent(scannedPreview);
        }

        private void InitializeComponent(System.Drawing.Bitmap? preview)
        {
            Text             = "Aadhaar Number Not Detected";
            Width            = 560;
            StartPosition    = FormStartPosition.CenterParent;
            FormBorderStyle  = FormBorderStyle.FixedDialog;
            MaximizeBox      = false;
            MinimizeBox      = false;
            BackColor        = Color.FromArgb(230, 240, 250);
            Font             = new System.Drawing.Font("Segoe UI", 10F);

            var accentBlue     = Color.FromArgb(51, 144, 204);
            var textGray       = Color.FromArgb(120, 120, 120);
            var greenSuccess   = Color.FromArgb(76, 175, 80);

            int y = 10;

            // ---- Header warning banner ----
            var lblWarning = new Label
            {
                Text       = "⚠  OCR could not detect an Aadhaar number from the scanned image.",
                ForeColor  = Color.White,
                BackColor  = accentBlue,
                Location   = new System.Drawing.Point(20, y),
                Size       = new System.Drawing.Size(504, 60),
                TextAlign  = ContentAlignment.MiddleLeft,
                Padding    = new Padding(12, 0, 12, 0),
                Font       = new System.Drawing.Font("Segoe UI", 10F, FontStyle.Bold)
            };
            Controls.Add(lblWarning);
            y += 80;

            // ---- Image preview (if provided) ----
            if (preview != null)
            {
                _previewBox = new PictureBox
                {
                    Location   = new System.Drawing.Point(20, y),
                    Size       = new System.Drawing.Size(504, 240),
                    SizeMode   = PictureBoxSizeMode.Zoom,
                    BorderStyle = BorderStyle.FixedSingle,
                    Image      = preview,
                    BackColor  = Color.FromArgb(210, 230, 245)
                };
                Controls.Add(_previewBox);
                y += 260;
            }

            // ---- Instruction ----
            var lblInstruction = new Label
            {
                Text       = "Please type the 12-digit Aadhaar number:",
                ForeColor  = textGray,
                BackColor  = Color.Transparent,
                Location   = new System.Drawing.Point(20, y),
                Size       = new System.Drawing.Size(504, 28)
            };
            Controls.Add(lblInstruction);
            y += 32;

            // ---- Input box ----
            _txtAadhaar = new TextBox
            {
                Location     = new System.Drawing.Point(20, y),
                Size         = new System.Drawing.Size(504, 40),
                MaxLength    = 14,  // 12 digits + 2 optional spaces
                Font         = new System.Drawing.Font("Consolas", 16F, FontStyle.Bold),
                BackColor    = Color.White,
                ForeColor    = Color.FromArgb(40, 40, 40),
                BorderStyle  = BorderStyle.FixedSingle
            };
            _txtAadhaar.TextChanged += OnAadhaarTextChanged;
            Controls.Add(_txtAadhaar);
            y += 48;

            // ---- Status label ----
            _lblStatus = new Label
            {
                Text       = "Enter 12 digits (spaces/dashes allowed).",
                ForeColor  = Color.FromArgb(100, 100, 100),
                BackColor  = Color.Transparent,
                Location   = new System.Drawing.Point(20, y),
                Size       = new System.Drawing.Size(504, 24),
                Font       = new System.Drawing.Font("Segoe UI", 10F, FontStyle.Bold)
            };
            Controls.Add(_lblStatus);
            y += 44;

            // ---- Buttons ----
            _btnCancel = new Button
            {
                Text      = "Cancel",
                Location  = new System.Drawing.Point(300, y),
                Size      = new System.Drawing.Size(100, 44),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(220, 230, 240),
                ForeColor = accentBlue,
                Cursor    = Cursors.Hand,
                Font      = new System.Drawing.Font("Segoe UI", 11F, FontStyle.Bold)
            };
            _btnCancel.FlatAppearance.BorderSize   = 1;
            _btnCancel.FlatAppearance.BorderColor  = Color.FromArgb(100, 150, 200);
            _btnCancel.FlatAppearance.MouseOverBackColor = Color.FromArgb(200, 220, 240);
            _btnCancel.DialogResult = DialogResult.Cancel;
            Controls.Add(_btnCancel);

            _btnOk = new Button
            {
                Text      = "Confirm",
                Location  = new System.Drawing.Point(414, y),
                Size      = new System.Drawing.Size(110, 44),
                FlatStyle = FlatStyle.Flat,
                BackColor = greenSuccess,
                ForeColor = Color.White,
                Cursor    = Cursors.Hand,
                Enabled   = false,
                Font      = new System.Drawing.Font("Segoe UI", 11F, FontStyle.Bold)
            };
            _btnOk.FlatAppearance.BorderSize = 0;
            _btnOk.FlatAppearance.MouseOverBackColor = Color.FromArgb(50, 160, 70);
            _btnOk.Click += OnOkClicked;
            Controls.Add(_btnOk);

            AcceptButton = _btnOk;
            CancelButton = _btnCancel;
            ClientSize   = new System.Drawing.Size(544, y + 60);
        }

        /// <summary>
        /// Validates input in real time — enables OK only when a valid Aadhaar number is entered.
        /// </summary>
        private void OnAadhaarTextChanged(object? sender, EventArgs e)
        {
            // Example: "2345 6789-0123" strips to 234567890123 and passes; a number starting with
            // 0 or 1 fails.
            string digits = _txtAadhaar.Text.Replace(" ", "").Replace("-", "");
            bool valid = digits.Length == 12 &&
                         digits.All(char.IsDigit) &&
                         digits[0] != '0' &&
                         digits[0] != '1';

            _btnOk.Enabled = valid;
            _lblStatus.Text = valid
                ? "✓ Valid Aadhaar number."
                : digits.Length < 12
                    ? $"Enter 12 digits ({digits.Length}/12)."
                    : digits.Length > 12 || !digits.All(char.IsDigit)
                        ? "Invalid number. Aadhaar must be exactly 12 digits."
                        : "Invalid number. Aadhaar must not start with 0 or 1.";
            _lblStatus.ForeColor = valid ? Color.FromArgb(76, 175, 80) : Color.FromArgb(244, 67, 54);
        }

        private void OnOkClicked(object? sender, EventArgs e)
        {
            AadhaarNumber = _txtAadhaar.Text.Replace(" ", "").Replace("-", "");
            DialogResult  = DialogResult.OK;
            Close();
        }
    }
}
