-- The section-access tables (children) of each model (application), for the modeler. The rows
-- are read whole (to_jsonb), so the view holds no column of theirs and later migrations may still
-- alter those columns.
CREATE OR REPLACE VIEW modeler_sectionaccess_children AS
SELECT (to_jsonb(t) ->> 'ApplicationId')::integer AS "ApplicationId",
       (to_jsonb(t) ->> 'Id')::integer AS "EtlTableId"
FROM "SectionAccessTables" t;
