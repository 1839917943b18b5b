-- RestoreBubbleColorCondition: a bubble item (GraphType 10) whose colour conditional format lost
-- its target gets the default target back (Values = 1).
UPDATE "DashboardItemConditionalFormats" cf
SET "Target" = 1
FROM "DashboardItems" di
WHERE di."Id" = cf."DashboardItemId"
  AND di."GraphType" = 10
  AND cf."Target" = 0;
