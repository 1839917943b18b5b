-- Restore_Missing_OtherNavigation_In_ButtonAndImageActions: every button has its "other
-- navigation" action (type 2, ExternalNavigate: neither bookmark nor dashboard); buttons that lost
-- it get it back.
INSERT INTO "DashboardItemAction" ("DashboardItemActionType", "DashboardItemButtonViewSettingsId")
SELECT 2, b."Id"
FROM "DashboardItemButtonViewSettings" b
WHERE NOT EXISTS (SELECT 1 FROM "DashboardItemAction" a
                  WHERE a."DashboardItemButtonViewSettingsId" = b."Id" AND a."DashboardItemActionType" = 2);
