/*
 * Business exception that carries an item's numeric Id and Name along with the usual message and
 * inner exception. Every constructor copies both tuple elements into read-only properties.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.ExportPDF.Exceptions
{
	public sealed class AccessDeniedWithExportException : BusinessException
	{
		public int Id { get; }
		public string Name { get; }


		/// <summary>
		/// No message is passed here, so the base type's parameterless constructor runs.
		/// </summary>
		public AccessDeniedWithExportException((int Id, string Name) itemInfo)
		{
			Id = itemInfo.Id;
			Name = itemInfo.Name;
		}

		public AccessDeniedWithExportException((int Id, string Name) itemInfo, string? message) : base(message)
		{
			Id = itemInfo.Id;
			Name = itemInfo.Name;
		}

		public AccessDeniedWithExportException((int Id, string Name) itemInfo, string? message, Exception? inner) : base(message, inner)
		{
			Id = itemInfo.Id;
			Name = itemInfo.Name;
		}
	}
}
