/*
 * Builds a sign-in dialog entirely in code and checks the server certificate before any
 * credentials are sent. The test and sign-in buttons both go through PrepareAsync. It normalizes
 * the address, inspects the certificate and compares its fingerprint with the fingerprints stored
 * for that address. When no single known fingerprint matches, it asks the user to accept the
 * certificate. The accepted fingerprint and address are kept in candidatePin and candidateAddress,
 * so a retry in the same window does not prompt again. The busy flag keeps one operation running
 * at a time, and the lifetime token stops pending network work when the window closes.
 */
using System.Net.Http;
using System.Security.Authentication;
using System.Windows;
using System.Windows.Controls;

namespace NasDesk;

public sealed class ConnectionWindow : Window
{
    private readonly Settings settings;
    private readonly TextBox address, user;
    private readonly PasswordBox password, otp;
    private readonly CheckBox remember;
    private readonly TextBlock status;
    private readonly Button test, login, find;
    private readonly Expander troubleshooting;
    private readonly Session? previousSession;
    /// <summary>
    /// Cancelled in the Closed handler and passed to every network call; the finally blocks check
    /// it so they leave the controls of a closed window alone.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Fingerprint and normalized address last accepted by the user or matched to a stored profile;
    /// both stay empty until PrepareAsync passes its trust check.
    /// </summary>
    private string candidatePin = "", candidateAddress = "";
    private bool busy;
    public DsmClient? ConnectedClient { get; private set; }

