/*
 * Builds Entity Framework queries for one entity type from lists of security filters, which
 * FilterBuilder turns into predicates, and runs them against the database context. The generic
 * methods do the work. Their non-generic virtual twins throw NotSupportedException, so callers
 * reach the generic code through a subclass that overrides those twins with a fixed type argument.
 * Results are access relationships for matching custom rules, resources matching a rule, selected
 * string values, or value-and-id records.
 */
using System.Diagnostics;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models;
using ZaldeTec.Services;
using ZaldeTec.Services.Interfaces;


namespace ZaldeTec.Infrastructure.Helpers
{
    public  class ResourceQueryBuilder
    {
        /// <summary>
        /// For each rule whose resource filter matches at least one loaded entity, resolves the
        /// rule's users and collects the relationships created for each of those users. Rules that
        /// match nothing add nothing, so empty ids or no rules give an empty list.
        /// </summary>
        public async Task<List<AccessRelationship>> AddByCustomRulesAsync<T>(
            ZaldeTecDatabaseContext dbContext,
            IUsersService usersService,
            List<SecurityRule> customRules,
            IEnumerable<int> ids,
            CancellationToken cToken = default) where T : class, new()
        {
            var accesses = new List<AccessRelationship>();

            var table = dbContext.Set<T>();
            var entities = new List<T>();
            foreach (var id in ids)
            {
                // FindAsync looks up by primary key. Ids with no row are skipped rather than
                // failing.
                var entity = await table.FindAsync(new object[] { id }, cToken);
                if (entity != null)
                {
                    entities.Add(entity);
                }
            }

            foreach (var rule in customRules)
            {
                var builder = new FilterBuilder();
                // The predicate is compiled to a delegate because it is evaluated in memory
                // against entities already loaded, not translated to SQL.
                var predicateEntity = builder.GetExpression<T>(rule.ResourceFilter, new T()).Compile();
                if (entities.Where(e => predicateEntity(e)).ToList().Count > 0)
                {
                    var users = await usersService.GetUserIds(rule.UserFilter,cToken);
                    foreach (var user in users)
                    {
                        // Relationships are requested for the whole ids list with the rule's
                        // allowed operations, once per user, and appended in order.
                        var accessRelationships = await SecurityRuleService.AddRelationshipsWithCheckStaticV2Async(dbContext,
                            rule, ids, user, rule.AllowOperations, cToken);
                        accesses.AddRange(accessRelationships);
                    }
                }
            }

            return accesses;
        }


        /// <summary>
        /// Throws on the base class; only an override that supplies a concrete entity type makes
        /// this usable.
        /// </summary>
        public virtual Task<List<IResource<int>>> RunQuery(ZaldeTecDatabaseContext dbContext, SecurityRule securityRule, ILogger<SecurityRuleService> logger)
        {
            throw new NotSupportedException();
        }


        /// <summary>
        /// Создает и выполняет запрос по правилам доступа для определенного типа сущности.
        /// </summary>
        /// <typeparam name="T">Тип сущности.</typeparam>
        /// <param name="dbContext">Контекст базы данных.</param>
        /// <param name="securityRule">Правило безопасности.</param>
        /// <returns>Список ресурсов, соответствующих правилам.</returns>
        public async Task<List<IResource<int>>> RunQuery<T>(
            ZaldeTecDatabaseContext dbContext
            , SecurityRule securityRule
            , ILogger<SecurityRuleService> logger) where T: class, new()
        {
            // A null rule, a null filter or an empty filter list returns an empty list without
            // querying the database.
            if (securityRule is not null && securityRule?.ResourceFilter is not null
                                         && securityRule?.ResourceFilter?.Count > 0)
            {

                var builder = new FilterBuilder();
                var predicateQuery = builder.GetExpression<T>(securityRule.ResourceFilter, new T());

                var query = dbContext.Set<T>().Where(predicateQuery).AsNoTracking();
                // The generated SQL is written onto the passed rule itself, so the caller's rule
                // changes as a side effect, and the logged text is the SQL that runs.
                securityRule.Query = query.ToQueryString();


                // Запускаем таймер
                Stopwatch sw = new Stopwatch();
                // Timing covers only execution and materialization; building the predicate and the
                // SQL string happens before the stopwatch starts.
                sw.Start();

                // Выполняем запрос и приводим его к требуемому типу
                var resources = await query.Cast<IResource<int>>().ToListAsync();

                // Останавливаем таймер
                sw.Stop();

                logger.LogInformation("Время выполнения запроса [{SecurityRuleQuery}] \\n - [{SwElapsedMilliseconds}] мс",
                    securityRule.Query, sw.ElapsedMilliseconds);

                // Возвращаем результат
                return resources;
            }
            return new List<IResource<int>>();
        }



      

