-- Add_Actions: every button and image gets its "other navigation" action (type 2, ExternalNavigate:
-- neither bookmark nor dashboard), which the new checks and the unique index admit once per
-- settings row.
INSERT INTO "DashboardItemAction" ("DashboardItemActionType", "DashboardItemButtonViewSettingsId")
SELECT 2, b."Id"
FROM "DashboardItemButtonViewSettings" b
WHERE NOT EXISTS (SELECT 1 FROM "DashboardItemAction" a
                  WHERE a."DashboardItemButtonViewSettingsId" = b."Id" AND a."DashboardItemActionType" = 2);

INSERT INTO "DashboardItemAction" ("DashboardItemActionType", "DashboardItemImageViewSettingsId")
SELECT 2, i."Id"
FROM "DashboardItemImageViewSettings" i
WHERE NOT EXISTS (SELECT 1 FROM "DashboardItemAction" a
                  WHERE a."DashboardItemImageViewSettingsId" = i."Id" AND a."DashboardItemActionType" = 2);
