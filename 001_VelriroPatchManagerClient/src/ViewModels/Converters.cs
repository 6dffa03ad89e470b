/*
 * One-way Avalonia value converters that turn a bound bool, ProgressStatus or string into a brush,
 * font weight, label, icon glyph or bool for the views. Each exposes a static Instance so XAML can
 * reference one shared object. Input of the wrong type, including null, is treated like false, an
 * unmatched status or unequal strings. ConvertBack always returns BindingOperations.DoNothing, so
 * a two-way binding never pushes a value back to the view model. StringEqualsConverter reuses
 * StringNotEqualsConverter and negates its answer.
 */
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using System;
using System.Globalization;

namespace Velriro.PatchManager.Client.ViewModels
{
    /// <summary>
    /// Brush.Parse runs on every call, so each conversion builds a new brush from the hex string.
    /// </summary>
    public class BoolToColorConverter : IValueConverter
    {
        public static readonly BoolToColorConverter Instance = new();

        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is bool isAccepted)
            {
                return isAccepted ? 
                    Brush.Parse("#0078D4") : // Blue when to hide
                    Brush.Parse("#666666");  // Gray when to view
            }
            return Brush.Parse("#666666");
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            return BindingOperations.DoNothing;
        }
    }

    public class BoolToFontWeightConverter : IValueConverter
    {
        public static readonly BoolToFontWeightConverter Instance = new();

        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is bool isAccepted)
            {
                return isAccepted ? FontWeight.SemiBold : FontWeight.Normal;
            }
            return FontWeight.Normal;
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            return BindingOperations.DoNothing;
        }
    }

    public class BoolToYesNoConverter : IValueConverter
    {
        public static readonly BoolToYesNoConverter Instance = new();

        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is bool isAccepted)
            {
                // The words are fixed English text; the culture argument is not used.
                return isAccepted ? "Yes" : "No";
            }
            return "No";
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            return BindingOperations.DoNothing;
        }
    }

    public class LicenseToggleTextConverter : IValueConverter
    {
        public static readonly LicenseToggleTextConverter Instance = new();

        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is bool isAccepted)
            {
                // True yields the label for collapsing the terms; false or anything else yields
                // the label for showing them.
                return isAccepted ? "Hide Terms" : "View Terms";
            }
            return "View Terms";
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            return BindingOperations.DoNothing;
        }
    }

    public class LicenseToggleIconConverter : IValueConverter
    {
        public static readonly LicenseToggleIconConverter Instance = new();

        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is bool isAccepted)
            {
                // The glyph pair follows the same true/false split as LicenseToggleTextConverter,
                // so icon and label change together when bound to the same bool.
                return isAccepted ? "\uE70D" : "\uE70E";
            }
            return "\uE70E";
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            return BindingOperations.DoNothing;
        }
    }

    public class StatusToBackgroundConverter : IValueConverter
    {
        public static readonly StatusToBackgroundConverter Instance = new();

        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is ProgressStatus status)
            {
                // Only three statuses have their own tint; any other ProgressStatus value shares
                // the fallback gray used for non-status input.
                return status switch
                {
                    ProgressStatus.InProgress => Brush.Parse("#E3F2FD"), // Light blue
                    ProgressStatus.Completed => Brush.Parse("#E8F5E8"),  // Light green
                    ProgressStatus.Failed => Brush.Parse("#FFEBEE"),     // Light red
                    _ => Brush.Parse("#F8F9FA")                          // Default gray
                };
            }
            return Brush.Parse("#F8F9FA");
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            return BindingOperations.DoNothing;
        }
    }

    public class StatusToFontWeightConverter : IValueConverter
    {
        public static readonly StatusToFontWeightConverter Instance = new();

        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is ProgressStatus status)
            {
                // Only InProgress is emphasized; completed and failed rows return to normal
                // weight.
                return status == ProgressStatus.InProgress ? FontWeight.SemiBold : FontWeight.Normal;
            }
            return FontWeight.Normal;
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            return BindingOperations.DoNothing;
        }
    }

    public class BoolToBrushConverter : IValueConverter
    {
        public static readonly BoolToBrushConverter Instance = new();
        
        /// <summary>
        /// Settable so a separate instance declared in XAML can use other colors; changing these on
        /// the shared Instance would affect every binding that uses it.
        /// </summary>
        public string TrueValue { get; set; } = "#4CAF50"; // Default green
        public string FalseValue { get; set; } = "#F44336"; // Default red

        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is bool boolValue)
            {
                var colorValue = boolValue ? TrueValue : FalseValue;
                return Brush.Parse(colorValue);
            }
            // Non-bool input renders with FalseValue.
            return Brush.Parse(FalseValue);
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            return BindingOperations.DoNothing;
        }
    }

    public class StringNotEqualsConverter : IValueConverter
    {
        public static readonly StringNotEqualsConverter Instance = new();

        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is string stringValue && parameter is string paramValue)
            {
                // Ordinal and case-insensitive: "Done" against parameter "done" gives false, while
                // "Done" against "Failed" gives true.
                return !string.Equals(stringValue, paramValue, StringComparison.OrdinalIgnoreCase);
            }
            // If either side is not a string, such as a null value or a missing
            // ConverterParameter, the pair counts as not equal.
            return true;
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            return BindingOperations.DoNothing;
        }
    }

    public class BoolToIconConverter : IValueConverter
    {
        public static readonly BoolToIconConverter Instance = new();

        /// <summary>
        /// The pattern value is true matches only a boxed true, so false, null and other types all
        /// get the second glyph.
        /// </summary>
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // Icon-font glyphs: a check mark for true, a cross otherwise.
            return value is true ? "\uE73E" : "\uE711";
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            return BindingOperations.DoNothing;
        }
    }

    public class StringEqualsConverter : IValueConverter
    {
        public static readonly StringEqualsConverter Instance = new();

        /// <summary>
        /// The inverse of StringNotEqualsConverter: true only when both are strings that are equal,
        /// ignoring case.
        /// </summary>
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // StringNotEqualsConverter always returns a boxed bool, so the cast succeeds, and
            // non-string input yields false here.
            return !(bool)StringNotEqualsConverter.Instance.Convert(value, targetType, parameter, culture);
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            return BindingOperations.DoNothing;
        }
    }
}
