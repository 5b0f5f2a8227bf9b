/*
 * Turns a state string into display text for a WPF binding by matching it, ignoring case, to a
 * text key resolved through UiText.Get; unmatched strings and non-string values pass through
 * unchanged.
 */
using System.Globalization;
using System.Windows.Data;

namespace NasDesk;

public sealed class AdministrationStateConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A null or non-string value is handed back as it is.
        if (value is not string state)
        {
            return value!;
        }

        // Lowercasing invariantly lets "Running" and "RUNNING" both pick "Ops.State.Running".
        var key = state.ToLowerInvariant() switch
        {
            "running" => "Ops.State.Running",
            "created" => "Ops.State.Created",
            "starting" => "Ops.State.Starting",
            "restarting" => "Ops.State.Restarting",
            "paused" => "Ops.State.Paused",
            "stopping" => "Ops.State.Stopping",
            "stopped" => "Ops.State.Stopped",
            "exited" => "Ops.State.Exited",
            "removing" => "Ops.State.Removing",
            "dead" => "Ops.State.Dead",
            "error" => "Ops.FailedResult",
            "unknown" => "Ops.Unknown",
            _ => null
        };

        // An unlisted state such as "healthy" is shown raw.
        return key is null ? state : UiText.Get(key);
    }

    /// <summary>
    /// Binding.DoNothing leaves the source untouched, so the binding is display-only.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;
}
