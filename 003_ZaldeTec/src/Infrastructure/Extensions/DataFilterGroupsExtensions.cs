/*
 * Rewrites a list of filter groups into one flat group in disjunctive normal form: an OR of
 * AND-terms, with AND binding tighter than OR both between filters and between groups.
 * GetConjunctionsInFilterGroups first cuts the groups into runs joined by AND, breaking at each
 * group joined by OR. GetDataConfigItemConjunctionsList then cuts each group's filters into
 * AND-runs, breaking at each filter joined by OR. The public method multiplies those runs out
 * within each run of groups and joins every resulting term with OR. Join markers are written onto
 * the first item of each piece as it is appended, so the flat list carries the structure.
 */
using System.Collections.Generic;
using System.Linq;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database;
using AutoMapper;
using ZaldeTec.Automapper;
using ZaldeTec.SerializationTypes.DashboardItem;

namespace ZaldeTec.Infrastructure.Extensions
{
    public static class DataFilterGroupsExtensions
    {
        /// <summary>
        /// Example: G1 = [x, OR y] and G2 = [AND z] form one run of groups; G1 gives [[x],[y]] and
        /// G2 gives [[z]]. Their product is [x,z] and [y,z], which flattens to x, z(AND), y(OR),
        /// z(AND), meaning x AND z OR y AND z. Empty input gives a group with no filters.
        /// </summary>
        public static DataFilterGroup GetDisjunctiveNormalFormFilterGroup(this List<DataFilterGroup> dataFilterGroups)
        {
            var mapper = new Mapper(new MapperConfiguration(cfg => cfg.AddProfile(new DataFilterGroupProfile())));
            var conjunctionGroups = GetConjunctionsInFilterGroups(dataFilterGroups, mapper);
            var result = new List<List<DataConfigItem>>();
            foreach (var conjunctionGroup in conjunctionGroups)
            {
                var dataConfigItemGroups = GetDataConfigItemConjunctionsList(conjunctionGroup, mapper);
                List<List<DataConfigItem>> calculatedFilerGroupParts = new List<List<DataConfigItem>>();
                // Starts from the first group's AND-runs, then crosses every term built so far
                // with every AND-run of each later group, so n groups with k runs each yield k^n
                // terms. A group with no filters contributes no runs, which leaves the product
                // empty.
                List<List<DataConfigItem>> data = mapper.Map<List<List<DataConfigItem>>>(dataConfigItemGroups.First());
                if (dataConfigItemGroups.Count > 1)
                {
                    for (int i = 1; i < dataConfigItemGroups.Count; i++)
                    {
                        var part = mapper.Map<List<List<DataConfigItem>>>(dataConfigItemGroups[i]);
                        var newData = new List<List<DataConfigItem>>();

                        foreach (var item in data)
                        {
                            foreach (var dataConfigItemGroup in part)
                            {
                                var itemData = new List<DataConfigItem>(item);
                                // The appended run's leading item is set to AND because it now
                                // continues an existing term instead of starting one.
                                dataConfigItemGroup.First().Properties.Join = JoinType.AND;
                                itemData.AddRange(dataConfigItemGroup);
                                newData.Add(itemData);
                            }
                        }
                        data = mapper.Map<List<List<DataConfigItem>>>(newData);
                    }
                }
                calculatedFilerGroupParts = data;

                var calculatedFilerGroup = new List<DataConfigItem>();
                // Terms are concatenated in order; each term after the first gets OR on its
                // leading item, while the first keeps the Join it already has.
                if (calculatedFilerGroupParts.Count > 0)
                {
                    calculatedFilerGroup.AddRange(calculatedFilerGroupParts.First());
                    for (int i = 1; i < calculatedFilerGroupParts.Count; i++)
                    {
                        var calculatedFilerGroupPart = calculatedFilerGroupParts[i];
                        calculatedFilerGroupPart.First().Properties.Join = JoinType.OR;
                        calculatedFilerGroup.AddRange(calculatedFilerGroupPart);
                    }
                }
                result.Add(mapper.Map<List<DataConfigItem>>(calculatedFilerGroup));
            }
            var resultFilterGroup = new List<DataConfigItem>();
            if (result.Count > 0)
            {
                var resultPart = result.First();
                // The leading item of the whole result gets no join, and the first item of each
                // later run's block is set to OR so the runs are alternatives.
                resultPart.First().Properties.Join = null;
                resultFilterGroup.AddRange(resultPart);
                for (int i = 1; i < result.Count; i++)
                {
                    var resultPart1 = result[i];
                    resultPart1.First().Properties.Join = JoinType.OR;
                    resultFilterGroup.AddRange(resultPart1);
                }
            }
            return new DataFilterGroup() { DataFilters = resultFilterGroup };
        }

