-- The key-mapping helpers the flat-key fixes use. A field's flat data key is written with the
-- "flat:" prefix in stored configs (ConditionalService.GetFlatDataKeyWithPrefix):
-- flat_key_mapping('x') = flat_key_mapping('flat:x') = 'flat:x'. flat_keys_remap(config, itemId)
-- gives the object with every top-level key that names a field of the item in that form; other keys
-- and non-objects stay as they are. Created or replaced, so each migration that needs them can run it.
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
