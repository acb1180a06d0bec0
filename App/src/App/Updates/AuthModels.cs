/*
 * Immutable records for client check-ins, expiring install packages, a workspace listing devices
 * and packages under a device limit, device credentials and enrolment profiles.
 */
using System.Text.Json.Serialization;
using System.Collections.Generic;
using System;

namespace App.Updates;

public record ClientSession(string Token, string Machine, string User, string Os, string AppVersion, string? Platform = null) : Admin.ProtocolMessage;

public record Package(
    string Id,
    string Label,
    DateTime CreatedUtc,
    DateTime ExpiresUtc,
    string Url,
    string FileName,
    bool Personal = false,
    string? Platform = null);

/// <summary>
/// MaxDevices is carried as given; nothing here checks Devices.Count against it.
/// </summary>
public record Workspace(List<DeviceSummary> Devices, List<Package> Packages, int MaxDevices);

public record DeviceCredential(string DeviceId, string Secret, string OrgName, string Label);

public record DeviceSummary;

public record Profile(string Label, bool Personal = false, string? Platform = null);
