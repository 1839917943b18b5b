-- FixExplorationDataSchemes: a data scheme of a user's saved exploration under a field key
-- ("flat:..." prefix) that names no field of the item any more is removed.
UPDATE "UserExplorations" ue
SET "ExplorationTyped" = (
    SELECT COALESCE(jsonb_object_agg(e.key, e.value), '{}'::jsonb)
    FROM jsonb_each(ue."ExplorationTyped") AS e
    WHERE e.key NOT LIKE 'flat:%'
       OR EXISTS (SELECT 1 FROM "DashboardItemFields" f
                  WHERE f."DashboardItemId" = ue."DashboardItemId" AND 'flat:' || f."FlatDataKey" = e.key))
WHERE jsonb_typeof(ue."ExplorationTyped") = 'object'
  AND EXISTS (SELECT 1 FROM jsonb_each(ue."ExplorationTyped") AS e
              WHERE e.key LIKE 'flat:%'
                AND NOT EXISTS (SELECT 1 FROM "DashboardItemFields" f
                                WHERE f."DashboardItemId" = ue."DashboardItemId" AND 'flat:' || f."FlatDataKey" = e.key));
