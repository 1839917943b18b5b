/*
 * Holds one mutable TGS string for temporary storage.
 */
namespace ZaldeTec.Connectors.ExternalServices.ExternalTokensMemory;

public sealed class TemporaryTokenKeeper
{
    public string TGS { get; set; }
}
