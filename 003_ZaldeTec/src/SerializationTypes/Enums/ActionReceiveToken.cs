/*
 * Actions on receiving a token; Redirect is 1, so Unauthorize is 2.
 */
namespace ZaldeTec.SerializationTypes.Enums
{
    public enum ActionReceiveToken
    {
        Redirect = 1,
        Unauthorize
    }
}
