-- RestoreSystemThemeFontSize: the built-in theme's filter font size (key 4d2fd33e6d2d3067ba37c103)
-- is back at its default of 14 where it was lost.
UPDATE "Themes"
SET "FlatConfigs" = '{"4d2fd33e6d2d3067ba37c103": 14}'::jsonb || COALESCE("FlatConfigs", '{}'::jsonb)
WHERE "IsSystem"
  AND ("FlatConfigs" IS NULL OR NOT ("FlatConfigs" ? '4d2fd33e6d2d3067ba37c103'));
