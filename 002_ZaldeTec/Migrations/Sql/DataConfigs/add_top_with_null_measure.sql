-- AddTopNWithNullMeasure: a top-N kept in an item's typed additional data configs ("topN", keyed by
-- the field's flat key) for a field whose measure is null (counted by rows, not by a measure) gets
-- its DashboardItemTopN row, which was only written for fields with a measure.
INSERT INTO "DashboardItemTopN" ("DashboardItemFieldId", "Count", "MergeOther", "OtherAlias", "SortType")
SELECT f."Id",
       COALESCE((t.value ->> 'count')::integer, 10),
       COALESCE((t.value ->> 'mergeOther')::boolean, false),
       t.value ->> 'otherAlias',
       0
FROM "DashboardItems" di
CROSS JOIN LATERAL jsonb_each(CASE WHEN jsonb_typeof(di."DataConfigsAdditionalTyped" -> 'topN') = 'object'
                                   THEN di."DataConfigsAdditionalTyped" -> 'topN' ELSE '{}'::jsonb END) AS t
JOIN "DashboardItemFields" f ON f."DashboardItemId" = di."Id"
                            AND f."FlatDataKey" = replace(t.key, 'flat:', '')
WHERE jsonb_typeof(t.value) = 'object'
  AND (t.value -> 'measure' IS NULL OR t.value -> 'measure' = 'null'::jsonb)
  AND (t.value ->> 'count') ~ '^[0-9]+$'
  AND NOT EXISTS (SELECT 1 FROM "DashboardItemTopN" x WHERE x."DashboardItemFieldId" = f."Id");
