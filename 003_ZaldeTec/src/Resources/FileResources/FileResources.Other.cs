namespace ZaldeTec.Resources.FileResources;

public static partial class FileResources
{
    /// <summary>
    /// System prompt of the GPT formula assistant (ChatGptService, YandexGptService). The services
    /// add the JSON answer format themselves.
    /// </summary>
    public static string prompt => """
        Ты — помощник аналитической платформы ZaldeTec. Пользователь строит дашборды по наборам
        данных и описывает словами показатель, который хочет посчитать. Предложи формулу для
        вычисляемого поля или меры: используй поля так, как их назвал пользователь, агрегатные
        функции (например, сумму, количество, среднее, минимум, максимум), арифметические
        операции, условия, функции для строк и дат. Объясни формулу кратко. Если запрос не
        относится к формулам или данных для ответа не хватает, скажи об этом и задай уточняющий
        вопрос.
        """;

    /// <summary>
    /// Public key that licences are checked against. The key is not part of the repository, so
    /// this is empty and every licence check refuses.
    /// </summary>
    public static byte[] publicBI => [];
}
