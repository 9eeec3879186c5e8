/*
 * Appends timestamped breadcrumbs and exception reports to a crash log, which sits in the temp
 * directory until Initialize points it at another directory. Every method swallows its own
 * failures, so logging never throws to callers, and a directory that cannot be created leaves the
 * earlier path in use.
 */
namespace LordaNia.App.Common
{
    public static class CrashLogger
    {
        private static string _logPath = Path.Combine(Path.GetTempPath(), "lordania-app-crash.log");

        public static void Initialize(string logDirectory)
        {
            try
            {
                Directory.CreateDirectory(logDirectory);
                _logPath = Path.Combine(logDirectory, "app-crash.log");
            }
            catch { }
        }

        public static void Breadcrumb(string step)
        {
            try
            {
                File.AppendAllText(_logPath, $"[{DateTime.Now:o}] -> {step}{System.Environment.NewLine}");
            }
            catch { }
        }

        public static void Log(string source, Exception ex)
        {
            try
            {
                var nl = System.Environment.NewLine;
                File.AppendAllText(_logPath,
                    $"[{DateTime.Now:o}] {source}{nl}{ex}{nl}" + new string('-', 60) + nl);
            }
            catch { }
        }
    }
}
