/*
 * Switches one service on or off in two steps. PrepareAsync reads the live settings, checks them
 * against the caller's view and returns a plan. ApplyAsync writes the plan, waits, then reads the
 * service back to confirm the change. The other fields written are the ones captured in the plan,
 * not values read again at write time. All traffic goes through IDsmOperations.
 */
using System.Net.Http;
using System.Text.Json;

namespace NasDesk;

public sealed class ServiceController
{
    private readonly IDsmOperations api;
    /// <summary>
    /// Optional wait between the write and the read-back. When it is null, a cancellable two-second
    /// delay is used instead.
    /// </summary>
    private readonly Func<CancellationToken, Task>? pause;

    public ServiceController(IDsmOperations api, Func<CancellationToken, Task>? pause = null)
    {
        this.api = api;
        this.pause = pause;
    }

    /// <summary>
    /// Uses the "get" method with an empty argument set.
    /// </summary>
    private Task<JsonElement> Read(ServiceDefinition definition, CancellationToken ct) =>
        api.RequestAsync(definition.Api, "get", definition.Version, new(), ct);

    /// <summary>
    /// The checks run in order: a known definition, a supported API version, a known displayed
    /// state, then a fresh read. For example, if the display shows on, the device reads on and
    /// desired is off, this returns a plan with Previous true. If the device reads off, it throws
    /// ReviewChangedState. If desired matches the read, it throws AlreadyInRequestedState.
    /// </summary>
    public async Task<ServicePlan> PrepareAsync(ServiceState selected, bool desired, CancellationToken ct)
    {
        var definition = ServiceCatalog.Find(selected.Name) ?? throw new InvalidOperationException(
            ServiceCatalog.ReadOnlyReason(selected.Name));
        if (!api.Supports(definition.Api, definition.Version))
            throw new InvalidOperationException(DesktopText.Format("ServiceControl.ApiVersionUnavailable", selected.Name));
        if (selected.Enabled is not { } initialState)
            throw new InvalidOperationException(DesktopText.Get("ServiceControl.RefreshUnknownState"));

        var before = await Read(definition, ct);
        Validate(definition, before);
        // Validate has already thrown when this field is not a boolean, so Value is present here.
        var previous = ExtrasReader.Boolean(before, definition.Field)!.Value;
        if (previous != initialState) throw new InvalidOperationException(DesktopText.Get("ServiceControl.ReviewChangedState"));
        if (previous == desired) throw new InvalidOperationException(DesktopText.Get("ServiceControl.AlreadyInRequestedState"));
        // Cloned so the settings outlive the JSON document they were read from.
        return new ServicePlan(definition, previous, desired, before.Clone());
    }

    /// <summary>Sends the planned setting with the other write fields as read, then reads the service back.</summary>
    public async Task<ServiceChangeResult> ApplyAsync(ServicePlan plan, CancellationToken ct)
    {
        var definition = plan.Definition;
        // For an FTP plan with desired true, enable_ftp is "true" and enable_ftps is the raw JSON
        // text as read. GetRawText keeps string values in their quotes.
        var arguments = definition.WriteFields.ToDictionary(field => field, field => field == definition.Field
            ? (plan.Desired ? "true" : "false") : Json.Child(plan.Configuration, field).GetRawText());
        var lost = false;
        try { await api.RequestAsync(definition.Api, "set", definition.Version, arguments, ct); }
        catch (Exception ex) when (ex is HttpRequestException || ex is OperationCanceledException && !ct.IsCancellationRequested)
        {
            lost = true;
        }
        await (pause?.Invoke(ct) ?? Task.Delay(TimeSpan.FromSeconds(2), ct));
        // Null when the field is missing or not a boolean. It then shows the no-state text and
        // never counts as verified.
        var after = ExtrasReader.Boolean(await Read(definition, ct), definition.Field);
        var state = DesktopText.Get(after == true ? "AdministrationVisuals.OnState" : after == false ? "AdministrationVisuals.OffState" : "AdministrationVisuals.NoState");
        return after == plan.Desired
            ? new(true, lost, DesktopText.Format("ServiceControl.Changed", definition.Name, state))
            : new(false, lost, DesktopText.Format(lost ? "ServiceControl.ResponseLost" : "ServiceControl.NotConfirmed", definition.Name, state));
    }

    /// <summary>
    /// The state field must read as a boolean, and every preserved field must be a scalar. A
    /// missing, null, object or array field rejects the settings, so each value that ApplyAsync
    /// copies is a single JSON value.
    /// </summary>
    private static void Validate(ServiceDefinition definition, JsonElement data)
    {
        if (ExtrasReader.Boolean(data, definition.Field) is null || definition.PreservedFields.Any(field =>
            Json.Child(data, field).ValueKind is JsonValueKind.Undefined or JsonValueKind.Object or JsonValueKind.Array or JsonValueKind.Null))
            throw new InvalidOperationException(DesktopText.Get("ServiceControl.IncompleteSettings"));
    }
}
