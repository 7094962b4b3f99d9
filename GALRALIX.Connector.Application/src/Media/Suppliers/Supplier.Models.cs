/*
 * Immutable records for a supplier image search and import: a search result lists candidates and
 * colors under a session id, and an import request names candidates by id with a chosen color.
 */
using System.Linq;

namespace GALRALIX.Connector.Application.Media.Suppliers;

public sealed record SupplierSearchRequest(string ParentKey, string SupplierId, string Reference, string ProductUrl);
public sealed record SupplierCandidate(string Id, string PreviewUrl, string SourceUrl, string SupplierColor, string ColorCode, string SuggestedColor);
public sealed record SupplierSearchResult(string SessionId, string ParentKey, string Reference, string SupplierName, string[] Colors, SupplierCandidate[] Images, string[] Warnings);
/// <summary>
/// Primary defaults to false when omitted.
/// </summary>
public sealed record SupplierSelection(string CandidateId, string Color, bool Primary = false);
public sealed record SupplierImportRequest(string SessionId, string ParentKey, SupplierSelection[] Images);
public sealed record SupplierImportItem(string CandidateId, string AssetId, string? Error);
/// <summary>
/// An item counts as imported when Error is null and as failed otherwise, so the two counts always
/// add up to the number of items.
/// </summary>
public sealed record SupplierImportResult(SupplierImportItem[] Items) { public int ImportedCount => Items.Count(x => x.Error == null); public int FailedCount => Items.Count(x => x.Error != null); }
