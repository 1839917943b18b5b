-- DashboardItemField_FlatDataKey: a field without a flat data key gets one built from its id, so
-- that every field of an item has a distinct key.
UPDATE "DashboardItemFields"
SET "FlatDataKey" = 'field_' || "Id"
WHERE "FlatDataKey" IS NULL;
