namespace Studio.Core.PrivilegeLogs;

/// <summary>The people named on the log, looked up by address or name, and the email domain report.</summary>
public sealed class PeopleList(IEnumerable<LogPerson> people)
{
    /// <summary>Which side of the matter a domain belongs to.</summary>
    public enum DomainSide { Client, Counsel, Unknown }

    /// <summary>One line of the domain report: a domain, its side, and the rows and people it appears on.</summary>
    public sealed record DomainLine(string Domain, DomainSide Side, int Entries, int People, IReadOnlyList<string> ControlNumbers);

    private static readonly string[] PublicMail = ["gmail.com", "yahoo.com", "hotmail.com", "outlook.com", "aol.com", "icloud.com", "msn.com", "live.com"];
    private readonly List<LogPerson> _people = [.. people];

    /// <summary>The person with this address, or else with this name or alias; null when nobody matches.</summary>
    public LogPerson? Find(PrivilegeText.Address address) =>
        (address.Email.Length > 0 ? _people.FirstOrDefault(p => p.Emails.Contains(address.Email, StringComparer.OrdinalIgnoreCase)) : null)
        ?? (address.Name.Length > 0 ? _people.FirstOrDefault(p => p.Name.Equals(address.Name, StringComparison.OrdinalIgnoreCase)
            || p.Aliases.Contains(address.Name, StringComparer.OrdinalIgnoreCase)) : null);

    /// <summary>The people on the list named in a row's author and recipients.</summary>
    public IEnumerable<LogPerson> OnRow(LogEntry row) => Addresses(row).Select(Find).OfType<LogPerson>();

    internal static IEnumerable<PrivilegeText.Address> Addresses(LogEntry row) =>
        new[] { row.Author, row.To, row.Cc, row.Bcc }.SelectMany(PrivilegeText.ParseAddresses);

    /// <summary>Everyone named on the rows who isn't on the list yet, one person per address, with the other names they appear under.</summary>
    public static List<LogPerson> Gather(IEnumerable<LogEntry> entries, IEnumerable<LogPerson> existing)
    {
        var known = new PeopleList(existing);
        var added = new List<LogPerson>();
        foreach (var address in entries.SelectMany(Addresses))
        {
            if (known.Find(address) is not null) continue;
            var same = new PeopleList(added).Find(address);
            if (same is null)
            {
                added.Add(new LogPerson
                {
                    Name = address.Name.Length > 0 ? address.Name : address.Email,
                    Emails = address.Email.Length > 0 ? [address.Email] : [],
                });
                continue;
            }
            var i = added.IndexOf(same);
            if (address.Email.Length > 0 && !same.Emails.Contains(address.Email, StringComparer.OrdinalIgnoreCase))
                same = same with { Emails = [.. same.Emails, address.Email] };
            if (address.Name.Length > 0 && !address.Name.Equals(same.Name, StringComparison.OrdinalIgnoreCase)
                && !same.Aliases.Contains(address.Name, StringComparer.OrdinalIgnoreCase))
                same = same.Name.Contains('@') ? same with { Name = address.Name, Aliases = [.. same.Aliases, same.Name] } : same with { Aliases = [.. same.Aliases, address.Name] };
            added[i] = same;
        }
        return added;
    }

    /// <summary>
    /// The client's and counsel's domains as the log suggests them: counsel's are the attorneys' domains, the
    /// client's the other domains that appear most (public mail left out).
    /// </summary>
    public static (List<string> Client, List<string> Counsel) SuggestDomains(IEnumerable<LogEntry> entries, IEnumerable<LogPerson> people)
    {
        var list = people.ToList();
        var counsel = list.Where(p => p.IsAttorney).SelectMany(p => p.Emails).Select(PrivilegeText.Domain)
            .Where(d => d.Length > 0 && !PublicMail.Contains(d)).Distinct().Order().ToList();
        var counts = entries.SelectMany(e => Addresses(e).Select(a => PrivilegeText.Domain(a.Email)).Where(d => d.Length > 0).Distinct())
            .Where(d => !counsel.Contains(d) && !PublicMail.Contains(d)).GroupBy(d => d).OrderByDescending(g => g.Count()).ToList();
        var top = counts.Count > 0 ? counts[0].Count() : 0;
        // Domains on at least half as many rows as the most common one count as the client's.
        var client = counts.Where(g => g.Count() * 2 >= top).Select(g => g.Key).ToList();
        return (client, counsel);
    }

    /// <summary>Every email domain on the rows, with its side under the protocol, the rows and the people it appears on.</summary>
    public static IReadOnlyList<DomainLine> Domains(IEnumerable<LogEntry> entries, LogProtocol protocol)
    {
        var seen = new Dictionary<string, (HashSet<long> Rows, HashSet<string> People, List<string> Controls)>();
        foreach (var e in entries)
            foreach (var a in Addresses(e))
            {
                var domain = PrivilegeText.Domain(a.Email);
                if (domain.Length == 0) continue;
                if (!seen.TryGetValue(domain, out var line)) seen[domain] = line = ([], new(StringComparer.OrdinalIgnoreCase), []);
                if (line.Rows.Add(e.Id)) line.Controls.Add(e.ControlNumber.Length > 0 ? e.ControlNumber : e.FirstDocId);
                line.People.Add(a.Email);
            }
        return [.. seen.OrderByDescending(s => s.Value.Rows.Count).ThenBy(s => s.Key)
            .Select(s => new DomainLine(s.Key, Side(s.Key, protocol), s.Value.Rows.Count, s.Value.People.Count, s.Value.Controls))];
    }

    internal static DomainSide Side(string domain, LogProtocol protocol) =>
        protocol.CounselDomains.Contains(domain, StringComparer.OrdinalIgnoreCase) ? DomainSide.Counsel
        : protocol.ClientDomains.Contains(domain, StringComparer.OrdinalIgnoreCase) ? DomainSide.Client : DomainSide.Unknown;
}
