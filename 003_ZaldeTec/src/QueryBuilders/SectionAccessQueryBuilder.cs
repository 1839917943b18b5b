/*
 * Builds the SQL that reads the rows of a section-access table that apply to one user. The table
 * name comes from NamingHelper and is qualified by the quoted schema. BuildFilter turns the
 * upper-cased user name, email and groups into an IN list of (USERID, USER.EMAIL, GROUP) tuples,
 * with "*" as a wildcard. Build wraps that filter in one of two query shapes, depending on whether
 * a reduction field is given. Identifiers are double-quoted and values single-quoted, with their
 * quote characters escaped.
 */
using ZaldeTec.DTOs.AccessTableDTOs;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.QueryBuilders.Interfaces;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ZaldeTec.QueryBuilders;

public sealed class SectionAccessQueryBuilder : ISectionAccessQueryBuilder
{
    public string Build(BuildAccessQueryDto buildQueryDto)
    {
        string accessTableName = NamingHelper.GetAccessTableName(buildQueryDto.SectionTableId);
        string fullTableName = $"{QuoteIdentifier(buildQueryDto.SchemaName)}.{QuoteIdentifier(accessTableName)}";
        string filter = BuildFilter(buildQueryDto);

        if (string.IsNullOrEmpty(buildQueryDto.ReductionField))
        {
            //DASH-81522: if row level security is marked we will get all rows
            //without considering if user is restricted or not, so here alyways
            //we need NOT NULL and NOT EMPTY clause
            return new StringBuilder($"SELECT ACCESS, USERID, GROUP, USER.EMAIL, OMIT " +
                                     $"FROM {fullTableName} " +
                                     $"WHERE ({filter}) " + // NOT ADMIN
                                     $"AND (NOT isNull(OMIT) AND NOT empty(OMIT) OR ACCESS = 'ADMIN')") // Restricted OR ADMIN
                .ToString();
        }

        string reductionField = QuoteIdentifier(buildQueryDto.ReductionField);
        string notNullOrEmptyCondition = $"NOT isNull({reductionField}) AND NOT empty({reductionField})";

        // The UNION adds one row per table row. That row keeps its reduction value only when some
        // matching row has '*' in the reduction field; otherwise the value is null. The outer
        // WHERE keeps rows with a non-empty reduction value, a non-empty OMIT, or ADMIN access.
        return new StringBuilder($"SELECT * FROM \n" +
                                 $"  (SELECT ACCESS, USERID, GROUP, USER.EMAIL, OMIT, {reductionField} \n" +
                                 $"   FROM {fullTableName} \n" +
                                 $"   WHERE {filter} \n" +
                                 $"   UNION ALL \n" +
                                 $"   SELECT null, null, null, null, null, if( \n" +
                                 $"      (SELECT COUNT() \n" +
                                 $"       FROM {fullTableName} \n" +
                                 $"       WHERE ({filter}) \n" +
                                 $"       AND {reductionField} = '*' \n" +
                                 $"       ) > 0, {reductionField}, null) as {reductionField} \n" +
                                 $"   FROM {fullTableName}) \n" +
                                 $"   WHERE ({notNullOrEmptyCondition}) OR (NOT isNull(OMIT) AND NOT empty(OMIT)) OR ACCESS = 'ADMIN'")
            .ToString();
    }

    /// <summary>
    /// Backslashes and single quotes are doubled, so O'Neil becomes O''Neil.
    /// </summary>
    private static string EscapeValue(string value) => value.Replace("\\", "\\\\").Replace("'", "''");

    private static string EscapeIdentifier(string identifier) => identifier.Replace("\"", "\"\"");

    private static string QuoteIdentifier(string identifier)
    {
        return $"\"{EscapeIdentifier(identifier)}\"";
    }

    private static string ToTuple(string userId, string email, string group)
    {
        return $"('{EscapeValue(userId)}', '{EscapeValue(email)}', '{EscapeValue(group)}')";
    }

    private static string BuildFilter(BuildAccessQueryDto buildQueryDto)
    {
        // The email wildcard only applies when UserEmail is set. Groups are upper-cased and
        // deduplicated.
        string userName = buildQueryDto.UserName.ToUpper();
        string emailFilter = buildQueryDto.UserEmail?.ToUpper() ?? "*";
        List<string> groups = buildQueryDto.UserGroupsNames?.Select(x => x.ToUpper()).Distinct().ToList() ?? [];

        // These two tuples are always present: the user with any email and group, and the full
        // wildcard.
        List<string> conditions = new List<string>(2)
        {
            ToTuple(userName, "*", "*"),
            ToTuple("*", "*", "*")
        };

        // With an email, each group adds four tuples; without one, it adds two. For user "ann"
        // with group "g" and no email, the result is ('ANN','*','*'), ('*','*','*'),
        // ('*','*','G'), ('ANN','*','G').
        if (buildQueryDto.UserEmail != null)
        {
            conditions.Add(ToTuple(userName, emailFilter, "*"));
            conditions.Add(ToTuple("*", emailFilter, "*"));

            foreach (string group in groups)
            {
                conditions.Add(ToTuple(userName, emailFilter, group));
                conditions.Add(ToTuple("*", emailFilter, group));
                conditions.Add(ToTuple("*", "*", group));
                conditions.Add(ToTuple(userName, "*", group));
            }
        }
        else
        {
            foreach (string group in groups)
            {
                conditions.Add(ToTuple("*", "*", group));
                conditions.Add(ToTuple(userName, "*", group));
            }
        }

        // Distinct drops repeated tuples, such as when the user name or email is itself "*".
        // "USER.EMAIL" is quoted as a single identifier.
        string conditionsStr = string.Join(", ", conditions.Distinct());
        return $"(\"USERID\", \"USER.EMAIL\", \"GROUP\") IN ({conditionsStr})";
    }
}
