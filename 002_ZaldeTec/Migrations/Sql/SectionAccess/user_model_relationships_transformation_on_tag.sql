-- Each user, by each role the user holds (get_user_roles), against the transformations of the
-- section-access tables of each model (application). The rows are read whole (to_jsonb), so the
-- view holds no column of theirs and later migrations may still alter those columns.
CREATE OR REPLACE VIEW user_model_relationships_transformation_on_tag AS
SELECT u."Id" AS "UserId",
       roles.role AS "Role",
       (to_jsonb(t) ->> 'ApplicationId')::integer AS "ApplicationId",
       (to_jsonb(t) ->> 'Id')::integer AS "EtlTableId",
       (to_jsonb(tr) ->> 'Id')::integer AS "TransformationId"
FROM "AspNetUsers" u
CROSS JOIN LATERAL get_user_roles(u."Id") AS roles(role)
CROSS JOIN "SectionAccessTables" t
JOIN "SectionAccessTableTransformations" tr ON to_jsonb(tr) -> 'EtlTableId' = to_jsonb(t) -> 'Id';
