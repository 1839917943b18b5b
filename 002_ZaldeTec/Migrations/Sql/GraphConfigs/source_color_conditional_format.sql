-- MappingFix: for line, area, column and bar items (GraphType 1 to 4) the colour conditional format
-- belongs under the key their flat colours moved to (3d4d33db5bca19b51d857a75 ->
-- e9a599c392a96c9db0fc18e9, UpdateColorsGraphConfigs2); formats still under the old key move, unless
-- the item already has one under the new key.
UPDATE "DashboardItemConditionalFormats" cf
SET "GraphConfigKey" = 'e9a599c392a96c9db0fc18e9'
FROM "DashboardItems" di
WHERE di."Id" = cf."DashboardItemId"
  AND di."GraphType" BETWEEN 1 AND 4
  AND cf."GraphConfigKey" = '3d4d33db5bca19b51d857a75'
  AND NOT EXISTS (SELECT 1 FROM "DashboardItemConditionalFormats" x
                  WHERE x."DashboardItemId" = cf."DashboardItemId" AND x."GraphConfigKey" = 'e9a599c392a96c9db0fc18e9');
