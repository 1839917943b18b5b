/*
 * Builds paged, searchable lists of resource titles, subtitles and ids for a picker, keeping
 * already selected ids in view. GetResourceNamesByResourceType is the entry point. Component
 * requests go to ComponentDashboards, which reads groups directly. Every other type goes through
 * GetResourceDictionary, which queries the database context or the users service. The entry method
 * then filters and sorts the entries, puts selected ones first, keeps subtitles only where titles
 * repeat, takes one page and flags selected entries, adding selected ones that fall outside the
 * page.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using ZaldeTec.Core;
using ZaldeTec.Core.Operations;
using ZaldeTec.Models;
using ZaldeTec.Models.Dto;
using ZaldeTec.Models.Enums;
using ZaldeTec.Services.Interfaces;
using System.Dynamic;
using System.Linq;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.SerializationTypes;

namespace ZaldeTec.Services
{
    public partial class ResourceService : IResourceService
    {
        /// <summary>
        /// Returns the id string of each resource of the given type, mapped to its display title
        /// and subtitle. Subtitles name the parent (directory, application or data source) only for
        /// dashboards, applications, models and data sets; the other types get an empty subtitle.
        /// Any unhandled type, including Component, yields an empty dictionary.
        /// </summary>
        private async Task<Dictionary<string, (string title, string subtitle)>> GetResourceDictionary(ResourceType resourceType, CancellationToken cToken)
        {
            // Personal directories, non-public dashboards and Transform data sets are left out.
            // Application and Model share one query over applications in non-personal directories,
            // and Distinct drops repeated join rows before keying by id.
            return resourceType switch
            {
                ResourceType.Directory => await _db.Directories.Where(x => x.DirectoryType != DirectoryType.Personal)
                                                         .ToDictionaryAsync(key => key.Id.ToString(), value => (value.Name, string.Empty), cToken),
                ResourceType.Dashboard => await _db.Dashboards.Include(x => x.Application)
                                                        .Include(x => x.Application.Directory)
                                                        .Where(x => x.IsPublic)
                                                        .ToDictionaryAsync(key => key.Id.ToString(), value => (value.Name, _localizer["ParentDirectoryApplication", value.Application.Directory.Name, value.Application.Name].ToString()), cToken),
                ResourceType.Application or ResourceType.Model => await _db.Directories.Where(x => x.DirectoryType != DirectoryType.Personal)
                                                                             .Join(_db.Applications, left => left.Id, right => right.DirectoryId, (left, right) => new
                                                                             {
                                                                                 right.Id,
                                                                                 right.Name,
                                                                                 ParentTitle = left.Name
                                                                             })
                                                                             .Distinct()
                                                                             .ToDictionaryAsync(key => key.Id.ToString(), value => (value.Name, _localizer["ParentDirectory", value.ParentTitle].ToString()), cToken),
                ResourceType.DataSet => await _db.DataSets.Include(x => x.DataSource)
                                                   .Where(x => x.Type != DataSetSourceType.Transform)
                                                   .ToDictionaryAsync(key => key.Id.ToString(), value => (value.Name, _localizer["ParentDataSource", value.DataSource.Name].ToString()), cToken),
                ResourceType.DataSource => await _db.DataSources.Include(x => x.DataSets)
                                                     .ToDictionaryAsync(key => key.Id.ToString(), value => (value.Name, string.Empty), cToken),
                ResourceType.User => (await _usersService.GetUserNamesByIdsDictionary(cToken)).ToDictionary(key => key.Key, value => (value.Value, string.Empty)),
                ResourceType.License => await _db.UserLicenses.ToDictionaryAsync(key => key.Id.ToString(), value => (value.Name, string.Empty), cToken),
                ResourceType.Theme => await _db.Themes.ToDictionaryAsync(key => key.Id.ToString(), value => (value.Name, string.Empty), cToken),
                ResourceType.Visualization => await _db.Visualizations.ToDictionaryAsync(key => key.Id.ToString(), value => (value.Name, string.Empty), cToken),
                _ => new Dictionary<string, (string title, string subtitle)>()
            };
        }

        /// <summary>
        /// Lists every group ordered by name as title/id attributes.
        /// </summary>
        private async Task<ResourceAttribute[]> ComponentDashboards(CancellationToken cToken)
        {
            var existingInComponent = await _db.Groups
            .OrderBy(o => o.Name)  // Order by Name in SQL
            .Select(g => new
            {
                title = g.Name,
                value = g.Id.ToString()
            })
            .ToArrayAsync(cToken);

            // Counts how many groups share each name, so repeated names can be told apart below.
            var existedNames = existingInComponent
            .GroupBy(g => g.title)
            .ToDictionary(e => e.Key, e => e.Count());

            return existingInComponent.Select(e =>
            {
                // A name shared by several groups gets an empty subtitle, while a unique name is
                // repeated as its own subtitle. For example, two groups named "Sales" both get "",
                // and a single "Ops" gets "Ops".
                if (existedNames.TryGetValue(e.title, out var _existedTimes) && _existedTimes > 1)
                {
                    return new ResourceAttribute(e.title, string.Empty, e.value);
                }
                else
                {
                    return new ResourceAttribute(e.title, e.title, e.value);
                }
            }).ToArray();

        }

        /// <summary>
        /// Components skip the dictionary, search, selection and paging logic and return every
        /// group.
        /// </summary>
        public async Task<IOperationResult<IEnumerable<ResourceAttribute>>> GetResourceNamesByResourceType(Option option, CancellationToken cToken)
        {
            if (option.ResourceType is ResourceType.Component)
            {
                return OperationResult.CreateResult<IEnumerable<ResourceAttribute>>(await ComponentDashboards(cToken));
            }
            var totalSelected = new List<ResourceAttribute>();

            // Each requested id starts as a placeholder titled "Empty..". The placeholder keeps
            // that title only if the id is not found in the resource dictionary later.
            if (option.ResourceIds is not null && option.ResourceIds.Any())
            {
                // Add selected items FIRST
                totalSelected.AddRange(option.ResourceIds.Select(resourceId =>
                {

                    return new ResourceAttribute("Empty..", string.Empty, resourceId);
                }));
            }

            // The full unfiltered dictionary is kept, so that selected ids can still be resolved
            // even when the search expression hides them.
            var resources = await GetResourceDictionary(option.ResourceType, cToken);

            // Get All results associated with current search
            var response = resources.Select(x => new ResourceAttribute(x.Value.title, x.Value.subtitle, x.Key))
                                    .Where(x => string.IsNullOrEmpty(option.Expression) ||
                                        x.Title.Contains(option.Expression, StringComparison.OrdinalIgnoreCase))
                                    .OrderBy(x => x.Title).ToList();

            // Selected entries lead the list in the order of ResourceIds, followed by matching
            // entries not already selected. An entry therefore never appears twice.
            if (totalSelected.Count != 0)
            {
                // Add selected items
                totalSelected = totalSelected.Select(selectedItem =>
                {
                    if (resources.TryGetValue(selectedItem.Value, out var selectedItemObject))
                    {
                        // ResourceAttribute supports `with`, so each placeholder is replaced by a
                        // copy carrying the real title and subtitle.
                        return selectedItem with { Title = selectedItemObject.title, Subtitle = selectedItemObject.subtitle };
                    }
                    return selectedItem;
                }).ToList();
                totalSelected.AddRange(response.Where(x => !option.ResourceIds.Any(selectedX => selectedX.Equals(x.Value))).ToList());
            }

            // Title counts come from the filtered results only, so a title repeated only among
            // hidden entries counts as unique.
            var existedNames = response.GroupBy(x => x.Title).ToDictionary(e => e.Key, e => e.Count());

            // Enhance results
            var enhancedResult = (totalSelected.Count != 0 ? totalSelected : response).Select(x =>
            {
                // A subtitle is kept only when another filtered entry has the same title. For
                // example, two applications named "Reports" in different directories keep their
                // "ParentDirectory" subtitles, and a unique title loses its subtitle.
                if (existedNames.TryGetValue(x.Title, out var existedTimes) && existedTimes > 1)
                {
                    return new ResourceAttribute(x.Title, x.Subtitle, x.Value);
                }
                else
                {
                    return new ResourceAttribute(x.Title, string.Empty, x.Value);
                }
            });

            // Apply pagination
            response = enhancedResult.Skip((option.Page - 1) * option.RecordPerRequest)
                                                 .Take(option.RecordPerRequest)
                                                 .ToList();

            if (option.ResourceIds is not null && option.ResourceIds.Any())
            {
                foreach (var resource in response)
                {
                    // Flags the entries on this page whose id was requested.
                    resource.Selected = option.ResourceIds.Any(r => r == resource.Value);
                }

                // More requested ids than entries on the page means some selections fell off the
                // page. For example, with 3 ids and a page size of 2, page 1 shows two selected
                // entries and the third is appended.
                if (option.ResourceIds.Count() > response.Count())
                {
                    // Missing selections are rebuilt from the unfiltered dictionary, marked
                    // selected, and merged with the page sorted by title. The result can be longer
                    // than RecordPerRequest.
                    var missingSelections = option.ResourceIds.Where(r => response.All(rs => rs.Value != r))
                                                              .Select(r =>
                                                              {
                                                                  var resource = resources[r];

                                                                  return new ResourceAttribute(resource.title, resource.subtitle, r)
                                                                  {
                                                                      Selected = true
                                                                  };
                                                              });
                    response = response.Concat(missingSelections).OrderBy(r => r.Title).ToList();
                }
            }

            return OperationResult.CreateResult<IEnumerable<ResourceAttribute>>(response);

        }
    }
}
