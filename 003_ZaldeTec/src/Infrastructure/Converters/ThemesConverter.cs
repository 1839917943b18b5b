using System.Linq.Expressions;
using ZaldeTec.Database.Entities;
using ZaldeTec.DTOs.ThemeDTOs;
using ZaldeTec.Infrastructure.Converters.Interfaces;
using ZaldeTec.ViewModels.Theme.AdminPage;
using ZaldeTec.ViewModels.Theme.UserPage;

namespace ZaldeTec.Infrastructure.Converters;
/// <summary>
/// Converte objetos terminados em Theme
/// </summary>
public class ThemesConverter : IThemesConverter
{
	/// <summary>
	/// Converte um objeto DTO de Tema em um objeto de Tema
	/// </summary>
	/// <param name="sourceTheme">Objeto com os dados antigos do tema</param>
	/// <param name="theme">Propriedades a serem convertidas para o Tema</param>
	/// <param name="ownerId">Proprietário do tema e responsável pela última modificação</param>
	public Theme ConvertToTheme(Theme sourceTheme, ThemeDTO theme, string ownerId)
	{
		//Verifica se nao possue valores nulos
		ArgumentNullException.ThrowIfNull(sourceTheme, nameof(sourceTheme));
		ArgumentNullException.ThrowIfNull(theme, nameof(theme));

		// Name is trimmed and a null becomes empty, so the stored name is never null. Description
		// is only null-coalesced, not trimmed.
		sourceTheme.Name = theme.Name?.Trim() ?? string.Empty;
		sourceTheme.Description = theme.Description ?? string.Empty;
		// Configs and Visualizations are assigned as given, so a null in the DTO clears the stored
		// value.
		sourceTheme.FlatConfigs = theme.Configs;
		sourceTheme.Visualizations = theme.Visualizations;
		sourceTheme.IsDefault = theme.IsDefault;
		// Timestamps are UTC. DateCreated and OwnerId are left untouched, so an update keeps the
		// original creation date and owner.
		sourceTheme.DateModified = DateTime.UtcNow;
		// ownerId only sets ModifiedBy here and is not null-checked.
		sourceTheme.ModifiedBy = ownerId;
		// Returns the same instance it was given, after mutating it in place.
		return sourceTheme;
	}

	/// <summary>
	/// Converte uma coleção de temas em um objeto para exibição na UserPage, se espeficilo um userId, passa tbm como active o id de acordo.
	/// </summary>
	/// <param name="themes">Coleção de temas</param>
	/// <param name="currentUserId">Id do usuário atual que está visualizando</param>
	public IEnumerable<UserThemeResponse> ConvertToUserThemeResponseCollection(IEnumerable<Theme> themes, string currentUserId)
	{
		//Verifica se nao possue valores nulos
		ArgumentNullException.ThrowIfNull(themes, nameof(themes));

		//Mapeia uma nova coleção para estrutura da view
		return themes.Select(theme => new UserThemeResponse()
		{
			Id = theme.Id,
			Name = theme.Name,
			Description = theme.Description,
			OwnerName = theme.Owner == null ? theme.OwnerId : theme.Owner.UserName,
			IsOwner = theme.OwnerId == currentUserId,
			IsDefault = theme.IsDefault,
			IsSystem = theme.IsSystem,
			DateCreated = theme.DateCreated,
			DateModified = theme.DateModified,
			ModifiedBy = theme.ModifiedBy,
		}).ToList();
	}

	/// <summary>
	/// Converte um objeto origem de tema em um objeto de destino de exibição de tema na página de administração
	/// </summary>
	public Expression<Func<Theme, ThemeAdminResponse>> ExpressionConvertToThemeAdminResponse(string currentUserId)
		=> theme => new ThemeAdminResponse()
		{
			Id = theme.Id,
			Name = theme.Name,
			Description = theme.Description,
			Configs = theme.FlatConfigs,
			Visualizations = theme.Visualizations,
			OwnerName = theme.Owner == null ? theme.OwnerId : theme.Owner.UserName,
			IsOwner = theme.OwnerId == currentUserId,
			IsDefault = theme.IsDefault,
			IsSystem = theme.IsSystem,
			DateCreated = theme.DateCreated,
			DateModified = theme.DateModified,
			ModifiedBy = theme.ModifiedBy,
		};
}
