/*
 * Immutable records describing an HA cluster's health, its active and passive nodes, and optional
 * heartbeat metrics.
 */
namespace NasDesk;

public sealed record HaNode(string Name, string Address, double? Cpu = null, double? Memory = null);

public sealed record HaCluster(string Name, string Address, HaHealth Health, HaNode Active, HaNode Passive,
    HaHealth Heartbeat = HaHealth.Unknown, double? HeartbeatBytesPerSecond = null, double? HeartbeatLatencyMs = null);
