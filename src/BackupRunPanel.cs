/*
 * Shows a "run now" control for a single backup job, with the run's state below it, and drives
 * BackupRun from UI events. Load, a 15-second timer and the buttons all go through Begin, whose
 * busy flag lets only one operation run at a time. ReadStateAsync looks for a pending record: with
 * none it offers Start, and with one it polls until the run succeeds, fails or needs a manual
 * "finish check". The lifetime token is cancelled on unload, and Current() then turns false, so
 * late async results stop changing the panel.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace NasDesk
{
  internal sealed class BackupRunPanel : StackPanel
  {
    readonly Window owner;
    readonly DsmClient client;
    /// <summary>
    /// currentSession reports whether the session is still the one the panel was built for;
    /// canChange gates Start and is also handed to BackupRun.StartAsync.
    /// </summary>
    readonly Func<bool> currentSession, canChange;
    readonly TextBlock state = Theme.Label("", 12, Theme.Muted);
    readonly Button start, dismiss;
    /// <summary>
    /// Runs only while a pending record exists, so the panel polls just while a run is outstanding.
    /// </summary>
    readonly DispatcherTimer timer = new() {
      Interval = TimeSpan.FromSeconds(15),
    };
    readonly CancellationTokenSource lifetime = new();
    readonly BackupRun run;
    BackupJob job;
    PendingBackup pending;
    /// <summary>
    /// Async event handlers can overlap, for example a timer tick during a click, so this flag
    /// turns later ones away until the first finishes.
    /// </summary>
    bool busy;
    public BackupRunPanel(
      Window owner,
      DsmClient client,
      string profile,
      BackupJob job,
      Func<bool> currentSession,
      Func<bool> canChange
    )
    {
      this.owner = owner;
      this.client = client;
      this.currentSession = currentSession;
      this.job = job;
      this.canChange = canChange;
      run = new(client, profile);
      Margin = new(0, 8, 0, 0);
      WrapPanel actions = new();
      start = Theme.Button(
        T("RunNow"),
        T("RunNow"),
        async (_, _) => await StartAsync()
      );
      dismiss = Theme.Button(
        T("FinishCheck"),
        T("FinishCheck"),
        async (_, _) => await DismissAsync()
      );
      start.IsEnabled = false;
      dismiss.Visibility = Visibility.Collapsed;
      actions.Children.Add(start);
      actions.Children.Add(dismiss);
      Children.Add(actions);
      Children.Add(state);
      timer.Tick += async (_, _) => await CheckAsync();
      Loaded += async (_, _) => await CheckAsync();
      Unloaded += (_, _) => { timer.Stop(); lifetime.Cancel(); };
    }
    static string T(string key) => HealthOperationsText.Get(key);
    /// <summary>
    /// False after unload, when the panel is no longer loaded, or once the session changes.
    /// </summary>
    bool Current() => !lifetime.IsCancellationRequested
      && IsLoaded && currentSession();
    bool Ask(string key, string message, string action)
    {
      UpdateConfirmationWindow confirmation = new(
        T(key),
        HealthOperationsText.Format(
          message,
          job.Name,
          client.Address.Authority
        ),
        T(action),
        T("Backup")
      ) { Owner = owner };
      // Takes the app's implicit Window style, looked up by the Window type key.
      confirmation.SetResourceReference(
        FrameworkElement.StyleProperty, typeof(Window)
      );
      return confirmation.ShowDialog() == true;
    }
    bool Begin()
    {
      // Both buttons are disabled here, and each path that follows decides which one to enable
      // again.
      if (busy || !Current()) return false;
      busy = true;
      start.IsEnabled = false;
      dismiss.IsEnabled = false;
      return true;
    }
    void Failure(Exception error)
    {
      state.Foreground = Theme.Warning;
      // Server errors show their code, InvalidOperationException shows that the job changed, and
      // other errors read as a read failure or as an unverified run, depending on whether a
      // pending record is known.
      state.Text = error is DsmException ex
        ? HealthOperationsText.Format("DsmError", ex.Code)
        : error is InvalidOperationException
        ? T("JobChanged")
        : T(pending == null ? "RunReadError" : "RunUnverified");
    }
    /// <summary>
    /// Exceptions outside this list are not caught by the handlers and propagate.
    /// </summary>
    static bool Expected(Exception e) =>
      e is InvalidOperationException
      or DsmException
      or OperationCanceledException
      or NotSupportedException
      or IOException
      or InvalidDataException
      or HttpRequestException
      or UnauthorizedAccessException
      or JsonException;
    async Task CheckAsync()
    {
      if (!Begin()) return;
      try
      {
        await ReadStateAsync();
      }
      catch (Exception error) when (Expected(error))
      {
        // Errors that arrive after unload or a session change are dropped.
        if (Current()) Failure(error);
      }
      finally { busy = false; }
    }
    async Task ReadStateAsync()
    {
      CancellationToken ct = lifetime.Token;
      pending = await run.ReadPendingAsync(job.Id, ct);
      if (!Current()) return;
      dismiss.Visibility = Visibility.Collapsed;
      if (pending == null)
      {
        timer.Stop();
        // With no record, Start is enabled only when changes are allowed and the current job
        // status allows a run; otherwise the text says why.
        start.IsEnabled = canChange() && BackupRun.CanStart(job);
        if (!start.IsEnabled)
          state.Text = T(canChange() ? "CannotStart" : "UpdatePending");
        return;
      }
      state.Text = T("Checking");
      timer.Start();
      BackupRunState result = await run.CheckAsync(pending, ct);
      if (!Current()) return;
      state.Foreground = result == BackupRunState.Successful
        ? Theme.Success : Theme.Muted;
      state.Text = T(result switch {
        BackupRunState.Successful => "NewSuccess",
        BackupRunState.Failed => "NewFailure",
        BackupRunState.Running => "RunActive",
        _ => "RunUnverified"
      });
      // A success or failure ends the check: the record is cleared, polling stops and the job is
      // read again, so Start reflects the new status.
      if (result is BackupRunState.Successful or BackupRunState.Failed)
      {
        if (result == BackupRunState.Successful)
          client.ConfirmChange(client.Session, "SYNO.Backup.Task", T("RunNow"));
        await run.ClearAsync(pending, ct);
        pending = null;
        timer.Stop();
        job = await BackupStatusReader.ReadAsync(client, job, ct);
        start.IsEnabled = Current() && canChange()
          && BackupRun.CanStart(job);
      }
      else if (result == BackupRunState.Unknown)
      { dismiss.Visibility = Visibility.Visible; dismiss.IsEnabled = true; }
    }
    async Task StartAsync()
    {
      if (!Begin()) return;
      try
      {
        if (!canChange())
        { state.Text = T("UpdatePending"); return; }
        // The dialog blocks, so Current() is checked again after it closes.
        if (!Ask("RunNow", "ConfirmRun", "RunNow") || !Current())
        { start.IsEnabled = Current() && canChange(); return; }
        state.Text = T("Sending");
        await run.StartAsync(job, () => Current() && canChange(), lifetime.Token);
        if (Current()) await ReadStateAsync();
      }
      catch (Exception error) when (Expected(error))
      {
        if (!Current()) return;
        Failure(error);
        try
        {
          // After a failure the record is read again: if it exists, the request may have been
          // sent, so the panel polls it; if not, Start is offered again.
          pending = await run.ReadPendingAsync(job.Id, lifetime.Token);
          if (pending != null)
          { state.Text = T("RunUnverified"); timer.Start(); }
          else start.IsEnabled = canChange() && BackupRun.CanStart(job);
        }
        catch (Exception inspectionError) when (Expected(inspectionError))
        { if (Current()) Failure(inspectionError); }
      }
      finally { busy = false; }
    }
    async Task DismissAsync()
    {
      if (pending == null || !Begin()) return;
      try
      {
        if (!Ask("FinishCheck", "ConfirmFinish", "FinishCheck") || !Current())
        { dismiss.IsEnabled = Current(); return; }
        // AcknowledgeAsync throws unless the job is startable again, so the pending state is reset
        // only after that check succeeds.
        job = await run.AcknowledgeAsync(pending, Current, lifetime.Token);
        pending = null;
        timer.Stop();
        dismiss.Visibility = Visibility.Collapsed;
        state.Text = T("CheckClosed");
        start.IsEnabled = Current() && canChange()
          && BackupRun.CanStart(job);
      }
      catch (Exception error) when (Expected(error))
      { if (Current()) Failure(error); }
      finally { busy = false; }
    }
  }
}
