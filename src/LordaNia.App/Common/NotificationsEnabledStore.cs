/*
 * Stores the notifications setting inverted, as a flag file that exists only while notifications
 * are off, so a fresh state directory means enabled. SetEnabled writes or deletes that file and
 * ignores file-system errors, which leaves the earlier setting in place.
 */
namespace LordaNia.App.Common
{
    public sealed class NotificationsEnabledStore
    {
        private readonly string _flagPath;

        public NotificationsEnabledStore(string stateDirectory)
        {
            Directory.CreateDirectory(stateDirectory);
            _flagPath = Path.Combine(stateDirectory, "notifications-disabled.flag");
        }

        public bool IsEnabled => !File.Exists(_flagPath);

        public void SetEnabled(bool enabled)
        {
            try
            {
                if (enabled)
                {
                    if (File.Exists(_flagPath))
                        File.Delete(_flagPath);
                }
                else
                {
                    File.WriteAllText(_flagPath, "1");
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
