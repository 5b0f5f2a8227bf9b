using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace NasDesk;

public sealed partial class PreferencesWindow
{
    // Stores every choice the form shows once all of them are valid; autostart follows a changed choice.
    private void Save(object sender, RoutedEventArgs e)
    {
        string host = windowsFiles.FileHost;
        // Inclusive ranges: interval 10 to 300 seconds, space warning 50 to 99, temperature
        // warning 30 to 80. Nothing is saved if any is invalid.
        if (!Number(interval, 10, 300, out int seconds) || !Number(space, 50, 99, out int spaceLimit) ||
            !Number(temperature, 30, 80, out int heatLimit))
        {
            error.Text = PreferencesText.Get("InvalidNumbers");
            return;
        }
        // An empty host is accepted. A non-empty one must parse as a DNS name or IP address.
        if (host.Length > 0 && Uri.CheckHostName(host) == UriHostNameType.Unknown)
        {
            error.Text = UiText.Get("LocalHostInvalid");
            return;
        }

        // Compared before AutoStart is overwritten below.
        bool autoStartChanged = settings.AutoStart != (startup.IsChecked == true);
        settings.DisplayLanguage = (language.SelectedItem as ComboBoxItem)?.Tag as string ?? AppLanguage.FollowWindows;
        settings.Appearance = themeChoices.First(choice => choice.Value.IsChecked == true).Key;
        settings.AutoStart = startup.IsChecked == true;
        settings.Notifications = notify.IsChecked == true;
        settings.Locked = locked.IsChecked == true;
        settings.UpdateNotifications = updateNotify.IsChecked == true;
        settings.RememberSession = remember.IsChecked == true;
        // Turning off "remember" also discards the stored session.
        if (!settings.RememberSession) settings.ProtectedSession = "";
        settings.ShowOverview = moduleChoices["overview"].IsChecked == true;
        settings.ShowCpu = moduleChoices["cpu"].IsChecked == true;
        settings.ShowMemory = moduleChoices["memory"].IsChecked == true;
        settings.ShowStorage = moduleChoices["storage"].IsChecked == true;
        settings.ShowDisks = moduleChoices["disks"].IsChecked == true;
        settings.ShowNetwork = moduleChoices["network"].IsChecked == true;
        settings.ShowSystem = moduleChoices["system"].IsChecked == true;
        settings.ShowUpdates = moduleChoices["updates"].IsChecked == true;
        settings.ShowServices = moduleChoices["services"].IsChecked == true;
        settings.ShowPackages = moduleChoices["packages"].IsChecked == true;
        settings.Interval = seconds;
        settings.SpaceWarning = spaceLimit;
        settings.DiskTemperatureWarning = heatLimit;
        // The host and the mappings belong to the NAS they were entered for.
        settings.LocalFileHost = host;
        // The host is bound to the current NAS address. An empty host clears the binding.
        settings.LocalFileHostAddress = host.Length > 0 ? settings.Address : "";
        string mappings = localMappings.Text.Trim();
        // The share binding moves to the current address only when the mappings changed or
        // rebinding is ticked. Otherwise it stays with the NAS it was entered for.
        if (mappings != settings.LocalShareMappings || rebindLocal.IsChecked == true)
            settings.LocalShareAddress = mappings.Length > 0 ? settings.Address : "";
        settings.LocalShareMappings = mappings;
        try
        {
            settings.Save();
            // Autostart is applied only after the save succeeds, and only when the choice changed.
            // On failure the dialog stays open with the message, though the settings object
            // already holds the new values.
            if (autoStartChanged) applyAutoStart();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or
            System.Security.SecurityException)
        {
            error.Text = ex.Message;
            return;
        }
        DialogResult = true;
    }

    /// <summary>
    /// Trims, parses in the current culture, and checks both bounds inclusively.
    /// </summary>
    private static bool Number(TextBox box, int minimum, int maximum, out int value) =>
        int.TryParse(box.Text.Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out value) &&
        value >= minimum && value <= maximum;
}
