/*
 * License fields as read from JSON; the validity flag is derived and not serialized.
 */
using System;
using Newtonsoft.Json;

namespace Milelix.Auth.BelteVex.Common.DzSetting
{
    /// <summary>
    /// ライセンスファイル (.dzlicense) の内容
    /// </summary>
    public class LicenseData
    {
        public string AppId { get; set; }

        public string UserName { get; set; }

        public DateTime PublishedDate { get; set; }

        /// <summary>
        /// Validity compares dates only, using the local clock: with expiry day D, all of D is
        /// valid and D+1 is not.
        /// </summary>
        public DateTime ExpiredDate { get; set; }

        /// <summary>
        /// 期限日の当日までは true
        /// </summary>
        [JsonIgnore]
        public bool IsBeforeLimitDate => DateTime.Now.Date <= ExpiredDate.Date;
    }
}
