using ZaldeTec.Core.Enums.DataConfigsAdditional;
using ZaldeTec.Core.Interfaces.Models;

namespace ZaldeTec.Repositories.RepositoryModel
{
    public sealed record CustomValuesConfigsRepositoryModel : IRepositoryModel<int>
    {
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
