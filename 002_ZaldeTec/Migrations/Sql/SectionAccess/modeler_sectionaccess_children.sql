-- The section-access tables (children) of each model (application), for the modeler.
CREATE OR REPLACE VIEW modeler_sectionaccess_children AS
SELECT t."ApplicationId",
       t."Id" AS "EtlTableId"
FROM "SectionAccessTables" t;
