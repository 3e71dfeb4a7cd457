using System;
using System.Text;
using Milelix.Auth.BelteVex.BluetoothLE;
using Xunit;

namespace Milelix.Auth.BelteVex.Tests
{
    public class AesGcmTests
    {
        [Fact]
        public void RoundTripsWithTheKeyOfTheDistributedUuidOnly()
        {
            var key = AesGcm.GenerateCommonEncryptKey(Guid.NewGuid());
            var nonce = AesGcm.GenerateRandomNonce();
            var plain = Encoding.UTF8.GetBytes("{\"paused\":true}");

            var cipher = AesGcm.EncryptAesGcm(plain, key, nonce);
            Assert.Equal(plain, AesGcm.DecryptAesGcm(cipher, key, nonce));

            var otherKey = AesGcm.GenerateCommonEncryptKey(Guid.NewGuid());
            Assert.ThrowsAny<Exception>(() => AesGcm.DecryptAesGcm(cipher, otherKey, nonce));
            cipher[0] ^= 0x01;
            Assert.ThrowsAny<Exception>(() => AesGcm.DecryptAesGcm(cipher, key, nonce));
        }

        [Fact]
        public void IncrementNonceCarries()
        {
            var nonce = new byte[] { 0x00, 0xFF, 0xFF };
            AesGcm.IncrementNonce(nonce);
            Assert.Equal(new byte[] { 0x01, 0x00, 0x00 }, nonce);
        }
    }
}
