/*
 * A dialog shown when no valid licence is found. It displays this computer's machine ID for
 * copying, takes a pasted licence string and checks it with LicenseService.Validate. A valid
 * string is trimmed and saved to the licence file in the shared data folder, and the dialog closes
 * with OK, which EnsureLicense takes as success. An invalid string only shows an error, and the
 * dialog stays open for another try.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Melrinor.App;

public sealed class LicenseForm : Form
{
    private readonly TextBox _licenseText;
    private readonly Label _error;

    public LicenseForm()
    {
        _licenseText = new TextBox { Multiline = true, Height = 90, Dock = DockStyle.Top, ScrollBars = ScrollBars.Vertical };
        _error = new Label { ForeColor = Color.Firebrick, Dock = DockStyle.Top, Height = 34 };

        Text = "Licenca Melrinor";
        Width = 560;
        Height = 410;
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;

        // This is the same MachineId value that Validate compares against, so a licence must be
        // issued for exactly this string.
        var machine = new TextBox { Text = LicenseService.MachineId(), ReadOnly = true, Dock = DockStyle.Top };
        var copy = new Button { Text = "Kopjo Machine ID", Dock = DockStyle.Top, Height = 34 };
        copy.Click += (_, _) => Clipboard.SetText(machine.Text);

        var notice = new Label
        {
            Text = "Licensa ka mbaruar ose nuk eshte aktive.\r\nKontakto ADM e programit per riaktivizim.",
            Dock = DockStyle.Top,
            Height = 58,
            ForeColor = Color.Firebrick,
            Font = new Font("Segoe UI", 10, FontStyle.Bold),
            Padding = new Padding(0, 4, 0, 8)
        };

        var activate = new Button { Text = "Aktivizo", Dock = DockStyle.Bottom, Height = 42 };
        activate.Click += (_, _) =>
        {
            if (!LicenseService.Validate(_licenseText.Text, out _))
            {
                _error.Text = "Licenca nuk eshte e vlefshme per kete kompjuter.";
                return;
            }

            Directory.CreateDirectory(LicenseService.AppDataDir);
            File.WriteAllText(LicenseService.LicensePath, _licenseText.Text.Trim());
            // Setting DialogResult on a modal form closes it and becomes the return value of
            // ShowDialog.
            DialogResult = DialogResult.OK;
        };

        Controls.Add(activate);
        Controls.Add(_error);
        Controls.Add(_licenseText);
        Controls.Add(new Label { Text = "Vendos licencen:", Dock = DockStyle.Top, Height = 26 });
        Controls.Add(notice);
        Controls.Add(copy);
        Controls.Add(machine);
        Controls.Add(new Label { Text = "Machine ID per kete kompjuter:", Dock = DockStyle.Top, Height = 26 });
        Controls.Add(new Label
        {
            Text = "Copyright VelsaRo | velsaro.example",
            Dock = DockStyle.Bottom,
            Height = 24,
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Color.DimGray,
            Font = new Font("Segoe UI", 8.5f, FontStyle.Bold)
        });
        Padding = new Padding(14);
    }

}
