using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Milelix.Auth.BelteVex.BluetoothLE;
using Xunit;

namespace Milelix.Auth.BelteVex.Tests
{
    public class GattSendBufferTests
    {
        [Fact]
        public async Task ResultReachesTheWaiterOnce()
        {
            var buffer = new GattSendBuffer();
            buffer.Add(5, 5, new byte[] { 1 });
            var waiter = buffer.WaitAsync(5);

            Assert.True(buffer.SetResult(5, new GattWriteReportResult { ResultType = GattWriteReportResultTypes.Success, ErrorCode = 0x11 }));
            var result = await waiter;
            Assert.Equal(GattWriteReportResultTypes.Success, result.ResultType);
            Assert.Equal(0x11, result.ErrorCode);
            Assert.False(buffer.SetResult(5, new GattWriteReportResult()));
        }

        [Fact]
        public async Task UnansweredEntriesAreResentThenTimeOut()
        {
            var buffer = new GattSendBuffer();
            var resent = new ConcurrentBag<byte>();
            buffer.RetryTimeElapsed += (_, args) => resent.Add(args.Seq);
            buffer.Add(7, 7, new byte[] { 7 });
            buffer.Add(8, 8, new byte[] { 8 }, enableRetry: false);

            var retried = buffer.WaitAsync(7);
            var once = buffer.WaitAsync(8);
            Assert.Same(retried, await Task.WhenAny(retried, Task.Delay(TimeSpan.FromSeconds(10))));

            Assert.Equal(GattWriteReportResultTypes.Timeout, (await retried).ResultType);
            Assert.Equal(GattWriteReportResultTypes.Timeout, (await once).ResultType);
            Assert.Equal(new byte[] { 7, 7 }, resent.ToArray());
        }

        [Fact]
        public void UnknownKeyIsRefused()
        {
            var buffer = new GattSendBuffer();
            Assert.False(buffer.SetResult(9, new GattWriteReportResult()));
            Assert.Throws<InvalidOperationException>(() => { _ = buffer.WaitAsync(9); });
        }
    }
}
