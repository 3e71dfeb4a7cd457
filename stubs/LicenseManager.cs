// Stand-in for the vendor's licence service client, which cannot be had here. It always refuses:
// InitLicense logs the refusal and activates nothing. The installed licence file's own expiry
// check (DzSetting.LoadLicense, IsBeforeLimitDate) stays in force.
using System.Threading.Tasks;
using Milelix.Auth.BelteVex.Common.Logger;

namespace Milelix.Auth.BelteVex.Logics
{
    /// <summary>
    /// ライセンスサービスの代替（常に拒否する）
    /// </summary>
    public static class LicenseManager
    {
        public static Task<bool> InitLicense(string appId)
        {
            Logger.Warning($"ライセンスサービスを利用できないため、ライセンスの初期化は拒否されました (AppId: {appId})");
            return Task.FromResult(false);
        }
    }
}
