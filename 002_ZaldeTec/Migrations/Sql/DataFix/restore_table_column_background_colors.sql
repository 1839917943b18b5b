-- RestoreTableColumnBackgroundColors: a table column's background colour is kept in the pivot data
-- settings of the column's field; columns of table items (GraphType 6) whose colour was lost take
-- the colour still held in the item's flat graph configs under the field's flat data key (mapped
-- by flat_key_mapping from create_flat_key_mapping.sql).
UPDATE "DashboardItemPivotDataSettings" p
SET "BackgroundColor" = di."FlatGraphConfigs" -> flat_key_mapping(f."FlatDataKey") ->> 'backgroundColor'
FROM "DashboardItemFieldBaseDataSettings" b
JOIN "DashboardItemFields" f ON f."Id" = b."DashboardItemFieldId"
JOIN "DashboardItems" di ON di."Id" = f."DashboardItemId"
WHERE b."Id" = p."Id"
  AND di."GraphType" = 6
  AND p."BackgroundColor" IS NULL
  AND jsonb_typeof(di."FlatGraphConfigs" -> flat_key_mapping(f."FlatDataKey")) = 'object'
  AND di."FlatGraphConfigs" -> flat_key_mapping(f."FlatDataKey") ? 'backgroundColor';
