using ZaldeTec.Core.Enums.DataConfigsAdditional;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.Properties;

namespace ZaldeTec.Repositories.RepositoryModel
{
    public sealed record CustomValuesConfigsRepositoryModel : IRepositoryModel<int>
    {
        public CustomValuesConfigsRepositoryModel() { }

        /// <summary>
        /// One custom value of a dashboard item's config, keyed by the description of its type (the
        /// reverse of the item view's custom value config): a formula given by reference carries its
        /// expression as Id.
        /// </summary>
        public CustomValuesConfigsRepositoryModel(KeyValuePair<string, CustomTypeProperties> config)
        {
            Type = EnumExtensions.GetCustomValuesConfigTypeByString(config.Key);
            ExpressionId = config.Value.Properties.ExpressionId;
            FormulaText = config.Value.Properties.Formula;
            IsSqlMode = config.Value.Properties.IsSqlMode;
            Title = config.Value.Properties.Title;
            IsExpressionReference = config.Value.Properties.Id is not null;
        }

        public int Id { get; set; }
        public int DashboardItemId { get; set; }
        public CustomValuesConfigType Type { get; set; }
        /// <summary>
        /// Nullable, so a config need not point to an expression.
        /// </summary>
        public int? ExpressionId { get; set; }
        public string FormulaText { get; set; }
        /// <summary>
        /// Marks FormulaText as an SQL expression rather than a formula.
        /// </summary>
        public bool IsSqlMode { get; set; }
        public string Title { get; set; }
        public bool IsExpressionReference { get; set; }
    }
}
