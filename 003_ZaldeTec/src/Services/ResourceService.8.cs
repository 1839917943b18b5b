/*
 * Two private ResourceService helpers that query resource data through Entity Framework Core. One
 * turns attribute entities into ResourceAttribute models; the other maps id strings to resource
 * names for a given resource type.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Clickhouse;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Core.Operations;
using ZaldeTec.Exceptions;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Models.Views;
using ZaldeTec.Services.Interfaces;
using System.Linq.Expressions;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.SerializationTypes;

namespace ZaldeTec.Services
{
    public partial class ResourceService : IResourceService
    {
        /// <summary>
        /// The projection runs in the database query, and ToArrayAsync materialises it before
        /// ResourceAttribute objects are built in memory and passed to Yield.
        /// </summary>
        private async Task<IOperationResult<IEnumerable<ResourceAttribute>>> GetResourceAttributes(IQueryable<IAttributeEntity> entities) =>
            (await entities.Select(e => new
            {
                e.Xpath,
                e.SearchValue,
                e.DisplayName,
                Type = (e as ICustomAttribute)!.DataType
            }).ToArrayAsync()).Select(a => new ResourceAttribute
            {
                Name = a.Xpath,
                DisplayName = a.DisplayName,
                DataType = a.Type,
                Value = a.SearchValue
            }).Yield();

        /// <summary>
        /// Application and Model both read the Applications set, and any other type throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private async Task<List<string>> GetResourceNamesByListIdsAsync(List<string> sourceIds, ResourceType type)
        {
            // ids are used as replacement <key> with <value>
            IQueryable<IResource<int>> resources = type switch
            {
                ResourceType.Directory => _db.Directories,
                ResourceType.Application or ResourceType.Model => _db.Applications,
                ResourceType.Dashboard => _db.Dashboards,
                ResourceType.DataSource => _db.DataSources,
                ResourceType.DataSet => _db.DataSets,
                ResourceType.Theme => _db.Themes,
                ResourceType.Visualization => _db.Visualizations,
                _ => throw new ArgumentOutOfRangeException($"Unexpected ResourceType {type} for {nameof(GetResourceNamesByListIdsAsync)}"),
            };
            // Ids are compared as strings, so only an exact match with the text form of Id finds a
            // name.
            var names = await resources.Where(p => sourceIds.Contains(p.Id.ToString()))
                .ToDictionaryAsync(i => i.Id.ToString(), i => i.Name);
            var value = new List<string>();
            // Walking sourceIds keeps input order and duplicates; ["5","9"] with only 5 found
            // gives [name of 5, "9"].
            foreach (var id in sourceIds)
            {
                // A missing id or a null Name leaves name null, so the id itself is added instead.
                names.TryGetValue(id, out var name);
                value.Add(name ?? id);
            }
            return value;
        }
    }
}
