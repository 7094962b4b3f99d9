namespace GALRALIX.Connector.Infrastructure.PHC.Profiles;

/// <summary>
/// A query profile: one SELECT whose column aliases name PhcProductSnapshot fields. The SQL is kept
/// as lines so the JSON file stays readable; it receives @after, @reference, @warehouse and
/// @priceList, and must order its rows by reference.
/// </summary>
public sealed record PhcQueryProfile(string Name, string? Description, IReadOnlyList<string>? Sql)
{
    public string Query => string.Join('\n', Sql ?? []);
}
