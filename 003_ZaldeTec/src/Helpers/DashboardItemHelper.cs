/*
 * Converts grid coordinates to pixel offsets: x against a fixed 1920-pixel screen width, y by row
 * height.
 */
#nullable enable
namespace ZaldeTec.Helpers;

/// <summary>
/// Дополнительный класс - хелпер
/// </summary>
public static class DashboardItemHelper
{
	public static int ConvertXFromCoordinatesToPixels(
		int xCoordinate,
		int countColumns)
	{
		// Integer division truncates before multiplying: 7 columns give 274 pixels each, so x=2
		// yields 548.
		return xCoordinate * (1920 / countColumns);
	}

	public static int ConvertYFromCoordinatesToPixels(
		int yCoordinate,
		int heightRow)
	{
		return yCoordinate * heightRow;
	}
}
