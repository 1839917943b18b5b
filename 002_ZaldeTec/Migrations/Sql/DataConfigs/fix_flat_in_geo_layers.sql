-- FixFlatInGeoLayers: the graph configs of geo items (geoheatmap 20, geomap 21) name their layers'
-- fields by prefixed flat keys.
UPDATE "DashboardItems"
SET "FlatGraphConfigs" = flat_keys_remap("FlatGraphConfigs", "Id")
WHERE "GraphType" IN (20, 21)
  AND jsonb_typeof("FlatGraphConfigs") = 'object'
  AND "FlatGraphConfigs" IS DISTINCT FROM flat_keys_remap("FlatGraphConfigs", "Id");
