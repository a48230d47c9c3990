/*
 * Sets up Windows Forms and sends unhandled exceptions from worker threads and the UI thread to
 * the log file, then checks the licence, prepares the database, runs the scheduled backup and
 * shows the login dialog.
 */
using Melrinor.App;

ApplicationConfiguration.Initialize();

AppDomain.CurrentDomain.UnhandledException += (_, args) =>
{
    AppLogger.WriteException((Exception)args.ExceptionObject);
};

Application.ThreadException += (_, args) =>
{
    AppLogger.WriteException(args.Exception);
};

if (!LicenseService.EnsureLicense())
{
    return;
}

using var db = new MyBarDatabase();
db.Initialize();
db.RunScheduledBackup();
using var login = new LoginForm(db);
login.ShowDialog();
