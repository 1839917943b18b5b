namespace ZaldeTec.Models;

using Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using ZaldeTec.Database.DbContext;

public static class IGroupedModelExtension
{
    /// <summary>
    /// Валидация принадлежности дочерних моделей к родительской -- Дочерняя модель не может быть доступна вне 
    /// границ принадлежности родительской. C учетом current_user_is_owner, current_user_is_admin, in_system
    /// </summary>
    /// <param name="groupedModel">Валидируемый объект</param>
    /// <param name="dbContext">Контекст БД</param>
    /// <param name="selectedGroups">Набор групп</param>
    /// <returns>Является ли объект валидным</returns>
    public static bool Validate(this IGroupedModel groupedModel, ZaldeTecDatabaseContext dbContext, IEnumerable<int> selectedGroups)
    {
        // No selected groups means no restriction, so every model passes.
        if (selectedGroups == null || selectedGroups.Count() == 0) return true;

        Type modelType = groupedModel.GetType();
        // Reloads the stored entity so the check uses the saved dependants rather than those in
        // the request.
        var model = dbContext.Find(modelType, groupedModel.Id);

        if (model != null)
        {
            foreach (string item in groupedModel.DependantItemNames)
            {
                //Загрузка навигационных свойств для 1 ко многим 
                dbContext.Entry(model).Collection(item).Load();
                // Each name in DependantItemNames must be a collection property of IGroupedModel
                // items on the model type.
                var dependantItems = (IEnumerable<IGroupedModel>)modelType.GetProperty(item).GetValue(model);
                // Rejects if a dependant has groups and none of them is among the selected groups;
                // dependants with no groups pass.
                if (dependantItems != null)
                {
                    //Парсим и сравниваем по пересечению для верификации
                    //Если хотя бы одна модель с группами не пересекается с выбранными группами -- операция остановлена
                    var validationSet = dependantItems
                        .Select(s => s.Groups)
                        .Where(w => !string.IsNullOrEmpty(w))
                        .Select(s => s.Split(",").Select(t => int.Parse(t)).ToArray()).ToArray();
                    //разносим все в множество и валидируем
                    if (validationSet.Any(a => a.Length != 0 && a.Intersect(selectedGroups).Count() == 0))
                        return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Получаeт наименования групп
    /// </summary>
    /// <param name="groupedModel">Валидируемый объект</param>
    /// <param name="groupsDictionary">Словарь групп</param>
    /// <returns>Набор наименований групп</returns>
    public static string[] GetGroupNames(this IGroupedModel groupedModel, Dictionary<int, string> groupsDictionary)
    {
        // A model with no groups, or a missing dictionary, yields an empty array, never null.
        if (string.IsNullOrEmpty(groupedModel.Groups) || groupsDictionary == null)
        {
            return new string[] { };
        }
        // Group ids missing from the dictionary are dropped. A non-numeric id throws
        // FormatException.
        return groupedModel.Groups.Split(",")
            .Select(s => int.Parse(s))
            .Where(w => groupsDictionary.ContainsKey(w))
            .Select(s => groupsDictionary[s])
            .ToArray();
    }


    /// <summary>
    /// Вычисляет пересечение списка моделей чьи группы определены -
    /// Применяется только в случаях когда наблюдается отношение 1 ко многим по типу между моделью и зависимытми моделями (например dashboard и dataset)
    /// </summary>
    /// <param name="linkedGroupedData">Перечень список моделей для вычисления пересечения</param>
    /// <returns>Перечень групп-пересечение</returns>
    public static string CalculateGroupIntersection(this IEnumerable<IGroupedModel> linkedGroupedData)
    {
        // Stays null when no item has groups, which means no group restriction.
        string groups = null;
        IEnumerable<IGroupedModel> filteredGroupedData =
            linkedGroupedData.Where(w => w != null && !string.IsNullOrEmpty(w.Groups));
        // Nulls and models with empty Groups are skipped, so they do not narrow the result.
        if (filteredGroupedData?.Count() > 0)
        {
            // Ids are compared as strings, so "1" and " 1" count as different groups.
            var searchSet = filteredGroupedData.Select(s => s.Groups.Split(",").AsEnumerable());

            // Starts from the first set and intersects the rest. Example: "1,2,3", "2,3", "3,4"
            // gives "3". An empty intersection gives "", not null.
            var intersectionGroups = searchSet
                    .Skip(1)
                    .Aggregate(new HashSet<string>(searchSet.First()),
                        (h, e) => { h.IntersectWith(e); return h; });

            groups = string.Join(",", intersectionGroups);
        }
        return groups;
    }

    /// <summary>
    /// Проверяет содержит ли запись идентификаторы групп в выбранном пользователе
    /// </summary>
    /// <param name="groupedModel">Модели с информацией о группах доступа</param>
    /// <param name="userGroups">Группы пользователя</param>
    /// <returns></returns>
    public static bool IsRecordAvailable(this IGroupedModel groupedModel, IEnumerable<int> userGroups)
    {
        // A record with no groups is open to every user.
        if (string.IsNullOrEmpty(groupedModel.Groups)) return true;
        else
        {
            // Comma-separated ids, for example "1,5"; a non-numeric part throws FormatException.
            int[] recordGroups = groupedModel.Groups.Split(",").Select(s => int.Parse(s)).ToArray();

            // Any single group shared with the user is enough; an empty userGroups denies every
            // grouped record.
            return userGroups.Any(a => recordGroups.Contains(a));
        }
    }
}
