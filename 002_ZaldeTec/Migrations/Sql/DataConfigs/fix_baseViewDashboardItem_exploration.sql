-- fix_baseViewDashboardItem_exploration: the same key fix for explorations of items in base view
-- settings saved after FixExplorationsFlatKeys ran.
UPDATE "DashboardItemBaseViewSettings"
SET "Explorations" = flat_keys_remap("Explorations", "DashboardItemId")
WHERE jsonb_typeof("Explorations") = 'object'
  AND "Explorations" IS DISTINCT FROM flat_keys_remap("Explorations", "DashboardItemId");
