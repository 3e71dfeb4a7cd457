using System;
using Milelix.Auth.BelteVex.BluetoothLE;
using Xunit;

namespace Milelix.Auth.BelteVex.Tests
{
    public class AdvertisementWatcherTests
    {
        [Fact]
        public void ServiceUuidMatchesItsPrefixUntilADistributedUuidIsSet()
        {
            var watcher = new AdvertisementWatcher();
            var lastByteDiffers = Guid.Parse("DD0FC24B-83B5-42FA-AE15-998E1FF0C2FF");
            var distributed = Guid.NewGuid();

            Assert.Equal(lastByteDiffers, watcher.BelteVexServiceUuid(new[] { distributed, lastByteDiffers }));
            Assert.Equal(Guid.Empty, watcher.BelteVexServiceUuid(new[] { Guid.Parse("DD0FC24B-83B5-42FA-AE15-998E1FF0C34A") }));

            watcher.DistributedUuid = distributed;
            Assert.Equal(Guid.Empty, watcher.BelteVexServiceUuid(new[] { lastByteDiffers }));
            Assert.Equal(distributed, watcher.BelteVexServiceUuid(new[] { lastByteDiffers, distributed }));
        }
    }
}
