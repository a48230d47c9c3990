/*
 * Appends one tab-separated line per event to a log file under the shared data folder: local time,
 * action, user and details. Exceptions become lines of the same kind.
 */
namespace Melrinor.App;

public static class AppLogger
{
    public static string LogsDir => Path.Combine(LicenseService.AppDataDir, "Logs");

    public static string LogPath => Path.Combine(LogsDir, "melrinor-log.txt");

    public static void Write(string action, string user, string details)
    {
        try
        {
            Directory.CreateDirectory(LogsDir);
            File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\t{action}\t{user}\t{details}{Environment.NewLine}");
        }
        catch
        {
            // Logging should never stop the POS from working.
        }
    }

    public static void WriteException(Exception ex)
    {
        // ToString carries the exception type, message and stack trace into the details column.
        Write("exception", "system", ex.ToString());
    }
}
