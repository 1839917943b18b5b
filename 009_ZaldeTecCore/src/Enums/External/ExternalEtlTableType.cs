/*
 * External form of EtlTableType, numbered 0 to 3, without its Aggregate member.
 */
namespace ZaldeTec.Core.Enums.External
{
	public enum ExternalEtlTableType
	{
		Dataset = 0,
		Calendar = 1,
		SubDataset = 2,
		SubDatasetsRoot = 3
	}
}
