/*
 * A login dialog: the user picks or types a name, enters a password by keyboard or with the
 * on-screen pad, and Hyr or Enter calls TryLogin. TryLogin asks _db.Login for the user. On success
 * it stores CurrentUser, opens a shift, writes an audit entry and closes with OK, so CurrentUser
 * is set only when the result is OK. On failure the form stays open and shows an error.
 */
using System.Data;
using System.Windows.Forms;
using System.Drawing;

namespace Melrinor.App;

public sealed class LoginForm : Form
{
    private readonly MyBarDatabase _db;
    public AppUser? CurrentUser { get; private set; }

    private readonly ComboBox _username = new();
    private readonly TextBox _password = new() { UseSystemPasswordChar = true };
    private readonly Label _error = new() { ForeColor = Color.Firebrick, AutoSize = false, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };

    public LoginForm(MyBarDatabase db)
    {
        _db = db;
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "Melrinor - Hyrje";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(460, 560);
        MinimumSize = new Size(420, 520);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;

        var logo = AppVisuals.LoadLogo();
        if (logo is not null)
        {
            // A 32 by 32 copy of the logo becomes the window icon; without a logo the default icon
            // stays.
            using var iconBitmap = new Bitmap(logo, 32, 32);
            Icon = Icon.FromHandle(iconBitmap.GetHicon());
        }

        _username.Dock = DockStyle.Fill;
        _password.Dock = DockStyle.Fill;
        _username.Font = new Font("Segoe UI", 12);
        _password.Font = new Font("Segoe UI", 12);
        _username.DropDownStyle = ComboBoxStyle.DropDown;
        _username.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
        _username.AutoCompleteSource = AutoCompleteSource.ListItems;
        // Names from _db.GetUsers(true) fill the list. The DropDown style still allows typing a
        // name that is not listed, and SuggestAppend completes typed text from these entries.
        _username.Items.AddRange(_db.GetUsers(true).Select(u => u.Username).Cast<object>().ToArray());

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(18),
            ColumnCount = 1,
            RowCount = 10
        };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 70));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
        // This percent row takes the height the fixed rows leave over, for the number pad. At
        // default scale, 560 minus 36 of padding minus 312 of fixed rows gives about 212 pixels.
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        // Row 7 holds no control and acts as a 10-pixel gap above the login button.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 10));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));

        layout.Controls.Add(LogoControl(logo), 0, 0);
        layout.Controls.Add(new Label { Text = "Perdoruesi", Dock = DockStyle.Fill, TextAlign = ContentAlignment.BottomLeft }, 0, 1);
        layout.Controls.Add(_username, 0, 2);
        layout.Controls.Add(new Label { Text = "Fjalekalimi", Dock = DockStyle.Fill, TextAlign = ContentAlignment.BottomLeft }, 0, 3);
        layout.Controls.Add(_password, 0, 4);
        layout.Controls.Add(_error, 0, 5);
        layout.Controls.Add(NumberPad(), 0, 6);

        var loginButton = new Button
        {
            Text = "Hyr",
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 12, FontStyle.Bold),
            BackColor = Color.FromArgb(18, 58, 99),
            ForeColor = Color.White
        };
        loginButton.Click += (_, _) => TryLogin();
        layout.Controls.Add(loginButton, 0, 8);

        layout.Controls.Add(new Label
        {
            Text = "Copyright VelsaRo | velsaro.example",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.BottomCenter,
            ForeColor = Color.DimGray,
            Font = new Font("Segoe UI", 8.5f, FontStyle.Bold)
        }, 0, 9);

        // Pressing Enter anywhere in the form triggers login through this button.
        AcceptButton = loginButton;
        Controls.Add(layout);
    }

    /// <summary>
    /// Falls back to a text title when LoadLogo found no image file.
    /// </summary>
    private static Control LogoControl(Image? logo)
    {
        if (logo is null)
        {
            return new Label
            {
                Text = "Melrinor",
                Font = new Font("Segoe UI", 22, FontStyle.Bold),
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter
            };
        }

        return new PictureBox
        {
            Image = logo,
            SizeMode = PictureBoxSizeMode.Zoom,
            Dock = DockStyle.Fill
        };
    }

    private Control NumberPad()
    {
        var pad = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            RowCount = 4,
            Padding = new Padding(0, 6, 0, 0)
        };
        for (var c = 0; c < 3; c++) pad.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
        for (var r = 0; r < 4; r++) pad.RowStyles.Add(new RowStyle(SizeType.Percent, 25f));

        // The keys fill the 3 by 4 grid row by row in array order: 1 to 9 in three rows, then C, 0
        // and Del on the last row.
        string[] keys = ["1", "2", "3", "4", "5", "6", "7", "8", "9", "C", "0", "Del"];
        foreach (var key in keys)
        {
            var button = new Button
            {
                Text = key,
                Dock = DockStyle.Fill,
                Margin = new Padding(4),
                Font = new Font("Segoe UI", 15, FontStyle.Bold),
                BackColor = Color.FromArgb(235, 235, 235),
                ForeColor = Color.Black
            };
            // Each handler holds its own key, because foreach gives a fresh variable on each pass.
            button.Click += (_, _) =>
            {
                // Focusing first makes the password box's caret and selection the place where
                // edits apply.
                _password.Focus();
                switch (key)
                {
                    case "C":
                        _password.Clear();
                        break;
                    // This guarded case must come before the plain Del case. With empty text, Del
                    // falls to that case and does nothing instead of reaching default, which would
                    // type the word Del.
                    case "Del" when _password.TextLength > 0:
                        var start = _password.SelectionStart;
                        if (_password.SelectionLength > 0)
                        {
                            _password.SelectedText = "";
                        }
                        else if (start > 0)
                        {
                            // Removes the character before the caret: with 1234 and the caret at
                            // 4, index 3 is removed, leaving 123 with the caret at 3.
                            var deleteIndex = Math.Max(0, start - 1);
                            _password.Text = _password.Text.Remove(deleteIndex, 1);
                            _password.SelectionStart = deleteIndex;
                        }
                        break;
                    case "Del":
                        break;
                    default:
                        // Puts the digit at the caret, replacing any selected text.
                        _password.SelectedText = key;
                        break;
                }
            };
            pad.Controls.Add(button);
        }
        return pad;
    }

    private void TryLogin()
    {
        // The name is trimmed, but the password is passed exactly as typed.
        var user = _db.Login(_username.Text.Trim(), _password.Text);
        if (user is null)
        {
            _error.Text = "Te dhenat nuk jane te sakta.";
            return;
        }

        // DialogResult is set last, so the form closes only after the shift and audit calls have
        // run.
        CurrentUser = user;
        _db.OpenShift(user);
        _db.Audit("login", user.DisplayName, "Hyrje ne program");
        DialogResult = DialogResult.OK;
    }
}