        /// <summary>
        /// Filters rows, then projects the named property as strings. The property must exist on T
        /// and be a string, or building the lambda throws before any query runs.
        /// </summary>
        public async Task<List<string>> RunQueryNames<T>(
            ZaldeTecDatabaseContext dbContext
            , List<SecurityFilter> filters
            , string propertyName)where T: class, new()
        {

         
            var ruleFilterBuilder = new FilterBuilder();

            var whereFilterExpression =
                ruleFilterBuilder.GetExpression<T>(filters, new T());

            var table = dbContext.Set<T>();

            var paramX = Expression.Parameter(typeof(T), "x");
            var selectFilterExpression = Expression
                .Lambda<Func<T, string>>(Expression.Property(paramX, propertyName), paramX);

            var query = table.Where(whereFilterExpression)
                .Select(selectFilterExpression);
                
            return await query.ToListAsync();
        }


        public Expression<Func<T, string>> ConstructorSelect<T>(string propertyName) where T: class, new()
        {
            var paramParameterExpression = Expression.Parameter(typeof(T), "x");

            return Expression.Lambda<Func<T, string>>(Expression.Property(paramParameterExpression, propertyName),
                paramParameterExpression);
        }
        
        
        
        /// <summary>
        /// Создает и выполняет запрос по фильтру и выборке атрибута для определенного типа сущности.
        /// </summary>
        /// <typeparam name="T">Тип сущности.</typeparam>
        /// <param name="dbContext">Контекст базы данных.</param>
        /// <param name="usersDictionary">Словарь пользователей.</param>
        /// <param name="filters">Фильтры ресурсов.</param>
        /// <param name="option">Параметры выборки атрибута.</param>
        /// <returns>Список значений по выборке, соответствующих фильтру.</returns>
        public async Task<List<FieldValueWithIdRecord>> СtorWhereAndSelect<T>(
            ZaldeTecDatabaseContext dbContext,
            Dictionary<string, string> usersDictionary,
            List<SecurityFilter> filters
            ,ResourceService.Option option
            ) where T: class, new()
        {
            var dbSet = dbContext.Set<T>();

            var resourceAttribute = option.ResourceAttribute;

            // "Owner" selects OwnerId, "Resource.Id" selects Name, and any other attribute is used
            // as the property name unchanged.
            var propertyName = resourceAttribute switch
            {
                "Owner" => "OwnerId",
                "Resource.Id" => "Name",
                _ => option.ResourceAttribute
            };
            var param = Expression.Parameter(typeof(T), "x");
            // Filters on OwnerId get the users dictionary keys as their values, which changes the
            // caller's filter objects in place.
            foreach (var filter in filters)
            {
                if (filter.Attribute == "OwnerId")
                {
                    filter.Values = usersDictionary.Keys.ToList();
                }
            }
            var expression = new FilterBuilder().GetExpression<T>(filters, new T());
            var name = Expression.Property(param, propertyName);
 
            // Id is converted to int? to match the record constructor, which is found by its
            // (string, int?) signature.
            var id = Expression.Property(param, "Id"); 
            // Создаем оператор new для конструктора FieldValueWithIdRecord
            var newExpression = Expression.New(
                typeof(FieldValueWithIdRecord).GetConstructor(new Type[] { typeof(string), typeof(int?) }),
                name,
                Expression.Convert(id, typeof(int?))); 
            
            // Создаем Select-выражение
            var selectExpression = Expression.Lambda<Func<T, FieldValueWithIdRecord>>(newExpression, param);

            // Distinct runs in the database over value-and-id pairs, so one value on several
            // resources stays as separate records.
            var rules = await dbSet
                .Where(expression)
                .Select(selectExpression)
                .Distinct()
                .ToListAsync();
            // For owners the ids are dropped and duplicates are removed again in memory by record
            // value equality; e.g. (u1,5), (u1,7), (u2,9) become (u1,null), (u2,null).
            if (propertyName == "OwnerId")
            {
                rules= rules.Select(x => new FieldValueWithIdRecord(x.FieldValue, null)).Distinct().ToList();
            }
            return rules;
        }

        /// <summary>
        /// Like the other non-generic twins, throws unless overridden.
        /// </summary>
        public virtual Task<List<AccessRelationship>> AddByCustomRulesAsync(ZaldeTecDatabaseContext dbContext, IUsersService usersService,
            List<SecurityRule> customRules, IEnumerable<int> ids, CancellationToken cToken = default)
        {
            throw new NotSupportedException();
        }

        public virtual Task<List<string>> RunQueryNames(ZaldeTecDatabaseContext dbContext, List<SecurityFilter> filters, string propertyName)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Класс для хранения имени поля ресурса (по фильтру) и его идентификатора.
        /// </summary>
        /// <param name="FieldValue">Значение поля.</param>
        /// <param name="Id">Идентификатор ресурса.</param>
        public sealed record FieldValueWithIdRecord(string FieldValue, int? Id);
        
    }

}
