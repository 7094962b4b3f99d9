namespace GALRALIX.Connector.Application.Configuration;

/// <summary>Stored under "catalog.automatic_sync"; an absent record means disabled with the defaults.</summary>
public sealed record CatalogAutomaticSyncSettings(
    bool Enabled,
    int IntervalMinutes,
    int MaxProductsPerCycle,
    int FailurePauseThreshold,
    CatalogIneligibleProductPolicy IneligibleProductPolicy)
{
    public static CatalogAutomaticSyncSettings Normalize(CatalogAutomaticSyncSettings? value)
    {
        // Zero or out-of-range numbers (an old or partial record) fall back into range, matching the
        // per-cycle clamp of CatalogAutomaticSyncService.
        if (value is null) return new(false, 15, 20, 3, CatalogIneligibleProductPolicy.KeepPublished);
        return value with
        {
            IntervalMinutes = value.IntervalMinutes <= 0 ? 15 : Math.Clamp(value.IntervalMinutes, 5, 1440),
            MaxProductsPerCycle = value.MaxProductsPerCycle <= 0 ? 20 : Math.Clamp(value.MaxProductsPerCycle, 1, 100),
            FailurePauseThreshold = value.FailurePauseThreshold <= 0 ? 3 : Math.Clamp(value.FailurePauseThreshold, 1, 50),
            IneligibleProductPolicy = Enum.IsDefined(value.IneligibleProductPolicy)
                ? value.IneligibleProductPolicy
                : CatalogIneligibleProductPolicy.KeepPublished,
        };
    }
}

/// <summary>Stored under "catalog.read.settings": the scheduled PHC catalogue read.</summary>
public sealed record CatalogReadSettings(bool Enabled, int IntervalMinutes)
{
    public static CatalogReadSettings Normalize(CatalogReadSettings? value)
        => value is null
            ? new(true, 15)
            : value with { IntervalMinutes = value.IntervalMinutes <= 0 ? 15 : Math.Clamp(value.IntervalMinutes, 1, 1440) };
}
