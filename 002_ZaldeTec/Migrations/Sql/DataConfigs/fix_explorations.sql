-- FixExplorationsFlatKeys: the explorations saved in an item's base view settings name the item's
-- fields by their prefixed flat keys. The key helpers (the same as create_flat_key_mapping.sql,
-- which later migrations run) are created here first.
CREATE OR REPLACE FUNCTION flat_key_mapping(key text) RETURNS text
LANGUAGE sql IMMUTABLE AS
$$ SELECT CASE WHEN key IS NULL THEN NULL ELSE 'flat:' || replace(key, 'flat:', '') END $$;

CREATE OR REPLACE FUNCTION flat_keys_remap(config jsonb, item_id integer) RETURNS jsonb
LANGUAGE sql STABLE AS
$$
    SELECT CASE
        WHEN config IS NULL OR jsonb_typeof(config) <> 'object' THEN config
        ELSE (SELECT COALESCE(jsonb_object_agg(
                    CASE WHEN EXISTS (SELECT 1 FROM "DashboardItemFields" f
                                      WHERE f."DashboardItemId" = item_id
                                        AND f."FlatDataKey" = replace(e.key, 'flat:', ''))
                         THEN flat_key_mapping(e.key) ELSE e.key END,
                    e.value), '{}'::jsonb)
              FROM jsonb_each(config) AS e)
    END
$$;

UPDATE "DashboardItemBaseViewSettings"
SET "Explorations" = flat_keys_remap("Explorations", "DashboardItemId")
WHERE jsonb_typeof("Explorations") = 'object'
  AND "Explorations" IS DISTINCT FROM flat_keys_remap("Explorations", "DashboardItemId");
