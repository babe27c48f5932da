using System.Net;

namespace NetLens.Devices;

/// <summary>
/// En enhet på nätverket.
/// </summary>
public sealed record DeviceInfo(
    string Mac,
    string Name,
    string NameSource,
    string Addresses,
    string Vendor,
    string Kind,
    bool IsSelf,
    bool IsRouter,
    bool IsRandomMac,
    bool HasUserName,
    long Packets,
    long Bytes,
    DateTime LastSeen,
    IReadOnlyList<IPAddress> Ips);
