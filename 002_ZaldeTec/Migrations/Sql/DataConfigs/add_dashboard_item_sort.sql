-- Add_DashboardItemSorts: every field that exists before sorting was stored in its own table gets
-- one sort row (SortOrder 0: no explicit order), so that later data settings can point at it.
INSERT INTO "DashboardItemSorts" ("SortOrder", "DashboardItemFieldId")
SELECT 0, f."Id"
FROM "DashboardItemFields" f
WHERE NOT EXISTS (SELECT 1 FROM "DashboardItemSorts" s WHERE s."DashboardItemFieldId" = f."Id");
