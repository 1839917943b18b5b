-- RestoreMissingDashboardItemSourceColors: items whose colours still sit only under the legacy key
-- 3d4d33db5bca19b51d857a75 get them under the current key e9a599c392a96c9db0fc18e9 (the move
-- UpdateColorsGraphConfigs2 makes); the legacy entry stays.
UPDATE "DashboardItems"
SET "FlatGraphConfigs" = jsonb_set("FlatGraphConfigs", '{e9a599c392a96c9db0fc18e9}', "FlatGraphConfigs" -> '3d4d33db5bca19b51d857a75')
WHERE jsonb_typeof("FlatGraphConfigs") = 'object'
  AND "FlatGraphConfigs" ? '3d4d33db5bca19b51d857a75'
  AND NOT ("FlatGraphConfigs" ? 'e9a599c392a96c9db0fc18e9');
