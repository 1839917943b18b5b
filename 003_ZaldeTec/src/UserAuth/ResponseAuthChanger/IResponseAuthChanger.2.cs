/*
 * Changes the response so that it marks the request as unauthorized.
 */
namespace ZaldeTec.UserAuth.ResponseAuthChanger;

public interface IResponseAuthChanger
{
    void Unauthorize();
}
