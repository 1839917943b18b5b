/*
 * Flattens a list of filter groups, whose filters and groups are chained by AND/OR join markers,
 * into one flat filter group in disjunctive normal form: an OR of AND chains.
 * GetConjunctionsInFilterGroups cuts the group list at OR-joined groups into conjunctions of
 * groups. GetDataConfigItemConjunctionsList cuts each group's filters at OR-joined filters into
 * AND runs. GetDisjunctiveNormalFormFilterGroup then distributes AND over OR by crossing those
 * runs across a conjunction's groups, rewriting the join marker on the first filter of each run as
 * pieces are concatenated.
 */
using AutoMapper;
using ZaldeTec.Automapper;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.SerializationTypes.DashboardItem;
using System.Collections.Generic;
using System.Linq;

namespace ZaldeTec.Infrastructure.Extensions
{
    public static class DataFilterGroupsExtensions
    {
        /// <summary>
        /// Worked example: group G1 with filters a AND b OR c, followed by G2 with JoinType AND and
        /// filters d OR e, forms one conjunction. G1 yields runs [a,b],[c] and G2 yields [d],[e],
        /// so the cross product gives [a,b,d],[a,b,e],[c,d],[c,e], which are joined by OR. Each
        /// conjunction's result is then appended with its first filter marked OR, and the first
        /// filter of the output gets a null join.
        /// </summary>
        public static DataFilterGroup GetDisjunctiveNormalFormFilterGroup(this List<DataFilterGroup> dataFilterGroups)
        {
            // A new mapper is built on every call and passed to both helpers.
            MapperConfiguration mapperConfiguration = new MapperConfiguration(cfg => cfg.AddProfile(new DataFilterGroupProfile()));
            Mapper mapper = new Mapper(mapperConfiguration);
            List<List<DataFilterGroup>> conjunctions = GetConjunctionsInFilterGroups(dataFilterGroups, mapper);
            List<List<DataConfigItem>> normalFormList = new List<List<DataConfigItem>>();

            foreach (List<DataFilterGroup> conjunction in conjunctions)
            {
                List<List<List<DataConfigItem>>> conjunctionFormList = GetDataConfigItemConjunctionsList(conjunction, mapper);

                List<List<DataConfigItem>> disjunctiveForm = new List<List<DataConfigItem>>();

                // Holds the runs accumulated so far, starting with the first group's runs. Each
                // later group multiplies their count, so 2 runs times 2 runs gives 4.
                List<List<DataConfigItem>> firstFormList = mapper.Map<List<List<DataConfigItem>>>(conjunctionFormList.First());

                if (conjunctionFormList.Count > 1)
                {
                    for (int filterGroupIndex = 1; filterGroupIndex < conjunctionFormList.Count; filterGroupIndex++)
                    {
                        List<List<DataConfigItem>> newFormList = mapper.Map<List<List<DataConfigItem>>>(conjunctionFormList[filterGroupIndex]);
						List<List<DataConfigItem>> formList = new List<List<DataConfigItem>>();

                        foreach (List<DataConfigItem> firstForm in firstFormList)
						{
							foreach (List<DataConfigItem> newForm in newFormList)
							{
								// Each combination starts from a new list holding the accumulated
								// run, so different combinations never grow the same list.
								List<DataConfigItem> newList = new List<DataConfigItem>(firstForm);
								
								// The appended run's first filter has a null or OR join left from
								// the split, so it is set to AND to make the concatenation read as
								// one AND chain.
								newForm.First().Properties.Join = JoinType.AND;
								newList.AddRange(newForm);
								formList.Add(newList);
							}
						}

                        // If either side has no runs, formList is empty and the product for this
                        // conjunction stays empty from here on; a group with no filters causes
                        // this.
                        firstFormList = mapper.Map<List<List<DataConfigItem>>>(formList);
					}
                }

                disjunctiveForm = firstFormList;

                List<DataConfigItem> conjunctionResultList = new List<DataConfigItem>();

                if (disjunctiveForm.Count > 0)
                {
                    conjunctionResultList.AddRange(disjunctiveForm.First());

                    // Runs after the first are attached by marking their first filter OR.
                    for (int formIndex = 1; formIndex < disjunctiveForm.Count; formIndex++)
                    {
                        List<DataConfigItem> form = disjunctiveForm[formIndex];
                        form.First().Properties.Join = JoinType.OR;
                        conjunctionResultList.AddRange(form);
                    }
                }

                normalFormList.Add(mapper.Map<List<DataConfigItem>>(conjunctionResultList));
            }

            List<DataConfigItem> normalFormResultList = new List<DataConfigItem>();

            if (normalFormList.Count > 0)
            {
                List<DataConfigItem> filterGroup = normalFormList.First();
                // Clearing the first filter's join leaves the flattened group without a leading
                // connector.
                filterGroup.First().Properties.Join = null;
                normalFormResultList.AddRange(filterGroup);

                for (int filterGroupIndex = 1; filterGroupIndex < normalFormList.Count; filterGroupIndex++)
                {
                    List<DataConfigItem> newFilterGroup = normalFormList[filterGroupIndex];
                    newFilterGroup.First().Properties.Join = JoinType.OR;
                    normalFormResultList.AddRange(newFilterGroup);
                }
            }

            return new DataFilterGroup() { DataFilters = normalFormResultList };
        }

