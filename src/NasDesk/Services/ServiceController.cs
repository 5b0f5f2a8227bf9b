using System.Text.Json;

namespace NasDesk;

public sealed class ServiceController
{
    private readonly IDsmOperations api;
    private readonly Func<CancellationToken, Task>? pause;

    public ServiceController(IDsmOperations api, Func<CancellationToken, Task>? pause = null)
    {
        this.api = api;
        this.pause = pause;
    }

    private Task<JsonElement> Read(ServiceDefinition definition, CancellationToken ct) =>
        api.RequestAsync(definition.Api, "get", definition.Version, new(), ct);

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
        var previous = ExtrasReader.Boolean(before, definition.Field)!.Value;
        if (previous != initialState) throw new InvalidOperationException(DesktopText.Get("ServiceControl.ReviewChangedState"));
        if (previous == desired) throw new InvalidOperationException(DesktopText.Get("ServiceControl.AlreadyInRequestedState"));
        return new ServicePlan(definition, previous, desired, before.Clone());
    }

    private static void Validate(ServiceDefinition definition, JsonElement data)
    {
        if (ExtrasReader.Boolean(data, definition.Field) is null || definition.PreservedFields.Any(field =>
            Json.Child(data, field).ValueKind is JsonValueKind.Undefined or JsonValueKind.Object or JsonValueKind.Array or JsonValueKind.Null))
            throw new InvalidOperationException(DesktopText.Get("ServiceControl.IncompleteSettings"));
    }
}
