-- Migrate_ReferenceLines: every reference line gets the key the item's configs address it by,
-- unique within the item: "referenceLine:" and the line's id.
UPDATE "ReferenceLines"
SET "Key" = 'referenceLine:' || "Id"
WHERE "Key" IS NULL;
