-- Add_KpiDataSettings: the fields of KPI items get a base data-settings row and a KPI row that
-- uses the field's sort as card sort.
INSERT INTO "DashboardItemBaseDataSettings" ("DashboardItemFieldId")
SELECT f."Id"
FROM "DashboardItemFields" f
JOIN "DashboardItemSorts" s ON s."DashboardItemFieldId" = f."Id"
WHERE NOT EXISTS (SELECT 1 FROM "DashboardItemBaseDataSettings" b WHERE b."DashboardItemFieldId" = f."Id");

INSERT INTO "DashboardItemKpiDataSettings" ("Id", "CardSortId")
SELECT b."Id", MIN(s."Id")
FROM "DashboardItemBaseDataSettings" b
JOIN "DashboardItemSorts" s ON s."DashboardItemFieldId" = b."DashboardItemFieldId"
WHERE NOT EXISTS (SELECT 1 FROM "DashboardItemKpiDataSettings" k WHERE k."Id" = b."Id")
GROUP BY b."Id";
