/*
 * Prepares a duplicated dashboard item action to be stored as a new row. Its Id is zeroed so it is
 * treated as a new entity. Its button and image view-settings ids are translated through maps from
 * the old settings ids to the duplicated settings.
 */
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ViewSettings;

namespace ZaldeTec.Infrastructure.Extensions
{
	public static class DashboardItemActionExtensions
	{
		public static DashboardItemAction MapDuplicatingActions(
			this DashboardItemAction target,
			Dictionary<int, DashboardItemButtonViewSettings> buttonMap,
			Dictionary<int, DashboardItemImageViewSettings> imageMap)
		{
			if (buttonMap == null)
				throw new ArgumentNullException(nameof(buttonMap));

			if (imageMap == null)
				throw new ArgumentNullException(nameof(imageMap));

			target.Id = 0;
			target.DashboardItemButtonViewSettingsId = MapButtonId(target.DashboardItemButtonViewSettingsId, buttonMap);
			target.DashboardItemImageViewSettingsId = MapImageId(target.DashboardItemImageViewSettingsId, imageMap);

			return target;
		}

		/// <summary>
		/// A null id stays null, and an id missing from the map also yields null, dropping the
		/// link. For example, old id 7 mapped to settings with Id 42 gives 42.
		/// </summary>
		private static int? MapButtonId(int? oldId, Dictionary<int, DashboardItemButtonViewSettings> map)
		{
			if (oldId == null)
				return null;
			return map.GetValueOrDefault(oldId.Value)?.Id;
		}

		private static int? MapImageId(int? oldId, Dictionary<int, DashboardItemImageViewSettings> map)
		{
			if (oldId == null)
				return null;
			return map.GetValueOrDefault(oldId.Value)?.Id;
		}
	}
}
