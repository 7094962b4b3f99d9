using System.Net;
using GALRALIX.Connector.Application.Configuration;
using GALRALIX.Connector.Application.Errors;
using GALRALIX.Connector.Application.Jobs;
using GALRALIX.Connector.Application.Products;
using GALRALIX.Connector.Domain.Products;

namespace Application.Tests;

public class JobAndProductRulesTests
{
    [Fact]
    public void Normalizer_maps_tax_rounds_price_and_zeroes_inactive_stock()
    {
        var settings = ConnectorSettings.Default with { TaxMappings = [new TaxMapping(23m, " standard "), new TaxMapping(6m, "reduced-rate")], SyncCategories = true };
        // The web name is blank, so the internal name is used. The category is only spaces, so it
        // becomes null.
        var snapshot = new PhcProductSnapshot(" R1 ", "Interno", " ", null, null, null, null, null, null, false, 2.345m, 7.9m, 23m, true, "  ");

        var product = ProductNormalizer.Normalize(snapshot, settings);
        // 2.345 gives 2.35, so the rounding is not banker's. Stock 7.9 is cut to 7, and " standard
        // " is trimmed.
        Assert.Equal(new NormalizedProduct("R1", "Interno", 2.35m, 7, "standard", true, null), product);
        Assert.Equal(0, ProductNormalizer.Normalize(snapshot with { IsActive = false }, settings).StockQuantity);
        // A tax rate with no mapping throws rather than falling back to a default class.
        Assert.Throws<MissingTaxMappingException>(() => ProductNormalizer.Normalize(snapshot with { TaxRate = 13m }, settings));
        Assert.Throws<PermanentSyncException>(() => ProductNormalizer.Normalize(snapshot with { Reference = " " }, settings));
    }

    [Fact]
    public void Failures_are_classified_and_retries_grow_with_bounded_jitter()
    {
        Assert.Equal(FailureKind.Transient, FailureClassifier.Classify(new HttpRequestException("x", null, HttpStatusCode.ServiceUnavailable)));
        // A request failure with no status code counts as transient.
        Assert.Equal(FailureKind.Transient, FailureClassifier.Classify(new HttpRequestException("no response")));
        Assert.Equal(FailureKind.Permanent, FailureClassifier.Classify(new RemoteApiException(HttpStatusCode.BadRequest, "/p", "bad", "x")));
        Assert.Equal(FailureKind.Transient, FailureClassifier.Classify(new RemoteApiException(HttpStatusCode.TooManyRequests, "/p", "slow", "x")));
        Assert.Equal(FailureKind.Permanent, FailureClassifier.Classify(new DuplicateSkuException("S", 2)));

        Assert.Equal(TimeSpan.FromSeconds(30), RetrySchedule.GetDelay(1, 0));
        Assert.Equal(TimeSpan.FromSeconds(132), RetrySchedule.GetDelay(2, 0.5));
        // Attempts past the fifth are rejected rather than given a delay.
        Assert.Throws<ArgumentOutOfRangeException>(() => RetrySchedule.GetDelay(6, 0));
    }
}
