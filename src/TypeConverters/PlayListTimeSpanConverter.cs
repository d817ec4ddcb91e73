/*
 * One-way WPF converter that shows a TimeSpan as hours:minutes:seconds, dropping any fractional
 * seconds; converting back always yields null.
 */
using System;
using System.Windows.Data;
using System.Text.RegularExpressions;

namespace MediaController.TypeConverters
{
  public class PlayListTimeSpanConverter : System.Windows.Data.IValueConverter
  {
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      var inputValue = (TimeSpan)value;
      // TimeSpan.MinValue is shown as zero instead of its negative day-based text.
      if (inputValue == TimeSpan.MinValue)
        return "00:00:00";
      return FormatResult(string.Format("{0}", inputValue));
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      return null;
    }

    string FormatResult(string value)
    {
      var match = expression.Match(value);
      return match.Success ? match.Result("$1") : value;
    }

    /// <summary>
    /// Matches only h:m:s with a fraction, e.g. 01:02:03.4560000 gives 01:02:03; text with days, a
    /// minus sign or no fraction fails and passes through unchanged.
    /// </summary>
    static Regex expression = new Regex(@"\A(\d{1,2}:\d{1,2}:\d{1,2})[.]\d+\z", RegexOptions.Compiled);
  }
}
