-- Update_GraphConfigs: an application's flat graph configs take, under each flat key of the
-- mapping, the value its typed graph configs hold at the mapped path (the mapping, in the VALUES list below as tuples
-- ('{path}', 'flat key')). Keys already present are kept.
UPDATE "Applications" a
SET "FlatGraphConfigs" = m.configs || COALESCE(a."FlatGraphConfigs", '{}'::jsonb)
FROM (
    SELECT ap."Id", jsonb_object_agg(v.flat_key, ap."GraphConfigsTyped" #> v.path::text[]) AS configs
    FROM "Applications" ap
    CROSS JOIN (VALUES {CSV_VALUES}) AS v(path, flat_key)
    WHERE ap."GraphConfigsTyped" #> v.path::text[] IS NOT NULL
    GROUP BY ap."Id"
) m
WHERE m."Id" = a."Id";
