/*
 * WPF value converter that turns a bound flag into a visibility, hiding the element when the flag
 * is set and showing it otherwise.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace MelsaRa.AppBuster.WinApp.UI.Support
{
    /// <summary>True => Collapsed, false or null => Visible (inverse of BooleanToVisibilityConverter).</summary>
    public sealed class InverseBoolToVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// Only a boxed bool true matches the pattern, so other types such as strings or integers
        /// always yield Visible.
        /// </summary>
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
            => value is true ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>
        /// Throwing here limits the converter to one-way bindings; a two-way binding fails once the
        /// target pushes a value back.
        /// </summary>
        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
