using System;
using System.IO;
using Milelix.Auth.BelteVex.Common.Logger;
using Xunit;

namespace Milelix.Auth.BelteVex.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void FileLoggerWritesItsLevelAndAboveToTheDatedFileAndDropsOldFiles()
        {
            var directory = Directory.CreateTempSubdirectory("beltevex-log").FullName;
            var old = Path.Combine(directory, $"{DateTime.Today.AddDays(-8):yyyyMMdd}_Test.log");
            var recent = Path.Combine(directory, $"{DateTime.Today.AddDays(-6):yyyyMMdd}_Test.log");
            File.WriteAllText(old, "");
            File.WriteAllText(recent, "");

            Logger.AddLogger(new FileLogger { FilePath = Path.Combine(directory, "{yyyyMMdd}_Test.log"), OutputLevel = ErrorLevel.Warning, LogRotationSpan = TimeSpan.FromDays(7) });
            var id = Guid.NewGuid();
            Logger.Info($"info {id}");
            Logger.Warning($"warning {id}");

            var text = File.ReadAllText(Path.Combine(directory, $"{DateTime.Now:yyyyMMdd}_Test.log"));
            Assert.DoesNotContain($"info {id}", text);
            Assert.Contains($"[Warning] warning {id}", text);
            Assert.False(File.Exists(old));
            Assert.True(File.Exists(recent));
        }
    }
}
