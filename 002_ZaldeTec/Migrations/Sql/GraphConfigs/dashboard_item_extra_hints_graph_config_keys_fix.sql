-- Fix_flat_key_ExtraHints: an extra hint names the field it shows by the field's prefixed flat key
-- (flat_key_mapping, create_flat_key_mapping.sql).
UPDATE "DashboardItemExtraHints" h
SET "Key" = flat_key_mapping(h."Key")
FROM "DashboardItemFields" owner
WHERE owner."Id" = h."DashboardItemFieldId"
  AND h."Key" NOT LIKE 'flat:%'
  AND EXISTS (SELECT 1 FROM "DashboardItemFields" f
              WHERE f."DashboardItemId" = owner."DashboardItemId" AND f."FlatDataKey" = h."Key");
