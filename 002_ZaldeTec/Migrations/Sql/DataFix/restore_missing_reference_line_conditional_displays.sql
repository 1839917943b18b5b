-- RestoreMissingReferenceLineConditionalDisplays: a reference line with conditional display
-- switched on whose display row was lost gets one, on the value field of its line settings.
INSERT INTO "ReferenceLineConditionalDisplays" ("ReferenceLineId", "SourceFieldId")
SELECT rl."Id", ls."ValueFieldId"
FROM "ReferenceLines" rl
JOIN "LineSettings" ls ON ls."ReferenceLineId" = rl."Id"
WHERE rl."IsConditionalDisplayEnabled"
  AND ls."ValueFieldId" IS NOT NULL
  AND NOT EXISTS (SELECT 1 FROM "ReferenceLineConditionalDisplays" d WHERE d."ReferenceLineId" = rl."Id");
