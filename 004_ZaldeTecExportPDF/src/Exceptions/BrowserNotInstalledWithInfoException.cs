/*
 * Extends BrowserNotInstalledException with an item's Id and Name, which every constructor copies
 * from the tuple. Handlers that catch the base type still catch this one.
 */
namespace ZaldeTec.ExportPDF.Exceptions
{
	public sealed class BrowserNotInstalledWithInfoException : BrowserNotInstalledException
	{
		public int Id { get; }
		public string Name { get; }


		/// <summary>
		/// No message is passed here, so the base parameterless constructor runs.
		/// </summary>
		public BrowserNotInstalledWithInfoException((int Id, string Name) itemInfo)
		{
			Id = itemInfo.Id;
			Name = itemInfo.Name;
		}

		public BrowserNotInstalledWithInfoException((int Id, string Name) itemInfo, string? message) : base(message)
		{
			Id = itemInfo.Id;
			Name = itemInfo.Name;
		}

		public BrowserNotInstalledWithInfoException((int Id, string Name) itemInfo, string? message, Exception? inner) : base(message, inner)
		{
			Id = itemInfo.Id;
			Name = itemInfo.Name;
		}
	}
}
