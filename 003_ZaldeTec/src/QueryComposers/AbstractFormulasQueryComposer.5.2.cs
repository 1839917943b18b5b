/*
 * Rewrites dashboard filter groups and grouping keys so that formula queries can apply
 * set-analysis and total expressions, and assembles SQL text for a filter summary. The
 * set-analysis method deep-copies the incoming filter groups and then marks filters deleted or
 * restored according to the expression's identifier, appending the expression's own filter lists
 * as new groups. The total method trims the expression's grouping and the group-by map down to
 * their shared keys, and writes the trimmed grouping back onto the expression. The remaining
 * helpers quote identifiers through DatabaseHandler.
 */
using System.Data;
using System.Linq.Expressions;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces;
using ZaldeTec.Core.Services;
using ZaldeTec.ExternalUserImport;
using ZaldeTec.ExternalUserImport.Data;
using ZaldeTec.Formulas.Services;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.DashboardItem;
using DataFilterGroup = ZaldeTec.SerializationTypes.DashboardItem.DataFilterGroup;
using JoinType = ZaldeTec.Core.Enums.JoinType;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using ZaldeTec.Core.Interfaces.DashboardSelection;
using ZaldeTec.Core.Interfaces.Formulas.Extension;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Infrastructure.Controllers;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Infrastructure.DR;
using ZaldeTec.Infrastructure.Infrastructure.FileService;
using ZaldeTec.Infrastructure.Infrastructure.Filters;
using ZaldeTec.Infrastructure.Infrastructure.Sorting;
using ZaldeTec.Infrastructure.Infrastructure.Visualization.Structure;
using ZaldeTec.Infrastructure.Infrastructure.Visualization.Structure.Data.Helpers;
using ZaldeTec.Infrastructure.Infrastructure.Visualization.Structure.Filter.Types;
using ZaldeTec.Infrastructure.Models;
using ZaldeTec.Infrastructure.Services.FieldService;
using ZaldeTec.Infrastructure.ViewModels.Fields;
using ZaldeTec.SerializationTypes.Types.Extension;
using ZaldeTec.SerializationTypes.Types.Extension.Dimension;
using ZaldeTec.Infrastructure.Infrastructure.Visualization.Structure.Data.Types;
using ZaldeTec.Infrastructure.Infrastructure.Visualization.Structure.Filter;
using ZaldeTec.Infrastructure.Models.Temporal;
using ZaldeTec.Infrastructure.Services.Model;
using ZaldeTec.SerializationTypes.Types.Extension.Measure;
using ZaldeTec.Common.Repositories;
using ZaldeTec.Core.Interfaces.Formulas;
using ZaldeTec.Formulas.Parsers;
using ZaldeTec.SerializationTypes.Types;
using ZaldeTec.Infrastructure.Helpers.Enums;
using ZaldeTec.Infrastructure.Infrastructure.Visualization.Structure.Filter.Composition;
using ZaldeTec.Infrastructure.Infrastructure.Visualization.Structure.Data;
using ZaldeTec.Infrastructure.Services;
using ZaldeTec.Infrastructure.Services.Account;
using ZaldeTec.Infrastructure.Services.CustomerService;
using ZaldeTec.Infrastructure.Services.Interface;
using ZaldeTec.Infrastructure.Services.Migration;
using ZaldeTec.Infrastructure.Services.Model.Sync;
using ZaldeTec.Infrastructure.ViewModels;
using ZaldeTec.Infrastructure.ViewModels.Email;
using ZaldeTec.Infrastructure.ViewModels.Extension;
using ZaldeTec.Infrastructure.ViewModels.Site.DataModel;
using ZaldeTec.Log;

namespace ZaldeTec.QueryComposers;

