-- Add_Totals_Mode_in_EF: every dashboard item gets its data-settings row, and the identity of the
-- copied field data settings continues after the copied ids.
INSERT INTO "DashboardItemDataSettings" ("DashboardItemId")
SELECT di."Id"
FROM "DashboardItems" di
WHERE NOT EXISTS (SELECT 1 FROM "DashboardItemDataSettings" ds WHERE ds."DashboardItemId" = di."Id");

SELECT setval(pg_get_serial_sequence('"DashboardItemFieldBaseDataSettings"', 'Id'),
              COALESCE((SELECT MAX("Id") FROM "DashboardItemFieldBaseDataSettings"), 0) + 1, false);
