/*
 * Declares two policy enums with fixed numeric values.
 */
namespace GALRALIX.Connector.Domain.Products;

public enum InactiveProductPolicy { Ignore = 0, Draft = 1 }

public enum PriceTaxMode { Inclusive = 0, Exclusive = 1 }
