-- Update_GraphConfigs: a dashboard item's flat graph configs take, under each flat key of the
-- mapping, the value its typed data settings hold at the mapped path (the mapping, written into the VALUES list below as
-- tuples ('{path}', 'flat key')). Keys already present are kept.
UPDATE "DashboardItems" di
SET "FlatGraphConfigs" = m.configs || COALESCE(di."FlatGraphConfigs", '{}'::jsonb)
FROM (
    SELECT d."Id", jsonb_object_agg(v.flat_key, d."Settings" #> v.path::text[]) AS configs
    FROM "DashboardItems" d
    CROSS JOIN (VALUES {CSV_VALUES}) AS v(path, flat_key)
    WHERE d."Settings" #> v.path::text[] IS NOT NULL
    GROUP BY d."Id"
) m
WHERE m."Id" = di."Id";
