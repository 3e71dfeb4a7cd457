using System.Collections.Generic;
using System.Linq;

namespace Milelix.Auth.BelteVex.Common
{
    /// <summary>
    /// 各クラスの拡張メソッド
    /// </summary>
    public static class ClassExtensions
    {
        /// <summary>
        /// バイト列を2桁の小文字16進数にして区切り文字で連結する
        /// </summary>
        public static string Join(this byte[] data, string separator)
            => Join((IEnumerable<byte>)data, separator);

        /// <summary>
        /// using static から単純名で呼べるように拡張メソッドでない形でも提供する
        /// </summary>
        public static string Join(IEnumerable<byte> data, string separator)
            => string.Join(separator, data.Select(b => b.ToString("x2")));
    }
}
