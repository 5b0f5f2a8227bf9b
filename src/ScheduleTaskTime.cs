/*
 * Holds an editable scheduled task's fields and its schedule JSON, and produces a copy of that
 * schedule with a new start time. ScheduleTaskTarget.FromList admits only editable beep, service,
 * recycle and custom tasks. WithTime validates the time through Allows and edits a deep clone, so
 * Schedule itself is never modified. Matches lets a caller check that another instance carries the
 * same fields plus an expected schedule.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NasDesk;

public sealed record ScheduleTaskTarget(int Id,string Name,string Type,string RealOwner)
{
    public static ScheduleTaskTarget? FromList(JsonElement row)
    {
        var id=Json.Child(row,"id");var name=Json.Child(row,"name");var realOwner=Json.Child(row,"real_owner");var type=Json.Text(row,"type");
        // Returns null unless can_edit is true, the id is a positive int, the type is one of the
        // four listed, and name and real_owner are non-blank strings.
        if(Json.Child(row,"can_edit").ValueKind!=JsonValueKind.True||id.ValueKind!=JsonValueKind.Number||!id.TryGetInt32(out var taskId)||taskId<=0||type is not ("beep" or "service" or "recycle" or "custom")||name.ValueKind!=JsonValueKind.String||string.IsNullOrWhiteSpace(name.GetString())||realOwner.ValueKind!=JsonValueKind.String||string.IsNullOrWhiteSpace(realOwner.GetString()))return null;
        return new(taskId,name.GetString()!,type,realOwner.GetString()!);
    }
}

public sealed class ScheduleTaskTime
{
    internal ScheduleTaskTime(ScheduleTaskTarget target,string owner,bool enabled,bool nameEditable,bool ownerEditable,JsonObject schedule,JsonElement? extra)
    {Target=target;Owner=owner;Enabled=enabled;NameEditable=nameEditable;OwnerEditable=ownerEditable;Schedule=schedule;Extra=extra;}
    public ScheduleTaskTarget Target{get;}
    internal string Owner{get;}
    internal bool Enabled{get;}
    internal bool NameEditable{get;}
    internal bool OwnerEditable{get;}
    internal JsonObject Schedule{get;}
    internal JsonElement? Extra{get;}
    /// <summary>
    /// Missing hour or minute keys throw here, because the null-forgiving access is followed by
    /// GetValue.
    /// </summary>
    public TimeOnly Start=>new(Schedule["hour"]!.GetValue<int>(),Schedule["minute"]!.GetValue<int>());
    private bool Repeats=>Schedule["repeat_hour"]!.GetValue<int>()!=0||Schedule["repeat_min"]!.GetValue<int>()!=0;
    /// <summary>
    /// Only whole minutes are allowed. A repeating task also cannot start after last_work_hour:
    /// with a limit of 18, 18:30 passes and 19:00 fails.
    /// </summary>
    public bool Allows(TimeOnly next)=>next.Ticks%TimeSpan.TicksPerMinute==0&&(!Repeats||next.Hour<=Schedule["last_work_hour"]!.GetValue<int>());
    internal JsonObject WithTime(TimeOnly next)
    {
        if(!Allows(next))throw new ArgumentOutOfRangeException(nameof(next));
        var result=(JsonObject)Schedule.DeepClone();
        // For a one-off task whose last hour equals the old start hour, the last hour moves with
        // the start; for example, 08:00 with a last hour of 8 moved to 09:15 gives a last hour of
        // 9.
        if(!Repeats&&result["last_work_hour"]!.GetValue<int>()==Start.Hour)result["last_work_hour"]=next.Hour;
        result["hour"]=next.Hour;result["minute"]=next.Minute;return result;
    }
    /// <summary>
    /// The supplied schedule, not this instance's own, is compared with other.Schedule; Extra must
    /// be deep-equal or null on both sides.
    /// </summary>
    internal bool Matches(ScheduleTaskTime other,JsonObject schedule)=>Target==other.Target&&Owner==other.Owner&&Enabled==other.Enabled&&NameEditable==other.NameEditable&&OwnerEditable==other.OwnerEditable&&(Extra is null?other.Extra is null:other.Extra is { } value&&JsonElement.DeepEquals(Extra.Value,value))&&JsonNode.DeepEquals(schedule,other.Schedule);
}
