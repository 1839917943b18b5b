-- FixExplorationSortingFlatKeys: the data schemes of a user's saved exploration (its top-level
-- keys) name the item's fields by their prefixed flat keys as well.
UPDATE "UserExplorations"
SET "ExplorationTyped" = flat_keys_remap("ExplorationTyped", "DashboardItemId")
WHERE jsonb_typeof("ExplorationTyped") = 'object'
  AND "ExplorationTyped" IS DISTINCT FROM flat_keys_remap("ExplorationTyped", "DashboardItemId");