        private static List<List<DataFilterGroup>> GetConjunctionsInFilterGroups(
            List<DataFilterGroup> dataFilterGroups,
            Mapper dataConfigItemMapper)
        {
            var conjunctionGroups = new List<List<DataFilterGroup>>();
            var conjunctionGroup = new List<DataFilterGroup>();
            var filterGroup = dataConfigItemMapper.Map<List<DataFilterGroup>>(dataFilterGroups);
            if (filterGroup != null && filterGroup.Count > 0)
            {
                // The first group and each group's first filter have nothing before them, so their
                // joins are cleared; any later group with no join is then treated as OR.
                filterGroup.First().JoinType = null;
            }
            foreach (var group in filterGroup)
            {
                if (group.DataFilters.Count > 0)
                {
                    group.DataFilters.First().Properties.Join = null;
                }
            }
            foreach (var group in filterGroup.Skip(1).Where(w => w.JoinType == null))
            {
                group.JoinType = JoinType.OR;
            }
            // A group joined by OR closes the current run and opens a new one; any other join
            // keeps the group in the current run. Because the first group's join was just cleared,
            // the first run is never empty.
            foreach (var group in filterGroup)
            {
                if (group.JoinType == JoinType.OR)
                {
                    conjunctionGroups.Add(conjunctionGroup);
                    conjunctionGroup = new List<DataFilterGroup> { group };

                    continue;
                }
                conjunctionGroup.Add(group);
            }
            // Empty input leaves this run empty, so the method returns an empty list.
            if (conjunctionGroup.Count > 0)
            {
                conjunctionGroups.Add(conjunctionGroup);
            }
            return conjunctionGroups;
        }

        /// <summary>
        /// Element i of the result belongs to conjunctionGroup[i] and holds that group's filters
        /// cut into AND-runs at each filter joined by OR; for example x, AND y, OR z gives
        /// [[x,y],[z]].
        /// </summary>
        private static List<List<List<DataConfigItem>>> GetDataConfigItemConjunctionsList(
            List<DataFilterGroup> conjunctionGroup,
            Mapper dataConfigItemMapper)
        {
            var dataConfigItemGroups = new List<List<List<DataConfigItem>>>();
            var dataConfigItemConjunctionGroup = new List<List<DataConfigItem>>();
            foreach (var group in conjunctionGroup)
            {
                var conjuctionGroup = new List<DataConfigItem>();
                foreach (var dataConfigItem in group.DataFilters)
                {
                    if (dataConfigItem.Properties.Join != JoinType.OR)
                    {
                        conjuctionGroup.Add(dataConfigItemMapper.Map<DataConfigItem>(dataConfigItem));
                        continue;
                    }
                    dataConfigItemConjunctionGroup.Add(conjuctionGroup);
                    conjuctionGroup = new List<DataConfigItem>() { dataConfigItemMapper.Map<DataConfigItem>(dataConfigItem) };
                }
                // A group with no filters adds an empty list of runs.
                if (conjuctionGroup.Count > 0)
                {
                    dataConfigItemConjunctionGroup.Add(conjuctionGroup);
                }
                dataConfigItemGroups.Add(dataConfigItemConjunctionGroup);
                dataConfigItemConjunctionGroup = new List<List<DataConfigItem>>();
            }

            return dataConfigItemGroups;
        }
    }

}
