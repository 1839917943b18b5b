namespace ZaldeTec.UserAuth.ResponseAuthChanger;

/// <summary>
///     Интерфейс для изменения заголовок http запроса ответа :)
///     Нужен для правильной работы аутентификации
/// </summary>
public interface IResponseAuthChanger
{
    /// <summary>
    ///     Установка кода 401 - Не Авторизован
    /// </summary>
    void Unauthorize();
}
