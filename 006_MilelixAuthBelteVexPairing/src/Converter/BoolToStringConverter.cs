using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Markup;

namespace Milelix.Auth.BelteVex.Pairing.Converter
{
    /// <summary>
    /// bool値をstring値に変換するコンバータクラス
    /// </summary>
    public class BoolToStringConverter : MarkupExtension, IValueConverter
    {
        /// <summary>
        /// 引数Valueがtrueの場合の結果
        /// </summary>
        readonly string TrueString;

        /// <summary>
        /// 引数Valueがfalseの場合の結果
        /// </summary>
        readonly string FalseString;

        /// <summary>
        /// コンストラクター
        /// </summary>
        /// <param name="trueString">引数Valueがtrueの場合の結果</param>
        /// <param name="falseString">引数Valueがfalseの場合の結果</param>
        public BoolToStringConverter(object trueString, object falseString)
        {
            // Arguments come from the positional values in the XAML. A non-string argument throws
            // InvalidCastException here; null passes and is later returned as the text.
            TrueString = (string)trueString;
            FalseString = (string)falseString;
        }

        /// <summary>
        /// 変換処理
        /// </summary>
        /// <param name="value">ソース（bool型）</param>
        /// <param name="targetType">返却値の型</param>
        /// <param name="parameter">変換に用いるパラメータ</param>
        /// <param name="culture">言語に依存するデータや値</param>
        /// <returns>変換結果</returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // value must be a boxed bool. Null or another type throws when unboxed.
            if ((bool)value == false)
            {
                return FalseString;
            }
            else
            {
                return TrueString;
            }
        }

        /// <summary>
        /// 逆変換処理（非対応）
        /// </summary>
        /// <param name="value">ソース</param>
        /// <param name="targetType">返却値の型</param>
        /// <param name="parameter">変換に用いるパラメータ</param>
        /// <param name="culture">言語に依存するデータや値</param>
        /// <returns>変換結果</returns>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// 拡張マークアップ拡張機能のProvideValueメソッドの実装
        /// </summary>
        /// <param name="serviceProvider">サービスプロバイダー</param>
        /// <returns>拡張マークアップ拡張機能の定義に応じた値</returns>
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            // Returning this lets XAML use the converter inline as {conv:BoolToStringConverter
            // ...} without a resource entry. Each use creates its own instance.
            return this;
        }
    }
}
