using System;
using System.IO;
using Xunit;

namespace Milelix.Auth.BelteVex.Tests
{
    /// <summary>
    /// Tests that touch the C:\BelteVex\... names run here, one at a time, in a temporary current
    /// directory (on Linux those names are plain file names in it).
    /// </summary>
    [CollectionDefinition(Name)]
    public class BelteVexFilesCollection : ICollectionFixture<BelteVexFilesCollection.TemporaryCurrentDirectory>
    {
        public const string Name = "BelteVex files";

        public class TemporaryCurrentDirectory : IDisposable
        {
            private readonly string previous = Directory.GetCurrentDirectory();
            private readonly string path = Directory.CreateTempSubdirectory("beltevex").FullName;

            public TemporaryCurrentDirectory() => Directory.SetCurrentDirectory(path);

            public void Dispose()
            {
                Directory.SetCurrentDirectory(previous);
                Directory.Delete(path, true);
            }
        }
    }
}
