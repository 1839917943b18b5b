-- RepairLostFormulaConditionalFormats: conditional formats saved under a path-form key instead of
-- its flat key (the mapping, written into the VALUES list below as tuples ('path', 'flat key')) get the flat key back; the
-- rows changed are logged in migrationlogs."RepairLostFormulaConditionalFormats" (Down drops it).
CREATE SCHEMA IF NOT EXISTS migrationlogs;
CREATE TABLE IF NOT EXISTS migrationlogs."RepairLostFormulaConditionalFormats" (
    "ConditionalFormatId" integer NOT NULL,
    "OldGraphConfigKey" text,
    "NewGraphConfigKey" text,
    "RepairedAt" timestamp with time zone NOT NULL DEFAULT now()
);

WITH mapping(path, flat_key) AS (VALUES {CSV_VALUES}),
repaired AS (
    UPDATE "DashboardItemConditionalFormats" cf
    SET "GraphConfigKey" = m.flat_key
    FROM mapping m
    WHERE cf."GraphConfigKey" = m.path
    RETURNING cf."Id", m.path, m.flat_key
)
INSERT INTO migrationlogs."RepairLostFormulaConditionalFormats" ("ConditionalFormatId", "OldGraphConfigKey", "NewGraphConfigKey")
SELECT "Id", path, flat_key FROM repaired;
