/*
 * Drives LoginForm through its controls. The user is picked in the single combo box, the password
 * is typed on the on-screen number pad, and Hyr signs in. A good login ends the dialog with OK,
 * opens a shift and writes a login audit entry.
 */
using Melrinor.App;

namespace Melrinor.Tests;

public class LoginFormTests
{
    [Fact]
    public void RightNameAndPadPasswordOpenShiftAndClose()
    {
        using var db = TestData.FreshDatabase();
        using var form = new LoginForm(db);
        form.Show();
        var name = TestData.AllControls(form).OfType<ComboBox>().Single();
        Assert.Contains("admin", name.Items.Cast<string>());

        name.Text = "admin";
        foreach (var key in new[] { "1", "2", "3", "4" }) TestData.Button(form, key).PerformClick();
        TestData.Button(form, "Hyr").PerformClick();

        Assert.Equal(DialogResult.OK, form.DialogResult);
        Assert.Equal("admin", form.CurrentUser!.Username);
        Assert.Single(db.GetShifts(DateTime.Today));
        Assert.Contains(db.GetAudit(DateTime.Today), a => a.Action == "login");
    }

    [Fact]
    public void WrongPasswordShowsErrorAndStaysOpen()
    {
        using var db = TestData.FreshDatabase();
        using var form = new LoginForm(db);
        form.Show();
        TestData.AllControls(form).OfType<ComboBox>().Single().Text = "admin";
        TestData.Button(form, "9").PerformClick();
        TestData.Button(form, "Hyr").PerformClick();

        // A wrong password leaves the form open with no current user and opens no shift.
        Assert.Equal(DialogResult.None, form.DialogResult);
        Assert.Null(form.CurrentUser);
        Assert.Contains(TestData.AllControls(form).OfType<Label>(), l => l.Text == "Te dhenat nuk jane te sakta.");
        Assert.Empty(db.GetShifts(DateTime.Today));
    }

    [Fact]
    public void NumberPadDeletesAtCaretOrSelectionAndClears()
    {
        using var db = TestData.FreshDatabase();
        using var form = new LoginForm(db);
        form.Show();
        var password = TestData.AllControls(form).OfType<TextBox>().Single(t => t.UseSystemPasswordChar);
        void Press(string key) => TestData.Button(form, key).PerformClick();

        // Del on an empty box changes nothing. With a caret and no selection it removes the
        // character before the caret: "1234" with the caret at 2 becomes "134", with the caret
        // moved to 1.
        Press("Del");
        Assert.Equal("", password.Text);

        foreach (var key in new[] { "1", "2", "3", "4" }) Press(key);
        password.Select(2, 0);
        Press("Del");
        Assert.Equal("134", password.Text);
        Assert.Equal(1, password.SelectionStart);

        // With a selection, Del removes only the selected text and a digit key replaces it; C
        // empties the box.
        password.Select(1, 2);
        Press("Del");
        Assert.Equal("1", password.Text);

        password.Select(0, 1);
        Press("0");
        Assert.Equal("0", password.Text);

        Press("C");
        Assert.Equal("", password.Text);
    }
}
