/*
 * Declares immutable records describing catalog validation issues and publication decisions.
 */
using System.Collections.Generic;

namespace GALRALIX.Connector.Application.Catalog;

public sealed record CatalogValidationIssue(string Code, string Message, bool IsBlocking);

/// <summary>
/// Record equality compares the two lists by reference, not by their contents.
/// </summary>
public sealed record PublicationDecision(
    bool IsEligible,
    bool CategoryAllowed,
    bool TagAllowed,
    bool PhotoAllowed,
    IReadOnlyList<string> TagsToSync,
    IReadOnlyList<string> Reasons);
