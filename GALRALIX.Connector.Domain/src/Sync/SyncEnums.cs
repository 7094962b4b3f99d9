/*
 * Declares the sync run modes and the per-product sync actions.
 */
namespace GALRALIX.Connector.Domain.Sync;

public enum SyncMode { DryRun, FullIncremental, SingleProduct, Manual, Automatic }

public enum SyncAction { Unchanged, ManualIntervention, CreateWebProduct, UpdateWebProduct, LinkAndReconcile }
