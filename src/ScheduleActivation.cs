/*
 * Switches a scheduled task between enabled and disabled, checking the current state before the
 * change and confirming it afterwards. Rows are only eligible if FromList accepts them.
 * ChangeAsync requires versions 2 and 3 of the task scheduler API to be advertised. It re-lists
 * the schedule page, sends set_enable with the flag inverted, then lists again. It returns the new
 * list only when that list shows the desired state, and null when the result is unconfirmed.
 */
using System.Text.Json;

namespace NasDesk;

public sealed record ScheduleActivationTarget(int Id,string Name,string Type,string Owner,string RealOwner,bool Enabled)
{
    /// <summary>
    /// Returns null unless the id is a positive int, enable is a boolean, can_edit is true, the
    /// type is non-blank and does not start with "event", and owner, real_owner and name are all
    /// non-blank.
    /// </summary>
    internal static ScheduleActivationTarget? FromList(JsonElement item)
    {
        var id=Json.Child(item,"id");
        var enabled=Json.Child(item,"enable");
        var type=Json.Text(item,"type");
        var owner=Json.Text(item,"owner");
        var realOwner=Json.Text(item,"real_owner");
        var name=Json.Text(item,"name");
        if(id.ValueKind!=JsonValueKind.Number||!id.TryGetInt32(out var taskId)||taskId<=0||enabled.ValueKind is not (JsonValueKind.True or JsonValueKind.False)||Json.Child(item,"can_edit").ValueKind!=JsonValueKind.True||string.IsNullOrWhiteSpace(type)||type.StartsWith("event",StringComparison.Ordinal)||string.IsNullOrWhiteSpace(owner)||string.IsNullOrWhiteSpace(realOwner)||string.IsNullOrWhiteSpace(name))return null;
        return new(taskId,name,type,owner,realOwner,enabled.GetBoolean());
    }
}

public sealed class ScheduleActivation(IDsmOperations api)
{
    public bool Available=>api.Supports("SYNO.Core.TaskScheduler",2)&&api.Supports("SYNO.Core.TaskScheduler",3);
    public async Task<IReadOnlyList<AdministrationRow>?> ChangeAsync(ScheduleActivationTarget original,CancellationToken ct)
    {
        if(!Available)throw new NotSupportedException(UiText.Get("Ops.NotAdvertised"));
        var service=new NasAdministration(api);
        var observed=await service.ListAsync(AdministrationPage.Schedule,ct);
        // Record equality compares all six fields, so any change to the row since the caller read
        // it, such as a rename, aborts before anything is written.
        if(!observed.Any(row=>row.Activation==original))throw new InvalidOperationException(UiText.Get("Ops.TargetChanged"));
        var desired=original with{Enabled=!original.Enabled};
        // The payload is a JSON array serialized into the "status" string parameter, and it sends
        // RealOwner as the owner.
        var status=new[]{new{id=desired.Id,owner=desired.RealOwner,enable=desired.Enabled}};
        ct.ThrowIfCancellationRequested();
        // The listed error codes propagate; other failures accepted by ExpectedFailure are
        // swallowed, and the follow-up listing decides the outcome.
        try{await api.RequestAsync("SYNO.Core.TaskScheduler","set_enable",2,new(){["status"]=JsonSerializer.Serialize(status)},ct);}
        catch(DsmException dsmError) when(dsmError.Code is 102 or 103 or 104 or 105 or 106 or 107 or 119)
        {throw;}
        catch(Exception error)when(ScheduleManagement.ExpectedFailure(error)){}
        // Cancellation after the request yields null instead of an exception.
        if(ct.IsCancellationRequested)return null;
        try{var confirm=await service.ListAsync(AdministrationPage.Schedule,ct);return confirm.Any(row=>row.Activation==desired)?confirm:null;}
        catch(Exception error)when(ScheduleManagement.ExpectedFailure(error)){return null;}
    }
}
