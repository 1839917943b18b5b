-- Each user, by each role the user holds (get_user_roles), against the transformations of the
-- section-access tables of each model (application).
CREATE OR REPLACE VIEW user_model_relationships_transformation_on_tag AS
SELECT u."Id" AS "UserId",
       roles.role AS "Role",
       t."ApplicationId",
       t."Id" AS "EtlTableId",
       tr."Id" AS "TransformationId"
FROM "AspNetUsers" u
CROSS JOIN LATERAL get_user_roles(u."Id") AS roles(role)
CROSS JOIN "SectionAccessTables" t
JOIN "SectionAccessTableTransformations" tr ON tr."EtlTableId" = t."Id";
