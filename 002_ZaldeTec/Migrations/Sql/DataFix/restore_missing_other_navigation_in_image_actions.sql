-- Restore_Missing_OtherNavigation_In_ButtonAndImageActions: the same for images.
INSERT INTO "DashboardItemAction" ("DashboardItemActionType", "DashboardItemImageViewSettingsId")
SELECT 2, i."Id"
FROM "DashboardItemImageViewSettings" i
WHERE NOT EXISTS (SELECT 1 FROM "DashboardItemAction" a
                  WHERE a."DashboardItemImageViewSettingsId" = i."Id" AND a."DashboardItemActionType" = 2);
