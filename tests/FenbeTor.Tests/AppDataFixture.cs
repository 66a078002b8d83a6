using System;
using System.IO;
using Xunit;

namespace FenbeTor.Tests
{
    // Tests that write Settings.ini run one after another, with the per-user app data folder moved into a temporary folder
    // (Mono takes ApplicationData from XDG_CONFIG_HOME); the folder is put back afterwards.
    [CollectionDefinition("AppData")]
    public class AppDataCollection : ICollectionFixture<AppDataFixture>
    {
    }

    public class AppDataFixture : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "FenbeTor.Tests." + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Read in a field initializer, which runs before the constructor body sets the variable,
        /// so this holds the value from before the fixture.
        /// </summary>
        readonly string previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

        public AppDataFixture()
        {
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        }

        public void Dispose()
        {
            // A null previous value removes the variable again.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previous);
            Directory.Delete(dir, true);
        }
    }
}
