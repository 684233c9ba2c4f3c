/*
 * Maps a bool binding value to one of two shared, frozen brushes for foreground text: true gives
 * the red brush and false the green one. Any other value falls back to black, and the conversion
 * works in one direction only.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace FineShift.UI.Views
{
    /// <summary>
    /// シフト確定状態（IsLocked）に応じて前景色を切り替えるコンバーター
    /// IsLocked = True（確定済み） → 赤
    /// IsLocked = False（未確定）→ 緑
    /// </summary>
    public class BoolToLockedForegroundConverter : IValueConverter
    {
        // 毎回 new せず static readonly でキャッシュする（DataGrid では参照される回数が多いため）
        // Freeze() しておくと Dispatcher 横断アクセス時の安全性も上がる
        private static readonly SolidColorBrush _lockedFgBrush = CreateFrozenBrush(Color.FromRgb(198, 40, 40));   // red-800
        private static readonly SolidColorBrush _unlockedFgBrush = CreateFrozenBrush(Color.FromRgb(46, 125, 50));   // green-800

        private static SolidColorBrush CreateFrozenBrush(Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool isLocked)
                return isLocked ? _lockedFgBrush : _unlockedFgBrush;
            // Null or non-bool input, such as an unset binding, yields Brushes.Black instead of
            // throwing.
            return Brushes.Black;
        }

        /// <summary>
        /// Only OneWay bindings work with this converter; a TwoWay binding would throw here when
        /// writing back.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
