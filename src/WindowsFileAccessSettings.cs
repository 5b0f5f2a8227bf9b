/*
 * Builds the preferences panel for the host name Windows uses to open the NAS's shares, prefilled
 * from saved settings or else the signed-in host name. The check button tests the entered name
 * locally, then asks LocalFileAccess whether it leads to a private-network address, and writes the
 * result into the status line. BusyChanged marks the start and end of a check, and Dispose cancels
 * a check that is still running.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace NasDesk;

/// <summary>The Windows file access part of the preferences: the host name Windows opens the NAS's shares by.</summary>
internal sealed class WindowsFileAccessSettings : StackPanel, IDisposable
{
    private readonly TextBox host;
    private readonly TextBlock status;
    private readonly CancellationTokenSource lifetime = new();

    internal WindowsFileAccessSettings(Settings settings, Func<bool>? windowsAccessAvailable, string? authenticatedHostname)
    {
        // A null delegate shows no warning; the warning appears only when the delegate returns
        // false.
        if (windowsAccessAvailable?.Invoke() == false)
            Children.Add(Theme.Label(UiText.Get("LocalUnavailable"), 12, Theme.Warning));
        var label = UiText.Get("LocalFileHostLabel");
        Children.Add(Theme.Label(label, 13));
        // A non-empty saved host wins, else the authenticated name, else empty.
        host = new TextBox { Text = settings.LocalFileHost.Length > 0 ? settings.LocalFileHost : authenticatedHostname ?? "" };
        AutomationProperties.SetName(host, label);
        Children.Add(host);
        status = Theme.Label(UiText.Get("LocalFileHostHelp"), 12, Theme.Muted);
        var check = Theme.Button(UiText.Get("LocalCheckHost"), UiText.Get("LocalCheckHost"), async (_, _) => await CheckAsync());
        check.HorizontalAlignment = HorizontalAlignment.Left;
        check.Margin = new Thickness(0, 6, 0, 6);
        Children.Add(check);
        Children.Add(status);
        Children.Add(new Expander { Header = UiText.Get("LocalAdvanced"), Content = AdvancedOptions, Margin = new Thickness(0, 6, 0, 0) });
    }

    internal StackPanel AdvancedOptions { get; } = new();

    internal event Action<bool>? BusyChanged;

    /// <summary>The host name as entered; empty when the NAS address itself is used.</summary>
    internal string FileHost => host.Text.Trim();

    // Files are only opened from a private-network host: the check is the one opening a file makes.
    private async Task CheckAsync()
    {
        // Empty or unparseable names fail here without a network lookup, and BusyChanged is never
        // raised.
        if (FileHost.Length == 0 || Uri.CheckHostName(FileHost) == UriHostNameType.Unknown)
        {
            status.Text = UiText.Get("LocalHostInvalid");
            return;
        }
        BusyChanged?.Invoke(true);
        try
        {
            await LocalFileAccess.EnsurePrivateHostAsync(FileHost, lifetime.Token);
            status.Text = UiText.Format("LocalHostPrivate", FileHost);
        }
        catch (InvalidOperationException refused)
        {
            // The refusal's own message is shown as the status.
            status.Text = refused.Message;
        }
        catch (OperationCanceledException)
        {
            // Cancellation only comes from Dispose, so the status is left as it was.
            return;
        }
        finally
        {
            // Once disposed, the end of the check is not reported.
            if (!lifetime.IsCancellationRequested) BusyChanged?.Invoke(false);
        }
    }

    public void Dispose() => lifetime.Cancel();
}
