using PelteTor.Common;

namespace PelteTor.Logger
{
    /// <summary>
    /// Writes log entries to {root}/Logs/{yyyy-MM-dd}/{level}.log, one block per entry whose first
    /// line is the level marker (LVL_INFO, LVL_WARNING, LVL_ERROR) that the log viewer colours.
    /// </summary>
    public static class Log
    {
        private static readonly object _lock = new();

        public static string LogPath => mConfig.GetRootPath() + "/Logs";

        public static void Info(string message) => Write("INFO", "Message: " + message);

        public static void Warn(string message) => Write("WARNING", "Message: " + message);

        public static void Error(string message) => Write("ERROR", "Message: " + message);

        public static void Error(Exception e) => Write("ERROR", $"Message: {e.Message}\nException Type: {e.GetType().FullName}\nStackTrace Information\n{e.StackTrace}");

        private static void Write(string level, string body)
        {
            try
            {
                var folder = $"{LogPath}/{DateTime.Now:yyyy-MM-dd}";
                lock (_lock)
                {
                    Directory.CreateDirectory(folder);
                    File.AppendAllText($"{folder}/{level}.log", $"LVL_{level}\nTimeStamp: {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}\n{body}\n\n");
                }
            }
            catch (IOException) { }
        }
    }
}
