-- Duplicate_Color_Conditional_Format: the colour conditional format of an item under the legacy
-- key 3d4d33db5bca19b51d857a75 also stands under the current key e9a599c392a96c9db0fc18e9 (the
-- key pair of UpdateColorsGraphConfigs2), with copies of its rules; items that already have the
-- current one are left alone.
DO $$
DECLARE
    src record;
    new_id integer;
BEGIN
    FOR src IN
        SELECT cf.*
        FROM "DashboardItemConditionalFormats" cf
        WHERE cf."GraphConfigKey" = '3d4d33db5bca19b51d857a75'
          AND NOT EXISTS (SELECT 1 FROM "DashboardItemConditionalFormats" x
                          WHERE x."DashboardItemId" = cf."DashboardItemId"
                            AND x."GraphConfigKey" = 'e9a599c392a96c9db0fc18e9')
    LOOP
        INSERT INTO "DashboardItemConditionalFormats" ("DashboardItemId", "GraphConfigKey", "Target", "TargetFieldId")
        VALUES (src."DashboardItemId", 'e9a599c392a96c9db0fc18e9', src."Target", src."TargetFieldId")
        RETURNING "Id" INTO new_id;

        INSERT INTO "DashboardItemConditionalFormattingRules"
            ("DashboardItemConditionalFormatId", "Key", "Then", "SortOrder", "SourceFieldId", "MinFieldId", "MaxFieldId")
        SELECT new_id, r."Key", r."Then", r."SortOrder", r."SourceFieldId", r."MinFieldId", r."MaxFieldId"
        FROM "DashboardItemConditionalFormattingRules" r
        WHERE r."DashboardItemConditionalFormatId" = src."Id";
    END LOOP;
END $$;
