using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Repositories.RepositoryModel.Interface;


namespace ZaldeTec.Repositories.Implementation.Dashboard
{
    public sealed partial class DashboardItemFieldRepository
    {
        /// <summary>
        /// Создание общей модели детерминанта для построения графиков для репозитория.
        /// </summary>
        /// <param name="dimensionRepositoryModel">Модель детерминанта асинхронного репозитория</param>
        internal static DashboardItemField mer(IFieldRepositoryModel dimensionRepositoryModel) =>
            new()
            {
                Title = dimensionRepositoryModel.Title,
                IsSystem = dimensionRepositoryModel.IsSystem,
                DashboardItemId = dimensionRepositoryModel.DashboardItemId,
                Order = !dimensionRepositoryModel.IsSystem ? dimensionRepositoryModel.Order : default(int?),
                FlatDataKey = dimensionRepositoryModel.FlatDataKey
            };

        /// <summary>
        /// Создание общей модели детерминанта для построения графиков для репозитория.
        /// </summary>
        /// <param name="dimensionRepositoryModel">Модель детерминанта асинхронного репозитория</param>
        /// <param name="dimension">Модель детерминанта метода графика</param>
        internal static DashboardItemField mes(IFieldRepositoryModel dimensionRepositoryModel, DashboardItemDimension dimension)
        {
            // The dimension is set through the navigation rather than a key, so Entity Framework
            // inserts it first and fills the key when changes are saved.
            var dashboardItemField = mer(dimensionRepositoryModel);
            dashboardItemField.Type = GraphDataConfigSchemaType.dimensions;
            dashboardItemField.DashboardItemDimension = dimension;
            return dashboardItemField;
        }

        /// <summary>
        /// Создание общей модели меры для построения графиков для репозитория.
        /// </summary>
        /// <param name="model">Модель поля асинхронного репозитория</param>
        /// <param name="measure">Модель меры графика</param>
        internal static DashboardItemField met(IFieldRepositoryModel model, DashboardItemMeasure measure)
        {
            // The measure is set through the navigation, so its key is filled when changes are
            // saved together with the field.
            var dashboardItemField = mer(model);
            dashboardItemField.Type = GraphDataConfigSchemaType.measures;
            dashboardItemField.DashboardItemMeasure = measure;
            return dashboardItemField;
        }
    }
}