    public ConnectionWindow(Settings settings, Session? previousSession = null,
                            bool addNas = false)
    {
        this.settings = settings; this.previousSession = previousSession;
        Title = DesktopText.Format("ConnectionWindow.WindowTitle", "NasBox"); Width = 500;
        Height = 700; MinHeight = 520;
        MinWidth = 430; WindowStartupLocation = WindowStartupLocation.CenterScreen;
        var panel = new StackPanel { Margin = new(28) };
        panel.Children.Add(Theme.Label(DesktopText.Get("ConnectionWindow.Connect"), 26));
        panel.Children.Add(Theme.Label(DesktopText.Get("ConnectionWindow.ConnectionType"), size: 12,
                                        brush: Theme.Accent));
        panel.Children.Add(new Border { Height = 18 });
        panel.Children.Add(Theme.Label(DesktopText.Get("ConnectionWindow.Address")));
        // When adding another NAS, the address and user boxes start empty instead of showing the
        // current account.
        address = new() { Text = addNas ? "" : settings.Address };
        panel.Children.Add(address);
        find = Theme.Button(SynologyDiscoveryText.Get("Find"), SynologyDiscoveryText.Get("Find"),
            (_, _) =>
            {
                // Ignored while an operation runs; SetBusy also disables this button.
                if (busy) return;
                var dialog = new SynologyDiscoveryWindow { Owner = this };
                if (dialog.ShowDialog() != true || dialog.SelectedAddress is not { } value) return;
                address.Text = value;
                // A newly picked address drops the previously accepted certificate and any typed
                // secrets, so the next attempt prompts for trust again.
                candidatePin = candidateAddress = ""; password.Clear(); otp.Clear();
                address.Focus();
            });
        find.HorizontalAlignment = HorizontalAlignment.Left;
        panel.Children.Add(find);
        panel.Children.Add(Theme.Label(DesktopText.Get("ConnectionWindow.User"))); user = new() { Text = addNas ? "" : settings.User };
        panel.Children.Add(user);
        panel.Children.Add(Theme.Label(DesktopText.Get("ConnectionWindow.Password")));
        password = new(); panel.Children.Add(password);
        panel.Children.Add(Theme.Label(DesktopText.Get("ConnectionWindow.Code")));
        otp = new() { MaxLength = 6 }; panel.Children.Add(otp);
        remember = new() { Content = DesktopText.Get("ConnectionWindow.Remember"),
                           IsChecked = settings.RememberSession }; panel.Children.Add(remember);
        panel.Children.Add(Theme.Label(DesktopText.Get("ConnectionWindow.RememberHint"), size: 12, brush: Theme.Muted));
        var actions = new WrapPanel { Margin = new(0, 18, 0, 12) };
        test = Theme.Button(DesktopText.Get("ConnectionWindow.Test"), DesktopText.Get("ConnectionWindow.TestHint"),
                            async (_, _) => await TestAsync());
        login = Theme.Button(DesktopText.Get("ConnectionWindow.SignIn"), DesktopText.Get("ConnectionWindow.SignInHint"),
                             async (_, _) => await LoginAsync());
        login.IsDefault = true; actions.Children.Add(test); actions.Children.Add(login); panel.Children.Add(actions);
        status = Theme.Label(DesktopText.Get("ConnectionWindow.Intro"), size: 12, brush: Theme.Muted);
        panel.Children.Add(status);
        troubleshooting = new()
        {
            Header = Theme.Label(DesktopText.Get("ConnectionWindow.Troubleshooting")),
            Content = Theme.Label(DesktopText.Get("ConnectionWindow.TlsTroubleshooting"),
                                  size: 12, brush: Theme.Muted),
            Margin = new(0, 8, 0, 0)
        };
        panel.Children.Add(troubleshooting);
        Content = new ScrollViewer { Content = panel, Background = Theme.Background,
                                     VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // Closing cancels pending calls and wipes the password and code boxes.
        Closed += (_, _) => { lifetime.Cancel(); password.Clear(); otp.Clear(); };
    }

    private void SetBusy(bool value)
    {
        busy = value; address.IsEnabled = !value; user.IsEnabled = !value; password.IsEnabled = !value;
        otp.IsEnabled = !value; login.IsEnabled = !value; test.IsEnabled = !value; find.IsEnabled = !value;
    }

    /// <summary>
    /// Returns a client pinned to the accepted fingerprint that has already run DiscoverAsync, and
    /// the caller must dispose it; it throws DsmException if the certificate has expired or the
    /// user declines it.
    /// </summary>
    private async Task<DsmClient> PrepareAsync()
    {
        var normalized = DsmClient.ValidateAddress(address.Text).AbsoluteUri;
        status.Text = DesktopText.Get("ConnectionWindow.Checking");
        var certificate = await DsmClient.InspectCertificateAsync(normalized, lifetime.Token);
        if (certificate.Expires.ToUniversalTime() < DateTime.UtcNow)
            throw new DsmException(DesktopText.Get("ConnectionWindow.Expired"));
        // Gathers fingerprints from every valid stored profile at this exact address, including
        // the current settings captured as a profile. Distinct collapses equal fingerprints, but
        // two profiles that disagree give a length of 2, so matchesKnown is false and the user is
        // asked.
        var known = settings.OtherNas.Append(NasAccount.Capture(settings))
            .Where(profile => profile.IsValid() && profile.Address == normalized)
            .Select(profile => profile.Fingerprint).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var matchesKnown = known.Length == 1
            && certificate.Fingerprint.Equals(known[0], StringComparison.OrdinalIgnoreCase);
        // A retry skips the prompt only when both the address and the fingerprint equal the values
        // accepted earlier; this fingerprint comparison is case-sensitive.
        var reviewedThisConnection = candidateAddress == normalized && candidatePin == certificate.Fingerprint;
        if (!matchesKnown && !reviewedThisConnection)
        {
            // No stored fingerprint leads to a first-time comparison prompt; a stored fingerprint
            // that differs leads to a warning that it changed.
            var heading = known.Length == 0
                ? DesktopText.Get("ConnectionWindow.Compare")
                : DesktopText.Get("ConnectionWindow.Changed");
            var details = DesktopText.Format("ConnectionWindow.TrustDetails",
                heading, normalized, certificate.Subject, certificate.Issuer,
                certificate.Expires, certificate.Errors, certificate.Fingerprint);
            // No is the default button, and any answer other than Yes aborts with an exception.
            if (MessageBox.Show(this, details, DesktopText.Get("ConnectionWindow.Trust"),
                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                throw new DsmException(DesktopText.Get("ConnectionWindow.Declined"));
        }
        // Saved only after a match or acceptance, so the client is pinned to this exact
        // fingerprint, and LoginAsync later passes the same value to NasAccounts.Login.
        candidatePin = certificate.Fingerprint;
        candidateAddress = normalized;
        var client = new DsmClient(normalized, candidatePin);
        // The caller never receives a client whose discovery failed, so it is disposed here before
        // the error is rethrown.
        try
        {
            await client.DiscoverAsync(lifetime.Token);
            return client;
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    private async Task TestAsync()
    {
        if (busy) return; SetBusy(true);
        try
        {
            // The using disposes the client at once; a test only proves that the server is
            // reachable and trusted.
            using var _ = await PrepareAsync();
            status.Text = DesktopText.Get("ConnectionWindow.TestSuccessful");
        }
        catch (Exception ex) { ShowFailure(ex); }
        finally { if (!lifetime.IsCancellationRequested) SetBusy(false); }
    }

    private async Task LoginAsync()
    {
        if (busy) return;
        // Validation runs before SetBusy, so a rejected input never locks the controls.
        if (string.IsNullOrWhiteSpace(user.Text) || password.Password.Length == 0)
        {
            status.Text = DesktopText.Get("ConnectionWindow.MissingCredentials"); return;
        }
        var code = otp.Password.Trim();
        // An empty code is allowed; otherwise it must be exactly six ASCII digits after trimming,
        // so "12345 " (five digits) and "12a456" are both rejected.
        if (code.Length > 0 && (code.Length != 6 || !code.All(char.IsAsciiDigit)))
        {
            status.Text = DesktopText.Get("ConnectionWindow.InvalidCode"); return;
        }
        SetBusy(true);
        DsmClient? client = null;
        try
        {
            client = await PrepareAsync();
            status.Text = DesktopText.Get("ConnectionWindow.SigningIn");
            await client.LoginAsync(user.Text.Trim(), password.Password, code, lifetime.Token);
            NasAccounts.Login(settings, client.Session!, candidatePin, remember.IsChecked == true,
                previousSession);
            // A failure to set up autostart only shows a message; the sign-in still counts as
            // successful.
            try { settings.ApplyAutoStart(); }
            catch (Exception ex) { MessageBox.Show(this,
                DesktopText.Format("ConnectionWindow.AutostartFailed", ex.Message), "NasBox"); }
            // Setting client to null keeps the finally block from disposing the client that is
            // handed out. Setting DialogResult closes the window, which cancels lifetime, so the
            // finally block then skips SetBusy.
            ConnectedClient = client; client = null; DialogResult = true;
        }
        catch (Exception ex) { ShowFailure(ex); }
        finally { client?.Dispose(); otp.Clear(); if (!lifetime.IsCancellationRequested) SetBusy(false); }
    }

    private void ShowFailure(Exception error)
    {
        status.Text = ConnectionErrors.Friendly(error);
        // Only TLS-level failures open the troubleshooting section: an AuthenticationException, or
        // an HttpRequestException that has no HTTP status and a SecureConnectionError.
        if (error is AuthenticationException or HttpRequestException
            { StatusCode: null, HttpRequestError: HttpRequestError.SecureConnectionError })
        {
            troubleshooting.IsExpanded = true;
            troubleshooting.BringIntoView();
        }
    }
}
