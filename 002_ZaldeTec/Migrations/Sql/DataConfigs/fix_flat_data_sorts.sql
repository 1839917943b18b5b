-- FixFlatDataSorts: the flat data sorts kept in an item's typed additional data configs
-- ("flatDataSort") name the item's fields by prefixed flat keys.
CREATE OR REPLACE FUNCTION pg_temp.fix_flat_data_sorts_remap(config jsonb, item_id integer) RETURNS jsonb
LANGUAGE sql STABLE AS
$$ SELECT jsonb_set(config, '{flatDataSort}', flat_keys_remap(config -> 'flatDataSort', item_id)) $$;

UPDATE "DashboardItems"
SET "DataConfigsAdditionalTyped" = pg_temp.fix_flat_data_sorts_remap("DataConfigsAdditionalTyped", "Id")
WHERE jsonb_typeof("DataConfigsAdditionalTyped" -> 'flatDataSort') = 'object'
  AND "DataConfigsAdditionalTyped" IS DISTINCT FROM pg_temp.fix_flat_data_sorts_remap("DataConfigsAdditionalTyped", "Id");
