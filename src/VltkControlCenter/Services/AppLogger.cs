namespace VltkControlCenter.Services;

/// <summary>
/// Startup log; App's error box tells the user to look at PathName.
/// </summary>
public static class AppLogger
{
    public static string PathName { get; } = Path.Combine(AppDataPaths.DataRoot, "app.log");

    public static void Log(string eventName, Exception? exception = null)
    {
        try
        {
            Directory.CreateDirectory(AppDataPaths.DataRoot);
            File.AppendAllText(PathName, $"{DateTime.Now:O} {eventName}{(exception is null ? "" : " " + exception)}{Environment.NewLine}");
        }
        catch
        {
            // Called from App's error handler, so a failed write must not throw.
        }
    }
}
