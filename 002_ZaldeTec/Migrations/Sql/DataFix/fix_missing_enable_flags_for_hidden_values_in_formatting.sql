-- Add_Missing_EnableFlags_For_HiddenValues_In_Formatting: a "hiddenValues" object in the "Then"
-- part of a formatting rule that has no "enabled" flag gets "enabled": true (it was saved by
-- turning the setting on).
UPDATE "DashboardItemConditionalFormattingRules"
SET "Then" = jsonb_set("Then", '{hiddenValues,enabled}', 'true'::jsonb)
WHERE jsonb_typeof("Then") = 'object'
  AND jsonb_typeof("Then" -> 'hiddenValues') = 'object'
  AND NOT ("Then" -> 'hiddenValues') ? 'enabled';
