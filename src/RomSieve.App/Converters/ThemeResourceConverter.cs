using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Styling;

namespace RomSieve.App.Converters;

/// <summary>
/// Picks a theme brush by state: values[0] is the state, values[1] the target's theme variant (bound
/// only so a theme switch re-evaluates). The parameter is <c>Prefix*Suffix</c> or
/// <c>Prefix*Suffix|FallbackKey</c>; <c>*</c> is replaced by the state's text.
/// </summary>
public sealed class ThemeResourceConverter : IMultiValueConverter
{
    /// <inheritdoc />
    public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        if (parameter is not string spec || values.Count == 0)
        {
            return AvaloniaProperty.UnsetValue;
        }

        var parts = spec.Split('|', 2);
        var variant = values.Count > 1 ? values[1] as ThemeVariant : null;
        var state = values[0] is null or UnsetValueType ? null : values[0]!.ToString();
        if (state is not null && TryFind(parts[0].Replace("*", state), variant, out var found))
        {
            return found;
        }

        return parts.Length > 1 && TryFind(parts[1], variant, out found) ? found : AvaloniaProperty.UnsetValue;
    }

    private static bool TryFind(string key, ThemeVariant? variant, out object? value)
    {
        value = null;
        var app = Application.Current;
        return app is not null && app.TryGetResource(key, variant ?? app.ActualThemeVariant, out value);
    }
}
