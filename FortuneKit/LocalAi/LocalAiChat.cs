/*
 * Wraps one LlamaServerHost.ChatAsync call behind ILocalAiChat. A null reply becomes the fixed
 * unavailable message flagged as not from the model, and any other reply is returned flagged as
 * the model's.
 */
namespace FortuneKit.LocalAi;

/// <summary>アシスタントの回答と、それを軽量AIが書いたか。</summary>
public sealed record AiChatAnswer(string Text, bool UsedLocalModel);

public interface ILocalAiChat
{
    Task<AiChatAnswer> AskAsync(string systemPrompt, string question, CancellationToken cancellationToken = default);
}

/// <summary>軽量AIで答え、使えない・応答しない時は決まった案内文を返す。</summary>
public sealed class LocalAiChatService : ILocalAiChat
{
    private readonly LlamaServerHost _host;
    private readonly string _unavailableMessage;

    public LocalAiChatService(LlamaServerHost host, string unavailableMessage)
    {
        _host = host;
        _unavailableMessage = unavailableMessage;
    }

    public async Task<AiChatAnswer> AskAsync(string systemPrompt, string question, CancellationToken cancellationToken = default)
    {
        var answer = await _host.ChatAsync(systemPrompt, question, 512, cancellationToken);
        // Only null counts as failure, so an empty string from the host is still returned with
        // UsedLocalModel true.
        return answer is null ? new AiChatAnswer(_unavailableMessage, false) : new AiChatAnswer(answer, true);
    }
}
