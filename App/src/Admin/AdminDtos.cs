/*
 * Immutable records carrying admin data: dashboard counts, audit log entries, and small request
 * bodies for banning users, blocking emails and cancelling subscriptions.
 */
namespace Admin;

/// <summary>Superadmin dashboard KPIs.</summary>
public sealed record PlatformStats(
    int Companies,
    int FreeCompanies,
    int ProCompanies,
    int PayingMonthly,
    int PayingYearly,
    int SuspendedCompanies,
    int Users,
    int UnverifiedUsers,
    int BannedUsers,
    int BlockedEmails,
    int OnlineTechnicians,
    int OnlineCustomers,
    int LiveSessions);

/// <summary>
/// Target, Detail and Ip are nullable, so an entry may omit them.
/// </summary>
public sealed record AuditEntry(DateTime TimeUtc, string Event, string Admin, string? Target, string? Detail, string? Ip);

/// <summary>
/// Built without an argument, CancelSubscription is false, so no cancellation is requested.
/// </summary>
public sealed record SubscriptionCancel(bool CancelSubscription = false);

/// <summary>Ban a user; optionally also blocks the email.</summary>
public sealed record UserBanRequest(bool Banned, bool BlockEmail = false);

public sealed record EmailAddress(string Email);
