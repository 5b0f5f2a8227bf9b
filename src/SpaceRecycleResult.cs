namespace NasDesk;

/// <summary>What emptying or inspecting a recycle bin showed.</summary>
public enum SpaceRecycleResult { Unknown, Empty, Pending, Cleaned, Rejected }
