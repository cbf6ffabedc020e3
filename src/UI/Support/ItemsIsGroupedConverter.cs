/*
 * Turns a bound collection of package view models into a flag taken from its first item's
 * IsGroupSelected; any other value or an empty list gives false.
 */
using MelsaRa.AppBuster.WinApp.ViewModel;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using System.Globalization;

namespace MelsaRa.AppBuster.WinApp.UI.Support {
    public class ItemsIsGroupedConverter : IValueConverter {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
            if (value is ObservableCollection<AppPackageVM>) {
                ObservableCollection<AppPackageVM> Lst = value as ObservableCollection<AppPackageVM>;
                if (Lst is not null && Lst.Count > 0) {
                    return Lst != null ? Lst[0].IsGroupSelected == true : false;
                }
            }

            return false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
            // Conversion is one-way: binding back leaves the source untouched.
            return Binding.DoNothing;
        }
    }
}
