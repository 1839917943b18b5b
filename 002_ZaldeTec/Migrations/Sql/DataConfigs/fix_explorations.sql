-- FixExplorationsFlatKeys: the explorations saved in an item's base view settings name the item's
-- fields by their prefixed flat keys.
UPDATE "DashboardItemBaseViewSettings"
SET "Explorations" = flat_keys_remap("Explorations", "DashboardItemId")
WHERE jsonb_typeof("Explorations") = 'object'
  AND "Explorations" IS DISTINCT FROM flat_keys_remap("Explorations", "DashboardItemId");
