/*
 * Immutable positional records carry organization, user-account, suspension and AI-access data,
 * and because they are records they compare by value.
 */
using System;

namespace Admin;

/// <summary>
/// Billing fields and Devices are optional; when omitted they are null, false or zero.
/// </summary>
public sealed record Organization(
    string Id, string Name, string Plan, int Technicians,
    DateTime CreatedUtc, bool Suspended, string AdminEmail,
    DateTime? PlanExpiresUtc = null,
    string? BillingStatus = null,
    string? BillingInterval = null,
    bool CancelsAtPeriodEnd = false,
    DateTime? BillingPeriodEndUtc = null,
    int Devices = 0);
public sealed record SuspensionState(bool Suspended);
/// <summary>
/// PersonalAi and AiUnrestricted default to false when omitted.
/// </summary>
public sealed record UserAccount(
    string Id, string Username, string Email, string DisplayName, string Role,
    string OrgId, string OrgName, string OrgPlan,
    bool Verified, bool Disabled, DateTime CreatedUtc,
    DateTime? LastSignInUtc, bool IsPlatformAdmin,
    bool PersonalAi = false, bool AiUnrestricted = false);
public sealed record AccessGrant(bool Allowed);
