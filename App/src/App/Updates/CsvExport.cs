/*
 * Turns session audit entries into display text, categories, search matches and CSV rows.
 * GetEventDescription picks a branch from the event name's prefix: connection events, remote
 * events, admin events, or a small table of base events; anything unknown falls back to the raw
 * event name. MatchesFilter and BuildCsv both reuse that description, so searching and export see
 * the same text a user reads. Category, detail and user columns are chosen per entry from the same
 * prefix tests. Every CSV field goes through EscapeCsvField before it is joined.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Admin;
using App.Resources;

namespace App.Updates;
/// <summary>
/// Pure, headless formatting/filtering helpers for the connection log.
/// </summary>
public static class CsvExport
{
    /// <summary>
    /// Ordinal prefix test on the event name. The other methods run it before their own prefix
    /// checks, so a connection event is never classified by a later rule.
    /// </summary>
    public static bool IsConnectionEvent(SessionAuditEntry entry) =>
        entry.Event.StartsWith(StringTable.GetString57(), StringComparison.Ordinal);
    /// <summary>
    /// The prefixes are tried in a fixed order and the first match wins, so the connection check
    /// takes priority over the rest. An event matching none of them gets the GetString65 category.
    /// </summary>
    public static string GetEventCategory(SessionAuditEntry entry) =>
        IsConnectionEvent(entry)
            ? StringTable.GetString69()
            : entry.Event.StartsWith(StringTable.GetString62(), StringComparison.Ordinal)
                ? StringTable.GetString68()
                : entry.Event.StartsWith(StringTable.GetString63(), StringComparison.Ordinal)
                    ? StringTable.GetString67()
                    : entry.Event.StartsWith(StringTable.GetString64(), StringComparison.Ordinal)
                        ? StringTable.GetString66()
                        : StringTable.GetString65();
    /// <summary>
    /// Detail is kept only for non-connection events with the GetString62 prefix and for the two
    /// exact events GetString70 and GetString71. Every other event, and a null Detail, yields the
    /// GetString41 fallback, which BuildCsv writes in the detail column.
    /// </summary>
    public static string GetDisplayDetail(SessionAuditEntry entry) =>
        entry.Event.StartsWith(StringTable.GetString62(), StringComparison.Ordinal) && !IsConnectionEvent(entry)
        || entry.Event == StringTable.GetString70()
        || entry.Event == StringTable.GetString71()
            ? entry.Detail ?? StringTable.GetString41()
            : StringTable.GetString41();
    /// <summary>
    /// The category is compared against the raw key from GetEventCategory, not the label from
    /// LookupDisplayName; a null or empty category turns category filtering off.
    /// </summary>
    public static bool MatchesFilter(SessionAuditEntry entry, string query, string category = null)
    {
        bool wrongCategory = !string.IsNullOrEmpty(category) && GetEventCategory(entry) != category;
        if (wrongCategory)
            return false;
        // A blank or whitespace-only query matches every entry that passed the category check.
        if (string.IsNullOrWhiteSpace(query))
            return true;
        // The haystack holds the rendered description, not the raw event name, plus the raw Detail
        // even where GetDisplayDetail would hide it from the CSV.
        string haystack = string.Join('\n',
            GetEventDescription(entry),
            entry.Technician,
            entry.Machine,
            entry.User,
            entry.Ip,
            entry.Detail ?? StringTable.GetString41());
        // Every term must occur somewhere, ignoring case. For example, the query " abc  12 "
        // splits into "abc" and "12", and an entry matches only if both occur.
        foreach (string term in query.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (!haystack.Contains(term, StringComparison.OrdinalIgnoreCase))
                return false;
        return true;
    }
    /// <summary>
    /// Dispatches on the event name: the connection check runs first, then the remote and admin
    /// prefixes, then the base-event table.
    /// </summary>
    public static string GetEventDescription(SessionAuditEntry entry)
    {
        if (IsConnectionEvent(entry))
        {
            // The event name is read as dot-separated segments. Segment 1 equal to GetString72
            // sets the flag marker, and segment 2 is the action. Missing segments fall back to
            // GetString41, so a short name still yields a description.
            string[] parts = entry.Event.Split('.', StringSplitOptions.None);
            bool flagged = parts.Length > 1 && parts[1] == StringTable.GetString72();
            string action = parts.Length > 2 ? parts[2] : StringTable.GetString41();
            // Known actions map to fixed labels, and GetString74 maps to itself. An unrecognised
            // action is shown verbatim.
            string label = action == StringTable.GetString73()
                ? StringTable.GetString79()
                : action == StringTable.GetString74()
                    ? StringTable.GetString74()
                    : action == StringTable.GetString75()
                        ? StringTable.GetString80()
                        : action == StringTable.GetString76()
                            ? StringTable.GetString81()
                            : action == StringTable.GetString77()
                                ? StringTable.GetString82()
                                : action == StringTable.GetString78()
                                    ? StringTable.GetString83()
                                    : action;
            // Composed from fixed text, the optional flag marker, the entry's user and the action
            // label. This is why BuildCsv leaves the user column blank for connection events.
            return $"{StringTable.GetString84()}{(flagged ? StringTable.GetString85() : StringTable.GetString41())}{StringTable.GetString86()}{entry.User}{StringTable.GetString87()}{label}";
        }

        if (entry.Event.StartsWith(StringTable.GetString88(), StringComparison.Ordinal))
            return DescribeRemoteEvent(entry.Event);
        if (entry.Event.StartsWith(StringTable.GetString89(), StringComparison.Ordinal))
            return DescribeAdminEvent(entry);
        // A trailing GetString90 suffix is stripped, so the suffixed and plain forms of an event
        // get the same description. The final fallback still returns the full, unstripped event
        // name.
        string baseEvent = entry.Event.EndsWith(StringTable.GetString90(), StringComparison.Ordinal)
            ? entry.Event[..^StringTable.GetString90().Length]
            : entry.Event;
        // The GetString91 text depends on Unattended. The GetString93 text appends a formatted
        // duration only when Seconds has a value.
        return baseEvent == StringTable.GetString91()
            ? entry.Unattended ? StringTable.GetString95() : StringTable.GetString94()
            : baseEvent == StringTable.GetString92()
                ? StringTable.GetString96()
                : baseEvent == StringTable.GetString93()
                    ? entry.Seconds is { } seconds ? StringTable.GetString98() + FormatDuration(seconds) : StringTable.GetString97()
                    : entry.Event;
    }
    /// <summary>
    /// Matches exact event names in order. A null Detail becomes GetString41. Several branches
    /// switch to shorter text when the detail is empty, while others append it unconditionally. An
    /// unknown admin event returns its raw name.
    /// </summary>
    private static string DescribeAdminEvent(SessionAuditEntry entry)
    {
        string detail = entry.Detail ?? StringTable.GetString41();
        return entry.Event switch
        {
            _ when entry.Event == StringTable.GetString70() => StringTable.GetString110(),
            _ when entry.Event == StringTable.GetString71() => entry.Seconds is { } seconds
                ? StringTable.GetString112() + FormatDuration(seconds) + StringTable.GetString113()
                : StringTable.GetString111(),
            _ when entry.Event == StringTable.GetString100() => detail.Length > 0 ? StringTable.GetString115() + detail + StringTable.GetString116() : StringTable.GetString114(),
            _ when entry.Event == StringTable.GetString103() => detail.Length > 0 ? StringTable.GetString118() + detail + StringTable.GetString119() : StringTable.GetString117(),
            _ when entry.Event == StringTable.GetString101() => StringTable.GetString120(),
            _ when entry.Event == StringTable.GetString105() => StringTable.GetString121(),
            _ when entry.Event == StringTable.GetString102() => StringTable.GetString122() + detail + StringTable.GetString116(),
            _ when entry.Event == StringTable.GetString106() => StringTable.GetString123() + detail,
            _ when entry.Event == StringTable.GetString104() => StringTable.GetString124() + detail,
            _ when entry.Event == StringTable.GetString99() => StringTable.GetString125() + detail,
            _ when entry.Event == StringTable.GetString108() => detail.Length > 0 ? StringTable.GetString127() + detail + StringTable.GetString113() : StringTable.GetString126(),
            _ when entry.Event == StringTable.GetString109() => detail.Length > 0 ? StringTable.GetString129() + detail : StringTable.GetString128(),
            _ when entry.Event == StringTable.GetString107() => StringTable.GetString130() + detail,
            _ => entry.Event,
        };
    }
    /// <summary>
    /// Segment 2 is the action. Only the GetString133 action reads a reason from segment 3; any
    /// other unknown action returns the whole event name unchanged.
    /// </summary>
    private static string DescribeRemoteEvent(string eventName)
    {
        string[] parts = eventName.Split('.', StringSplitOptions.None);
        string action = parts.Length > 2 ? parts[2] : StringTable.GetString41();
        if (action == StringTable.GetString131())
            return StringTable.GetString134();
        if (action == StringTable.GetString132())
            return StringTable.GetString135();
        if (action != StringTable.GetString133())
            return eventName;
        string reason = parts.Length > 3 ? parts[3] : StringTable.GetString41();
        // Known reasons map to fixed labels. An unknown or missing reason is appended as it stands
        // after the GetString151 prefix.
        string label = reason == StringTable.GetString136()
            ? StringTable.GetString143()
            : reason == StringTable.GetString137()
                ? StringTable.GetString149()
                : reason == StringTable.GetString138()
                    ? StringTable.GetString144()
                    : reason == StringTable.GetString139()
                        ? StringTable.GetString148()
                        : reason == StringTable.GetString140()
                            ? StringTable.GetString150()
                            : reason == StringTable.GetString76()
                                ? StringTable.GetString145()
                                : reason == StringTable.GetString142()
                                    ? StringTable.GetString146()
                                    : reason == StringTable.GetString141()
                                        ? StringTable.GetString147()
                                        : reason;
        return StringTable.GetString151() + label;
    }
    /// <summary>
    /// Below 60 the result shows seconds. Below 3600 it shows minutes and the remaining seconds, so
    /// 125 becomes 2 and 5. From 3600 up it shows hours and the remaining minutes and drops the
    /// seconds, so 3725 becomes 1 and 2. Negative input takes the seconds branch.
    /// </summary>
    public static string FormatDuration(int seconds) =>
        seconds >= 60
            ? seconds >= 3600
                ? $"{seconds / 3600}{StringTable.GetString152()}{seconds / 60 % 60}{StringTable.GetString153()}"
                : $"{seconds / 60}{StringTable.GetString154()}{seconds % 60}{StringTable.GetString155()}"
            : $"{seconds}{StringTable.GetString155()}";
    /// <summary>
    /// The builder starts with GetString156, then GetString157 is appended once. After that, each
    /// entry adds one row of ten fields followed by GetString161, in the order time, description,
    /// technician, detail, machine, user, IP, seconds, unattended, category label.
    /// </summary>
    public static string BuildCsv(IEnumerable<SessionAuditEntry> entries)
    {
        StringBuilder csv = new(StringTable.GetString156());
        _ = csv.Append(StringTable.GetString157());
        foreach (SessionAuditEntry entry in entries)
        {
            // Seconds is formatted with the invariant culture so the number is written the same
            // way on every machine.
            string seconds = entry.Seconds is { } value
                ? value.ToString(CultureInfo.InvariantCulture)
                : null;
            // Every field is escaped. The category column maps the raw key through
            // LookupDisplayName, and a key with no pair is written as it is.
            _ = csv.Append(string.Join(',',
                EscapeCsvField(entry.TimeUtc.ToString(StringTable.GetString158(), CultureInfo.InvariantCulture)),
                EscapeCsvField(GetEventDescription(entry)),
                EscapeCsvField(entry.Technician),
                EscapeCsvField(GetDisplayDetail(entry)),
                EscapeCsvField(entry.Machine),
                EscapeCsvField(IsConnectionEvent(entry) ? StringTable.GetString41() : entry.User),
                EscapeCsvField(entry.Ip),
                EscapeCsvField(seconds ?? StringTable.GetString41()),
                EscapeCsvField(entry.Unattended ? StringTable.GetString160() : StringTable.GetString159()),
                EscapeCsvField(LookupDisplayName(GetEventCategory(entry)))));
            _ = csv.Append(StringTable.GetString161());
        }

        return csv.ToString();
    }
    /// <summary>Pairs of connection-log values and their display labels.</summary>
    public static readonly IReadOnlyList<(string, string)> KeyLabelPairs =
    [
        (StringTable.GetString41(), StringTable.GetString165()),
        (StringTable.GetString68(), StringTable.GetString166()),
        (StringTable.GetString67(), StringTable.GetString167()),
        (StringTable.GetString69(), StringTable.GetString168()),
        (StringTable.GetString66(), StringTable.GetString169()),
        (StringTable.GetString65(), StringTable.GetString170())
    ];
    /// <summary>Returns the display label for a value; unknown values pass through unchanged.</summary>
    public static string LookupDisplayName(string key) =>
        KeyLabelPairs.FirstOrDefault(pair => pair.Item1 == key).Item2 ?? key;
    /// <summary>
    /// A null field becomes GetString41. GetString162 and GetString42 are replaced by GetString40,
    /// then the field is wrapped in GetString116 with inner occurrences replaced by GetString164.
    /// </summary>
    private static string EscapeCsvField(string text)
    {
        string field = (text ?? StringTable.GetString41()).Replace(StringTable.GetString162(), StringTable.GetString40()).Replace(StringTable.GetString42(), StringTable.GetString40());
        // A leading =, +, -, @ or tab gets the GetString163 prefix so spreadsheet programs do not
        // read the field as a formula. This also applies to negative numbers. The check runs after
        // the replacements above.
        if (field.Length > 0 && field[0] is '=' or '+' or '-' or '@' or '\t')
            field = StringTable.GetString163() + field;
        return StringTable.GetString116() + field.Replace(StringTable.GetString116(), StringTable.GetString164()) + StringTable.GetString116();
    }
}
