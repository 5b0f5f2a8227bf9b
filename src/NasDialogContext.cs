/*
 * Tags dialogs with a NAS identity string through an attached property: Attach copies it from the
 * owner, either a widget window's DialogNasIdentity or the owner's own tag, and rewrites the
 * title, while Caption formats any title with that identity.
 */
using System.Windows;

namespace NasDesk;

/// <summary>Labels owned dialogs with the NAS identity of the window that opened them.</summary>
internal static class NasDialogContext
{
    private static readonly DependencyProperty IdentityProperty =
        DependencyProperty.RegisterAttached("Identity", typeof(string), typeof(NasDialogContext));

    internal static void Attach(Window dialog)
    {
        // Skips dialogs without an owner or already tagged, so a title is never wrapped twice.
        if (dialog.Owner is not { } owner || dialog.GetValue(IdentityProperty) is string) return;
        // These window types never get an identity.
        if (dialog is ConnectionWindow or SynologyDiscoveryWindow or NasFleetWindow or DashboardEditor or
            PreferencesWindow or WidgetSupportWindow) return;
        string? identity = owner is WidgetWindow widget ? widget.DialogNasIdentity :
            (string?)owner.GetValue(IdentityProperty);
        if (identity is null) return;
        dialog.SetValue(IdentityProperty, identity);
        dialog.Title = Caption(dialog, dialog.Title);
    }

    /// <summary>
    /// Untagged dialogs keep their title unchanged.
    /// </summary>
    internal static string Caption(Window dialog, string title) =>
        dialog.GetValue(IdentityProperty) is not string identity ? title
            : UiText.Format("Fleet.WindowTitle", title, identity);
}
