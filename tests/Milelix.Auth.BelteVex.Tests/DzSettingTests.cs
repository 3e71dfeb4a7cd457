using System;
using System.IO;
using Milelix.Auth.BelteVex.Common.DzSetting;
using Newtonsoft.Json;
using Xunit;

namespace Milelix.Auth.BelteVex.Tests
{
    [Collection(BelteVexFilesCollection.Name)]
    public class DzSettingTests
    {
        private const string SettingPath = @"C:\BelteVex\BelteVexSetting.json";

        [Fact]
        public void SettingRoundTripsAndResetRemovesTheFile()
        {
            Assert.True(DzSetting.SaveBeltevexSetting(new BeltevexSettingData { LockTimeSpan = 45, LockNoAuthCount = 5, CameraDeviceName = "USB Camera" }));

            Assert.True(DzSetting.IsExistBeltevexSetting());
            var loaded = DzSetting.LoadBeltevexSetting();
            Assert.Equal(45, loaded.LockTimeSpan);
            Assert.Equal(5, loaded.LockNoAuthCount);
            Assert.Null(loaded.LeaveTimeThreshold);
            Assert.Equal("USB Camera", loaded.CameraDeviceName);
            Assert.Equal(new DateTimeOffset(File.GetLastWriteTime(SettingPath)), DzSetting.BelteVexSettingTimestamp());

            Assert.True(DzSetting.ResetBeltevexSetting());
            Assert.False(DzSetting.IsExistBeltevexSetting());
            Assert.Null(DzSetting.LoadBeltevexSetting());
            Assert.Equal(DateTimeOffset.MinValue, DzSetting.BelteVexSettingTimestamp());
        }

        [Fact]
        public void RegisteredDeviceRoundTripsAndDeleteRemovesTheFile()
        {
            var device = new RegisteredDeviceData { DeviceName = "Phone", UserUUID = Guid.NewGuid(), DistributedUUID = Guid.NewGuid(), Token = new byte[] { 1, 2, 3, 4 } };
            Assert.True(DzSetting.SaveRegisteredDevice(device));

            var loaded = DzSetting.LoadRegisteredDevice();
            Assert.Equal(device.DeviceName, loaded.DeviceName);
            Assert.Equal(device.UserUUID, loaded.UserUUID);
            Assert.Equal(device.DistributedUUID, loaded.DistributedUUID);
            Assert.Equal(device.Token, loaded.Token);
            Assert.NotEqual(DateTimeOffset.MinValue, DzSetting.RegisteredDeviceTimestamp());

            Assert.True(DzSetting.DeleteRegisteredDevice());
            Assert.Null(DzSetting.LoadRegisteredDevice());
            Assert.Equal(DateTimeOffset.MinValue, DzSetting.RegisteredDeviceTimestamp());
        }

        [Fact]
        public void UnreadableFilesLoadAsNull()
        {
            File.WriteAllText(SettingPath, "{ not json");
            Assert.Null(DzSetting.LoadBeltevexSetting());
            File.Delete(SettingPath);

            Assert.Null(DzSetting.LoadLicense("missing.dzlicense"));
            File.WriteAllText("broken.dzlicense", "<license/>");
            Assert.Null(DzSetting.LoadLicense("broken.dzlicense"));
        }

        [Fact]
        public void ExpiredLicenseIsNotBeforeItsLimitDate()
        {
            var expired = new LicenseData { AppId = "app", UserName = "user", PublishedDate = DateTime.Today.AddYears(-1), ExpiredDate = DateTime.Today.AddDays(-1) };
            File.WriteAllText("expired.dzlicense", JsonConvert.SerializeObject(expired));

            var loaded = DzSetting.LoadLicense("expired.dzlicense");
            Assert.Equal("app", loaded.AppId);
            Assert.Equal(expired.ExpiredDate, loaded.ExpiredDate);
            Assert.False(loaded.IsBeforeLimitDate);
        }
    }
}
