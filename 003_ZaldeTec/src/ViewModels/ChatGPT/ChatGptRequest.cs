/*
 * Carries the text of a single message sent in a chat request.
 */
namespace ZaldeTec.ViewModels.ChatGPT;

public class ChatGptRequest
{
    public string Message { get; set; }
}
