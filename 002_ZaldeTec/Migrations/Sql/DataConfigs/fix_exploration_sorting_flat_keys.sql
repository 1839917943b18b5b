-- FixExplorationSortingFlatKeys: the "sorting" object of a user's saved exploration names the
-- item's fields by their prefixed flat keys (flat_keys_remap, create_flat_key_mapping.sql).
UPDATE "UserExplorations"
SET "ExplorationConfigs" = jsonb_set("ExplorationConfigs", '{sorting}', flat_keys_remap("ExplorationConfigs" -> 'sorting', "DashboardItemId"))
WHERE jsonb_typeof("ExplorationConfigs" -> 'sorting') = 'object'
  AND ("ExplorationConfigs" -> 'sorting') IS DISTINCT FROM flat_keys_remap("ExplorationConfigs" -> 'sorting', "DashboardItemId");
