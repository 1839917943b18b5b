-- FixDashboardItemsGraphConfigs: a dashboard item's flat graph configs name the item's fields by
-- their prefixed flat keys ("flat:" + the field's flat data key, ConditionalService.
-- GetFlatDataKeyWithPrefix); keys saved without the prefix get it. A key present in both forms
-- keeps the prefixed value.
UPDATE "DashboardItems" di
SET "FlatGraphConfigs" = (
    SELECT jsonb_object_agg(k.new_key, k.value ORDER BY k.prefixed)
    FROM (SELECT CASE WHEN EXISTS (SELECT 1 FROM "DashboardItemFields" f
                                   WHERE f."DashboardItemId" = di."Id" AND f."FlatDataKey" = e.key)
                      THEN 'flat:' || e.key ELSE e.key END AS new_key,
                 e.key LIKE 'flat:%' AS prefixed,
                 e.value
          FROM jsonb_each(di."FlatGraphConfigs") AS e) k)
WHERE jsonb_typeof(di."FlatGraphConfigs") = 'object'
  AND di."FlatGraphConfigs" <> '{}'::jsonb
  AND EXISTS (SELECT 1 FROM jsonb_object_keys(di."FlatGraphConfigs") AS key
              JOIN "DashboardItemFields" f ON f."DashboardItemId" = di."Id" AND f."FlatDataKey" = key);
