-- FixUserExplorationsFlatKeys: a user's saved exploration of an item names the item's fields by
-- their prefixed flat keys.
UPDATE "UserExplorations"
SET "ExplorationConfigs" = flat_keys_remap("ExplorationConfigs", "DashboardItemId")
WHERE jsonb_typeof("ExplorationConfigs") = 'object'
  AND "ExplorationConfigs" IS DISTINCT FROM flat_keys_remap("ExplorationConfigs", "DashboardItemId");
