using System;
using System.Globalization;
using Xamarin.Forms;

namespace EldaNex.Converters
{
    /// <summary>
    /// True when the bound int equals the ConverterParameter, so page N of a wizard shows only
    /// while CurrentPageIndex is N.
    /// </summary>
    public class IntEqualsParameterConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is int index && index.ToString(CultureInfo.InvariantCulture) == parameter?.ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
