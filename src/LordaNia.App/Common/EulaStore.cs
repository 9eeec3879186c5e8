/*
 * Records EULA agreement as the presence of a flag file in the state directory, which the
 * constructor creates. The stored UTC timestamp is never read back, and a failed write is ignored,
 * so agreement may not persist.
 */
namespace LordaNia.App.Common
{
    public sealed class EulaStore
    {
        private readonly string _flagPath;

        public EulaStore(string stateDirectory)
        {
            Directory.CreateDirectory(stateDirectory);
            _flagPath = Path.Combine(stateDirectory, "eula-agreed.flag");
        }

        public bool HasAgreed => File.Exists(_flagPath);

        public void SetAgreed()
        {
            try
            {
                File.WriteAllText(_flagPath, DateTime.UtcNow.ToString("o"));
            }
            catch (Exception)
            {
            }
        }
    }
}
