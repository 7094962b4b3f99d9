/*
 * Chooses the sync action for one normalized product. A stored mapping for the PHC reference
 * decides between Unchanged and Update by comparing fingerprints. Without a mapping, WooCommerce
 * is searched for products whose SKU equals the reference.
 */
using GALRALIX.Connector.Application.Abstractions;
using GALRALIX.Connector.Domain.Products;
using GALRALIX.Connector.Domain.Sync;

namespace GALRALIX.Connector.Application.Products;

public sealed class ProductSyncPlanner
{
    private readonly IProductMappingStore _mappings;
    private readonly IWooCommerceAdapter _woo;
    public ProductSyncPlanner(IProductMappingStore mappings,IWooCommerceAdapter woo){_mappings=mappings;_woo=woo;}
    public async Task<SyncPlanItem> PlanAsync(NormalizedProduct product,string productHash,CancellationToken ct)
    {
        var mapping=await _mappings.FindByPhcReferenceAsync(product.Reference,ct);
        if(mapping is not null)
        {
            // An exact ordinal hash match means the data has not changed since the last sync; any
            // difference gives an update on the mapped WooCommerce id. WooCommerce is not queried
            // while a mapping exists.
            if(string.Equals(mapping.LastPhcHash,productHash,StringComparison.Ordinal))
                return new SyncPlanItem(product.Reference,GALRALIX.Connector.Domain.Sync.SyncAction.Unchanged,mapping.WooProductId,productHash,product,null);
            return new SyncPlanItem(product.Reference,GALRALIX.Connector.Domain.Sync.SyncAction.UpdateWebProduct,mapping.WooProductId,productHash,product,null);
        }
        var matches=await _woo.FindProductsBySkuAsync(product.Reference,ct);
        // No SKU match means create, one match means link to that product's id, and two or more
        // need a person to choose, so no WooCommerce id is set.
        return matches.Count switch
        {
            0=>new SyncPlanItem(product.Reference,GALRALIX.Connector.Domain.Sync.SyncAction.CreateWebProduct,null,productHash,product,null),
            1=>new SyncPlanItem(product.Reference,GALRALIX.Connector.Domain.Sync.SyncAction.LinkAndReconcile,matches[0].Id,productHash,product,null),
            _=>new SyncPlanItem(product.Reference,GALRALIX.Connector.Domain.Sync.SyncAction.ManualIntervention,null,productHash,product,$"Existem {matches.Count} produtos WooCommerce com o SKU '{product.Reference}'.")
        };
    }
}
