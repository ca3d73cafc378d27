/*
 * Converts numeric binding values to text with at most four decimal places, and parses edited text
 * back into the source property's number type, trying the binding culture first and then the
 * invariant culture.
 */
namespace APP.TalsaNex.Forms.Converters {
    using System;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Data;

    public sealed class DoubleTextConverter : IValueConverter {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
            if (value == null) {
                return string.Empty;
            }

            if (value is double doubleValue) {
                // The '0.####' format drops trailing zeros and rounds to four places: 3.14159
                // gives '3.1416' and 2.0 gives '2', using the binding culture's decimal separator.
                return doubleValue.ToString("0.####", culture);
            }

            if (value is float floatValue) {
                return floatValue.ToString("0.####", culture);
            }

            if (value is decimal decimalValue) {
                return decimalValue.ToString("0.####", culture);
            }

            return System.Convert.ToString(value, culture) ?? string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
            string text = value as string ?? string.Empty;
            text = text.Trim();

            // Blank input leaves the source value unchanged.
            if (string.IsNullOrEmpty(text)) {
                return Binding.DoNothing;
            }

            if (double.TryParse(text, NumberStyles.Float, culture, out double parsed)) {
                return ToTargetType(parsed, targetType, culture);
            }

            // This fallback handles text typed with a period when the culture uses a comma: under
            // such a culture '1.5' fails the first parse, then parses here as 1.5.
            CultureInfo invariant = CultureInfo.InvariantCulture;
            if (!ReferenceEquals(culture, invariant) &&
                double.TryParse(text, NumberStyles.Float, invariant, out parsed)) {
                return ToTargetType(parsed, targetType, culture);
            }

            // Unparseable text returns UnsetValue, which the binding treats as a conversion
            // failure and does not write to the source.
            return DependencyProperty.UnsetValue;
        }

        // A decimal or float source property (nullable or not) takes the number in its own type,
        // because the binding rejects a double there; any other source gets the double.
        private static object ToTargetType(double parsed, Type targetType, CultureInfo culture) {
            Type type = Nullable.GetUnderlyingType(targetType) ?? targetType;
            if (type == typeof(decimal) || type == typeof(float)) {
                return System.Convert.ChangeType(parsed, type, culture);
            }
            return parsed;
        }
    }
}