public partial class AbstractFormulasQueryComposer : AbstractQueryComposer
{
    /// <summary>
    /// Returns a fresh list of copied groups, so flags set here leave the caller's DataConfigItems
    /// untouched; a null input yields an empty list rather than null.
    /// </summary>
    private List<DataFilterGroup> GetDataFiltersWithSetAnalysis(List<DataFilterGroup>? dataFilterGroups, ISetAnalysisExpression setAnalysisExpressionProperties)
        {
            // Each filter is rebuilt as a Noocl item with its Values copied into a new list, so
            // later IsDeleted changes apply only to these copies.
            var newFilterGroups = dataFilterGroups?.Select(filterGroup => new DataFilterGroup
            {
                DataFilters = filterGroup.DataFilters.Select(filter => new DataConfigItem(ConfigValueType.Noocl,
                    new DataConfigItemProperties
                    {
                        Id = filter.Properties.Id,
                        Title = filter.Properties.Title,
                        IsDeleted = filter.Properties.IsDeleted,
                        Join = filter.Properties.Join,
                        FilterType = filter.Properties.FilterType,
                        NotNullSwitch = filter.Properties.NotNullSwitch,
                        Values = filter.Properties.Values.ToList()
                    })).ToList(),
                JoinType = filterGroup.JoinType
            }).ToList() ?? [];
            
            // Ignore drops the blocked filters and any filter the expression redefines. Include
            // inverts this: everything is dropped except the blocked filters.
            if (setAnalysisExpressionProperties.Identifier == Identifiers.Ignore)
            {
                if (setAnalysisExpressionProperties.BlockedFilters.Count > 0)
                {
                    // A copied filter whose Id appears in BlockedFilters is flagged deleted rather
                    // than removed, so it stays in its group.
                    foreach (var filter in newFilterGroups.SelectMany(filterGroup => filterGroup.DataFilters
                                 .Where(filter => setAnalysisExpressionProperties.BlockedFilters.Contains(filter.Properties.Id))))
                    {
                        filter.Properties.IsDeleted = true;
                    }
                }
                
                if(setAnalysisExpressionProperties.ExpressionFilters.Count != 0)
                {
                    // Flattens the expression's filter lists and deletes each copied filter with
                    // the same Id, unless its NotNullSwitch is true, in which case it is kept
                    // alongside the new condition.
                    foreach (var configsGroup in setAnalysisExpressionProperties.ExpressionFilters.SelectMany(filterGroup => filterGroup))
                    {
                        foreach (var filter in newFilterGroups.SelectMany(filterGroup => filterGroup.DataFilters))
                        {
                            if (configsGroup.Properties.Id == filter.Properties.Id)
                            {
                                if (filter.Properties.NotNullSwitch != true)
                                {
                                    filter.Properties.IsDeleted = true;
                                }
                            }
                        }
                    }
                    
                    foreach (var configItemsList in setAnalysisExpressionProperties.ExpressionFilters)
                    {
                        // Each expression filter list becomes its own group. JoinType is Or only
                        // when groups already exist and every filter in them, including groups
                        // appended earlier in this loop, is deleted; otherwise it stays null. For
                        // example, two existing filters, both deleted, give the first appended
                        // group Or.
                        newFilterGroups
                            .Add(new DataFilterGroup
                            {
                                DataFilters = configItemsList,                      
                                JoinType = newFilterGroups.Count == 0 ? null : 
                                    newFilterGroups.SelectMany(x => x.DataFilters)
                                        .All(x => x.Properties?.IsDeleted ?? false) ? JoinType.Or : null
                            });
                    }
                }
            }
            else if (setAnalysisExpressionProperties.Identifier == Identifiers.Include)
            {
                // The null-forgiving operator has no effect here, because newFilterGroups is never
                // null at this point; it was coalesced to an empty list above.
                foreach (var filter in newFilterGroups?.SelectMany(s => s.DataFilters)!)
                {
                    filter.Properties.IsDeleted = true;
                }
                
                // Restores only the blocked filters, so under Include these are the only original
                // filters left active.
                if(setAnalysisExpressionProperties.BlockedFilters.Count > 0)
                {
                    foreach (var filter in newFilterGroups.SelectMany(filterGroup => filterGroup.DataFilters
                                 .Where(filter => setAnalysisExpressionProperties.BlockedFilters.Contains(filter.Properties.Id))))
                    {
                        filter.Properties.IsDeleted = false;
                    }
                }
                
                // Unlike the Ignore branch, this runs without a count check, but an empty
                // ExpressionFilters simply adds no groups. The JoinType rule is the same as above.
                foreach (var configItemsList in setAnalysisExpressionProperties.ExpressionFilters)
                {
                    newFilterGroups
                        .Add(new DataFilterGroup
                        {
                            DataFilters = configItemsList,                      
                            JoinType = newFilterGroups.Count == 0 ? null : 
                                newFilterGroups.SelectMany(x => x.DataFilters)
                                    .All(x => x.Properties?.IsDeleted ?? false) ? JoinType.Or : null
                        });
                }
            }
            
            // Any other identifier returns the plain copies with no flags changed.
            return newFilterGroups;
        }

