-- The names of the roles a user holds (AspNetUserRoles joined to AspNetRoles), one row per role.
CREATE OR REPLACE FUNCTION get_user_roles(p_user_id text) RETURNS SETOF text
LANGUAGE sql STABLE AS $$
    SELECT r."Name"
    FROM "AspNetUserRoles" ur
    JOIN "AspNetRoles" r ON r."Id" = ur."RoleId"
    WHERE ur."UserId" = p_user_id
$$;
