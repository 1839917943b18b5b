using ZaldeTec.Core.Interfaces.FileContents;

namespace ZaldeTec.ExportPDF.Contents
{
	/// <summary>
	/// Id and name of the object an export was made from.
	/// </summary>
	public sealed record ExportEntity(int Id, string Name) : ISimpleEntity;
}
