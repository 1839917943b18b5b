using ZaldeTec.Core.Enums;
using ZaldeTec.Infrastructure.Helpers.DirectModeValidation;

namespace ZaldeTec.ViewModels.DataSource;

/// <summary>
/// A type of data source the user may create, with its category.
/// </summary>
public class DataSourceTypeViewModel
{
    public DataSourceType Type { get; set; }

    public DataSourceCategory DataSourceCategory { get; set; }

    /// <summary>
    /// Number of the type.
    /// </summary>
    public int Id => (int)Type;

    /// <summary>
    /// Name of the type.
    /// </summary>
    public string Title => Type.ToString();

    /// <summary>
    /// Name of the category.
    /// </summary>
    public string CategoryName => DataSourceCategory.ToString();

    /// <summary>
    /// Whether data sets of this source type may be direct (queried without loading).
    /// </summary>
    public bool AllowsDirect => !DirectModeValidationConstants.IsDirectModeForbidden(Type);
}
