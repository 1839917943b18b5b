/*
 * Carries a reply's message text together with a formula string.
 */
namespace ZaldeTec.ViewModels.ChatGPT;

public class ChatGptResponse
{
    public string Message { get; set; }

    public string Formula { get; set; }
}
