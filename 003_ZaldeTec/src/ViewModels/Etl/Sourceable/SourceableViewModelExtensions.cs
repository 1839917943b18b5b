/*
 * Adds owner user names to a query of sourceable view models by left-joining it with a user query
 * on owner id; the result stays an IQueryable that runs only when enumerated.
 */
using System;
using System.Linq;
using ZaldeTec.Database.Entities.Identity;
using Microsoft.AspNetCore.Identity;

namespace ZaldeTec.ViewModels.Etl.Sourceable
{
    public static class SourceableViewModelExtensions
    {
        public static IQueryable<SourceableViewModel> AttachOwnerNames(this IQueryable<SourceableViewModel> sourceables, IQueryable<ZaldeTecUser> users)
        {
            // A null query for either argument throws ArgumentNullException before any query is
            // built.
            ArgumentNullException.ThrowIfNull(sourceables, nameof(sourceables));
            ArgumentNullException.ThrowIfNull(users, nameof(users));
            // The group join plus DefaultIfEmpty makes a left outer join, so a sourceable with no
            // matching user is kept, not dropped.
            return from svm in sourceables
                   join u in users on
                       svm.OwnerId equals u.Id into userGroup
                   from u in userGroup.DefaultIfEmpty()
                   select new SourceableViewModel
                   {
                       Id = svm.Id,
                       SourceableType = svm.SourceableType,
                       Name = svm.Name,
                       Description = svm.Description,
                       OwnerId = svm.OwnerId,
                       OwnerName = u != null ?  u.UserName : null,
                       DateCreated = svm.DateCreated,
                       DateModified = svm.DateModified,
                       IsDirect = svm.IsDirect,
                       DatasourceType = svm.DatasourceType,
                       DatasourceCategory = svm.DatasourceCategory,
                       DatasetCreationRestriction = svm.DatasetCreationRestriction,
                   };
        }
    }
}
