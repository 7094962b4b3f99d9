-- Connector database. Run on every start: each statement is idempotent.
-- Times are UTC ISO-8601 text of fixed width, so text order is time order.

CREATE TABLE IF NOT EXISTS settings (
    key TEXT PRIMARY KEY,
    value_json TEXT NOT NULL,
    updated_at TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS product_mappings (
    phc_reference TEXT PRIMARY KEY,
    woo_product_id INTEGER NOT NULL,
    last_phc_hash TEXT,
    last_woo_sync_at TEXT,
    last_status TEXT
);
CREATE INDEX IF NOT EXISTS ix_product_mappings_woo ON product_mappings (woo_product_id);

-- The full CatalogParent is kept as JSON; the other columns are what the searches filter on.
CREATE TABLE IF NOT EXISTS catalog_shapes (
    parent_key TEXT PRIMARY KEY COLLATE NOCASE,
    kind TEXT NOT NULL COLLATE NOCASE,
    name TEXT NOT NULL,
    brand TEXT NOT NULL COLLATE NOCASE,
    phc_family TEXT COLLATE NOCASE,
    sub_family TEXT COLLATE NOCASE,
    variant_count INTEGER NOT NULL,
    total_stock INTEGER NOT NULL,
    shape_json TEXT NOT NULL,
    in_current_scope INTEGER NOT NULL DEFAULT 1,
    updated_at TEXT NOT NULL
);

-- Distinct non-blank variant colours of each shape, so missing photos per colour can be counted.
CREATE TABLE IF NOT EXISTS catalog_shape_colors (
    parent_key TEXT NOT NULL COLLATE NOCASE REFERENCES catalog_shapes (parent_key) ON DELETE CASCADE,
    color TEXT NOT NULL COLLATE NOCASE,
    PRIMARY KEY (parent_key, color)
);

CREATE TABLE IF NOT EXISTS catalog_parent_state (
    parent_key TEXT PRIMARY KEY COLLATE NOCASE,
    core_hash TEXT NOT NULL DEFAULT '',
    taxonomy_hash TEXT NOT NULL DEFAULT '',
    attribute_hash TEXT NOT NULL DEFAULT '',
    commerce_hash TEXT NOT NULL DEFAULT '',
    media_hash TEXT NOT NULL DEFAULT '',
    media_state TEXT NOT NULL DEFAULT 'NotAnalyzed',
    updated_at TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS woo_parent_mappings (
    parent_key TEXT PRIMARY KEY COLLATE NOCASE,
    woo_product_id INTEGER NOT NULL,
    updated_at TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS woo_variant_mappings (
    sku TEXT PRIMARY KEY COLLATE NOCASE,
    parent_key TEXT NOT NULL COLLATE NOCASE,
    woo_variation_id INTEGER NOT NULL,
    last_hash TEXT NOT NULL,
    updated_at TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_woo_variant_mappings_parent ON woo_variant_mappings (parent_key);

CREATE TABLE IF NOT EXISTS catalog_lifecycle_states (
    parent_key TEXT PRIMARY KEY COLLATE NOCASE,
    policy TEXT NOT NULL,
    woo_product_id INTEGER NOT NULL,
    updated_at TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS catalog_sync_history (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    parent_key TEXT NOT NULL,
    woo_product_id INTEGER,
    action TEXT NOT NULL,
    status TEXT NOT NULL,
    detail TEXT NOT NULL,
    occurred_at TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_catalog_sync_history_time ON catalog_sync_history (occurred_at);

CREATE TABLE IF NOT EXISTS category_mappings (
    phc_family TEXT PRIMARY KEY COLLATE NOCASE,
    woo_category_path TEXT,
    is_ignored INTEGER NOT NULL,
    updated_at TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS parent_tags (
    parent_key TEXT NOT NULL COLLATE NOCASE,
    tag TEXT NOT NULL COLLATE NOCASE,
    position INTEGER NOT NULL,
    PRIMARY KEY (parent_key, tag)
);

CREATE TABLE IF NOT EXISTS attribute_aliases (
    attribute_name TEXT NOT NULL COLLATE NOCASE,
    phc_value TEXT NOT NULL COLLATE NOCASE,
    woo_value TEXT NOT NULL,
    PRIMARY KEY (attribute_name, phc_value)
);

CREATE TABLE IF NOT EXISTS media_assets (
    id TEXT PRIMARY KEY,
    sha256 TEXT NOT NULL UNIQUE,
    original_path TEXT NOT NULL,
    web_path TEXT NOT NULL,
    mime_type TEXT NOT NULL,
    width INTEGER NOT NULL,
    height INTEGER NOT NULL,
    bytes INTEGER NOT NULL,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS media_assignments (
    parent_key TEXT NOT NULL COLLATE NOCASE,
    color TEXT NOT NULL COLLATE NOCASE,
    asset_id TEXT NOT NULL REFERENCES media_assets (id),
    sort_order INTEGER NOT NULL,
    is_primary INTEGER NOT NULL,
    PRIMARY KEY (parent_key, color, asset_id)
);

CREATE TABLE IF NOT EXISTS media_woo_mappings (
    asset_id TEXT PRIMARY KEY REFERENCES media_assets (id),
    woo_media_id INTEGER NOT NULL,
    updated_at TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS sync_jobs (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    job_type TEXT NOT NULL,
    entity_key TEXT NOT NULL,
    payload_snapshot TEXT NOT NULL,
    payload_hash TEXT NOT NULL,
    status TEXT NOT NULL,
    attempts INTEGER NOT NULL DEFAULT 0,
    next_attempt_at TEXT NOT NULL,
    lease_expires_at TEXT,
    last_error TEXT,
    created_at TEXT NOT NULL,
    finished_at TEXT
);
CREATE INDEX IF NOT EXISTS ix_sync_jobs_due ON sync_jobs (status, next_attempt_at);
CREATE INDEX IF NOT EXISTS ix_sync_jobs_entity ON sync_jobs (job_type, entity_key, payload_hash);

CREATE TABLE IF NOT EXISTS sync_runs (
    id TEXT PRIMARY KEY,
    started_at TEXT NOT NULL,
    finished_at TEXT,
    mode TEXT NOT NULL,
    items_seen INTEGER NOT NULL,
    created_count INTEGER NOT NULL,
    updated_count INTEGER NOT NULL,
    unchanged_count INTEGER NOT NULL,
    failed_count INTEGER NOT NULL,
    status TEXT NOT NULL,
    last_error TEXT
);
CREATE INDEX IF NOT EXISTS ix_sync_runs_started ON sync_runs (started_at);
