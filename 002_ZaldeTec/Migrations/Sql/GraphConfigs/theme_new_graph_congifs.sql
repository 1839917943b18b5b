-- Update_GraphConfigs: a theme's flat configs take, under each flat key of the mapping, the value
-- its typed config holds at the mapped path (the mapping, in the VALUES list below as tuples ('{path}', 'flat key')). Keys
-- already present are kept.
UPDATE "Themes" t
SET "FlatConfigs" = m.configs || COALESCE(t."FlatConfigs", '{}'::jsonb)
FROM (
    SELECT th."Id", jsonb_object_agg(v.flat_key, th."ConfigTyped" #> v.path::text[]) AS configs
    FROM "Themes" th
    CROSS JOIN (VALUES {CSV_VALUES}) AS v(path, flat_key)
    WHERE th."ConfigTyped" #> v.path::text[] IS NOT NULL
    GROUP BY th."Id"
) m
WHERE m."Id" = t."Id";