        /// <summary>
        /// Groups after the first that have no JoinType count as OR-joined. Each OR group closes
        /// the current conjunction and opens a new one, so join types null, AND, OR, null give the
        /// conjunctions [G1,G2] and [G3,G4].
        /// </summary>
        private static List<List<DataFilterGroup>> GetConjunctionsInFilterGroups(List<ZaldeTec.SerializationTypes.DashboardItem.DataFilterGroup> dataFilterGroups, Mapper dataConfigItemMapper)
        {
            List<List<DataFilterGroup>> conjunctions = new List<List<DataFilterGroup>>();
            List<DataFilterGroup> conjunction = new List<DataFilterGroup>();

            List<DataFilterGroup> conjunctionFilterGroups = dataConfigItemMapper.Map < List<DataFilterGroup>>(dataFilterGroups);

            if (conjunctionFilterGroups != null && conjunctionFilterGroups.Count > 0)
            {
                // Without this, a leading OR group would push the still-empty first conjunction.
                conjunctionFilterGroups.First().JoinType = null;
            }

            foreach (DataFilterGroup filterGroup in conjunctionFilterGroups)
            {
                if (filterGroup.DataFilters.Count > 0)
                {
                    // Clearing each group's first join keeps the split in
                    // GetDataConfigItemConjunctionsList from emitting an empty leading run, so
                    // every run has a first filter.
                    filterGroup.DataFilters.First().Properties.Join = null;
                }
            }

            foreach (DataFilterGroup filterGroup in conjunctionFilterGroups.Skip(1).Where(w => !w.JoinType.HasValue))
            {
                filterGroup.JoinType = JoinType.OR;
            }

            foreach (DataFilterGroup dataFilterGroup in conjunctionFilterGroups)
            {
                switch (dataFilterGroup.JoinType)
                {
                    case JoinType.OR:
                        conjunctions.Add(conjunction);
                        conjunction = new List<DataFilterGroup>() { dataFilterGroup };
                        break;
                    default:
                        conjunction.Add(dataFilterGroup);
                        break;
                }
            }

            // The trailing conjunction is empty only when there were no groups.
            if(conjunction.Count > 0)
            {
                conjunctions.Add(conjunction);
            }

            return conjunctions;
        }

        /// <summary>
        /// Returns the run lists for each group in order: its filters are cut into AND runs at each
        /// OR-joined filter, with each filter passed through the mapper. A group with no filters
        /// yields an empty run list.
        /// </summary>
        private static List<List<List<DataConfigItem>>> GetDataConfigItemConjunctionsList(List<DataFilterGroup> conjunctionGroup, Mapper dataConfigItemMapper)
        {
            List<List<List<DataConfigItem>>> conjunctionFormList = new List<List<List<DataConfigItem>>>();
            List<List<DataConfigItem>> disjunctiveForm = new List<List<DataConfigItem>>();

            foreach (DataFilterGroup filterGroup in conjunctionGroup)
            {
                List<DataConfigItem> conjunctionList = new List<DataConfigItem>();

                foreach (ZaldeTec.Core.SerializationTypes.DashboardItem.DataConfigItem conjunction in filterGroup.DataFilters)
                {
                    switch (conjunction.Properties.Join)
                    {
                        case JoinType.OR:
                            disjunctiveForm.Add(conjunctionList);
                            conjunctionList = new List<ZaldeTec.Core.SerializationTypes.DashboardItem.DataConfigItem> { dataConfigItemMapper.Map<ZaldeTec.Core.SerializationTypes.DashboardItem.DataConfigItem>(conjunction) };
                            break;
                        default:
                            conjunctionList.Add(dataConfigItemMapper.Map<ZaldeTec.Core.SerializationTypes.DashboardItem.DataConfigItem>(conjunction));
                            break;
                    }
                }

                if (conjunctionList.Count > 0)
                {
                    disjunctiveForm.Add(conjunctionList);
                }

                conjunctionFormList.Add(disjunctiveForm);
                disjunctiveForm = new List<List<DataConfigItem>>();
            }

            return conjunctionFormList;
        }
    }
}
