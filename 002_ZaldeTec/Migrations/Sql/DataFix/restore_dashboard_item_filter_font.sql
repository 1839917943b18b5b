-- RestoreDashboardItemFilterFont: filter items (GraphType 11) whose font settings were lost get the
-- defaults back: size 14 under 4d2fd33e6d2d3067ba37c103 and "PT Root UI, sans-serif" under
-- 9c414491a52a7db432ff6df1 (the keys UpdateFiltersFontAndSizeGraphConfig set); present values stay.
UPDATE "DashboardItems"
SET "FlatGraphConfigs" = '{"4d2fd33e6d2d3067ba37c103": 14, "9c414491a52a7db432ff6df1": "PT Root UI, sans-serif"}'::jsonb
                         || COALESCE("FlatGraphConfigs", '{}'::jsonb)
WHERE "GraphType" = 11
  AND ("FlatGraphConfigs" IS NULL
       OR NOT ("FlatGraphConfigs" ? '4d2fd33e6d2d3067ba37c103')
       OR NOT ("FlatGraphConfigs" ? '9c414491a52a7db432ff6df1'));
