/*
 * Checks the licence flow through LicenseService and LicenseForm. EnsureLicense falls back to a
 * licence left in the legacy folder. When that licence does not validate, it shows the activation
 * dialog and returns false once the dialog closes. Validate is also tested directly, and the
 * dialog is driven through its controls the way a user would.
 */
using Melrinor.App;

namespace Melrinor.Tests;

public class LicenseTests
{
    private static readonly string LegacyLicensePath = Path.Combine(LicenseService.LegacyAppDataDir, "license.dat");

    [Fact]
    public void EnsureLicenseCopiesLegacyLicenceAndEndsWhenTheDialogIsClosed()
    {
        File.Delete(LicenseService.LicensePath);
        Directory.CreateDirectory(LicenseService.LegacyAppDataDir);
        File.WriteAllText(LegacyLicensePath, "legacy.licence");
        var shown = 0;
        // EnsureLicense returns only after the dialog closes, so a Windows Forms timer closes each
        // open LicenseForm and counts it; its ticks run on the message loop that keeps going while
        // the dialog is up.
        using var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            foreach (var form in Application.OpenForms.OfType<LicenseForm>().ToList())
            {
                shown++;
                form.Close();
            }
        };
        timer.Start();

        Assert.False(LicenseService.EnsureLicense());
        // Exactly one dialog was shown, and the data folder now holds the legacy file's content
        // even though that licence did not validate.
        Assert.Equal(1, shown);
        Assert.Equal("legacy.licence", File.ReadAllText(LicenseService.LicensePath));

        // A licence already in the data folder is never replaced by the legacy one.
        File.WriteAllText(LegacyLicensePath, "other.licence");
        Assert.False(LicenseService.EnsureLicense());
        Assert.Equal("legacy.licence", File.ReadAllText(LicenseService.LicensePath));
        File.Delete(LegacyLicensePath);
    }

    [Fact]
    public void WrongLicenceShowsTheErrorAndTheDialogStaysOpen()
    {
        File.Delete(LicenseService.LicensePath);
        using var form = new LicenseForm();
        form.Show();
        var boxes = TestData.AllControls(form).OfType<TextBox>().ToList();
        Assert.Contains(boxes, b => b.ReadOnly && b.Text == LicenseService.MachineId());

        // A licence signed for another machine ID; clicking Aktivizo must refuse it, keep the form
        // open and write no licence file.
        boxes.Single(b => b.Multiline).Text = LicenseService.CreateLicense("Bar", "0000000000000000", DateTime.Today.AddYears(1));
        TestData.Button(form, "Aktivizo").PerformClick();

        var error = TestData.AllControls(form).OfType<Label>().Single(l => l.Text == "Licenca nuk eshte e vlefshme per kete kompjuter.");
        Assert.Equal(System.Drawing.Color.Firebrick, error.ForeColor);
        Assert.Equal(DialogResult.None, form.DialogResult);
        Assert.True(form.Visible);
        Assert.False(File.Exists(LicenseService.LicensePath));
    }

    [Fact]
    public void ValidateRefusesMalformedForgedForeignAndExpiredLicences()
    {
        var foreign = LicenseService.CreateLicense("Bar", "0000000000000000", DateTime.Today.AddYears(1));
        var body = foreign.Split('.')[0];

        // A licence is a body and a signature joined by a dot; the second case keeps the body but
        // signs it with a different key.
        Assert.False(LicenseService.Validate("no-dot-here", out _));
        Assert.False(LicenseService.Validate(body + "." + Security.Hmac(body, "another secret"), out _));
        // Even when Validate refuses a licence for the machine or the expiry, it still returns the
        // parsed payload, so the machine ID it was made for can be read.
        Assert.False(LicenseService.Validate(foreign, out var payload));
        Assert.Equal("0000000000000000", payload!.MachineId);
        var expired = LicenseService.CreateLicense("Bar", LicenseService.MachineId(), DateTime.Today.AddDays(-1));
        Assert.False(LicenseService.Validate(expired, out payload));
        Assert.Equal(LicenseService.MachineId(), payload!.MachineId);
    }
}
