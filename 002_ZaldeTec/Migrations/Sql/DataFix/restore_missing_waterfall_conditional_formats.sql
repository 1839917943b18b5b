-- RestoreMissingWaterfallConditionalFormats: a waterfall item (GraphType 14) has its summary-colour
-- conditional format (graph config key ea2c15458300dc7822330334, the key WaterfallGraphTypeHandler
-- reads, target Values = 1); items that lost it get it back.
INSERT INTO "DashboardItemConditionalFormats" ("DashboardItemId", "GraphConfigKey", "Target")
SELECT di."Id", 'ea2c15458300dc7822330334', 1
FROM "DashboardItems" di
WHERE di."GraphType" = 14
  AND NOT EXISTS (SELECT 1 FROM "DashboardItemConditionalFormats" cf
                  WHERE cf."DashboardItemId" = di."Id" AND cf."GraphConfigKey" = 'ea2c15458300dc7822330334');
