-- Add_PivotDataSettings: every base data-settings row without pivot settings gets one (position 0,
-- the field's sort, no colour or style).
INSERT INTO "DashboardItemPivotDataSettings" ("Id", "Position", "SortId", "BackgroundColor", "Style")
SELECT b."Id", 0, MIN(s."Id"), NULL, NULL
FROM "DashboardItemBaseDataSettings" b
JOIN "DashboardItemSorts" s ON s."DashboardItemFieldId" = b."DashboardItemFieldId"
WHERE NOT EXISTS (SELECT 1 FROM "DashboardItemPivotDataSettings" p WHERE p."Id" = b."Id")
GROUP BY b."Id";
