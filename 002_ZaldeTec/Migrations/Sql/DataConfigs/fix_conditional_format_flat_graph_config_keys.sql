-- FixHistogramGraphConfigKeys: a conditional format names a graph config key, not a field, so a
-- key saved with the field prefix "flat:" loses it.
UPDATE "DashboardItemConditionalFormats"
SET "GraphConfigKey" = replace("GraphConfigKey", 'flat:', '')
WHERE "GraphConfigKey" LIKE 'flat:%';
