/*
 * Builds a query that fills in OwnerName by matching each catalog entry's OwnerId to a user Id and
 * taking that user's UserName. The result is still an IQueryable, so the join runs wherever the
 * query is finally executed.
 */
using ZaldeTec.Models.IdentityModel;

namespace ZaldeTec.ViewModels.Etl.Sourceable;

/// <summary>
/// Методы расширения типа <see cref="SourceableViewModel"/>
/// </summary>
public static class SourceableViewModelExtensions
{
    /// <summary>
    /// Добавить имена пользователей, создавших сущности каталога
    /// </summary>
    /// <param name="sourceables">Перечень каталогов сущностей</param>
    /// <param name="users">"Таблица" со списком пользователей</param>
    public static IQueryable<SourceableViewModel> AttachOwnerNames(this IQueryable<SourceableViewModel> sourceables,
                                                                   IQueryable<ZaldeTecUser>                users)
    {
        // Both arguments are checked right away, before the deferred query is built.
        ArgumentNullException.ThrowIfNull(sourceables);
        ArgumentNullException.ThrowIfNull(users);

        // The group join followed by DefaultIfEmpty is a left outer join, so entries with no
        // matching user are kept and get a null OwnerName. If two users share an Id, the entry
        // appears once for each of them.
        return from svm in sourceables
               join u in users on svm.OwnerId equals u.Id into userGroup
               from u in userGroup.DefaultIfEmpty()
               select new SourceableViewModel
                      {
                          // A new object is built because the properties are init-only.
                          // DatasourceTypeId is computed from DatasourceType, so it is not set
                          // here.
                          Id                 = svm.Id,
                          SourceableType     = svm.SourceableType,
                          Name               = svm.Name,
                          Description        = svm.Description,
                          OwnerId            = svm.OwnerId,
                          OwnerName          = u != null ? u.UserName : null,
                          DateCreated        = svm.DateCreated,
                          DateModified       = svm.DateModified,
                          IsDirect           = svm.IsDirect,
                          DatasourceType     = svm.DatasourceType,
                          DatasourceCategory = svm.DatasourceCategory
                      };
    }
}
