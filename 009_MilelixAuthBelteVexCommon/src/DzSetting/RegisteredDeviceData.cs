/*
 * Registered device fields saved and loaded as JSON by DzSetting; Newtonsoft writes the token
 * bytes as a base64 string.
 */
using System;

namespace Milelix.Auth.BelteVex.Common.DzSetting
{
    /// <summary>
    /// 登録済みデバイスの情報
    /// </summary>
    public class RegisteredDeviceData
    {
        public string DeviceName { get; set; }

        public Guid UserUUID { get; set; }

        public Guid DistributedUUID { get; set; }

        public byte[] Token { get; set; }
    }
}