        /// <summary>
        /// Gets group by with total.
        /// </summary>
        /// <param name="totalExpressionProperties">Properties of TotalExpression.</param>
        /// <param name="groupBy">Groups.</param>
        /// <returns>Groups changed by total expressions.</returns>
        private Dictionary<int, string> GetGroupByWithTotal(ITotalExpression totalExpressionProperties, Dictionary<int, string> groupBy)
        {
            // Collects total-grouping entries whose Key has no match among the group-by keys.
            var notContains = totalExpressionProperties.TotalGrouping.Where(totalGroup =>
                groupBy.All(fieldId => totalGroup.Key != fieldId.Key)).ToList();
            // Mutates the passed expression, so callers reading TotalGrouping afterwards see only
            // keys also present in groupBy.
            totalExpressionProperties.TotalGrouping = totalExpressionProperties.TotalGrouping.Where(w => !notContains.Contains(w)).ToList();
            // Keeps only group-by entries whose key survives in TotalGrouping. For example,
            // groupBy keys {1,2,3} and TotalGrouping keys {2,5} leave TotalGrouping as {2} and
            // return {2:…}. Disjoint keys return an empty dictionary.
            return groupBy.Where(w => totalExpressionProperties.TotalGrouping.Any(tg => tg.Key == w.Key))
                .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
        }
        
        /// <summary>
        /// Represnts QUERY for FORMULAS.
        /// </summary>
        private string lep(string aliasGetFieldCount, int filterCount, string aliasGetField, QueryBuilder count, bool isNotInFilterType)
        {
            // Produces a label such as "3 of 10 values" from the count subquery. When
            // isNotInFilterType is set, the first number is the count minus filterCount instead,
            // so 10 and 3 give "7 of 10 values". Both numbers are cast to strings before
            // concatenation with ||.
            return "SELECT " 
                   + (isNotInFilterType
                       ? ExpressionBuilder.CastToString($"({aliasGetFieldCount} - {filterCount})", false)
                       : ExpressionBuilder.CastToString($"{filterCount}", false))
                   + " || ' of ' || " 
                   + ExpressionBuilder.CastToString(aliasGetFieldCount, false) +" || ' values' " 
                   + "AS" + " " + aliasGetField
                   + "FROM" + " (" + count.StringRepresentation + ") " 
                   + "AS" + " " + DatabaseHandler.QuoteIdentifier("getFieldAlias");
        }
        
        /// <summary>
        /// Represents the quoted name of the property.
        /// </summary>
        private string leq(KeyValuePair<int, string> value)
        {
            // Only the pair's Value is quoted; the integer key is ignored.
            return DatabaseHandler.QuoteIdentifier(value.Value);
        }

        /// <summary>
        /// Represents the quoted name of the property.
        /// </summary>
        private string ler(KeyValuePair<string, string> value)
        {
            // Same as the integer-keyed overload, but for string-keyed pairs; the key is likewise
            // unused.
            return DatabaseHandler.QuoteIdentifier(value.Value);
        }
}
