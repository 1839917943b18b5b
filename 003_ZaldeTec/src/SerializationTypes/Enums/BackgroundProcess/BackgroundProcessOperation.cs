/*
 * Background process operations numbered from 1: Restart is 2, Download 3.
 */
namespace ZaldeTec.SerializationTypes.Enums.BackgroundProcess
{
    public enum BackgroundProcessOperation
    {
        Cancel = 1,
        Restart,
        Download
    }
}
