-- Delete_Duplicate_Button_View_Settings: one button view settings row per base view settings row;
-- the later duplicates (higher Id) go, with their actions (cascade).
DELETE FROM "DashboardItemButtonViewSettings" a
USING "DashboardItemButtonViewSettings" b
WHERE a."DashboardItemBaseViewSettingsId" = b."DashboardItemBaseViewSettingsId" AND a."Id" > b."Id";
