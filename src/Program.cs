/*
 * Sets up Windows Forms and sends unhandled exceptions from worker threads and the UI thread to
 * the log file.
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
