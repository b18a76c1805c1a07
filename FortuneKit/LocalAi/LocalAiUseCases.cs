/*
 * Thin entry points over the local AI interfaces. Polishing passes the text straight through, and
 * the assistant trims the question first. A social-post draft is refused with an explanatory
 * result, before the generator is called, when the topic summary is null, empty or whitespace.
 */
using FortuneKit.LocalAi;

namespace FortuneKit.Application.Operations;

/// <summary>鑑定文を整える（軽量AI、無ければオフライン整形）。</summary>
public sealed class PolishReadingTextUseCase
{
    private readonly ILocalTextPolisher _polisher;

    public PolishReadingTextUseCase(ILocalTextPolisher polisher) => _polisher = polisher;

    public Task<PolishResult> ExecuteAsync(string text, CancellationToken cancellationToken = default) =>
        _polisher.PolishAsync(text, cancellationToken);
}

/// <summary>AIアシスタントへの質問（システム指示は画面側が組み立てる）。</summary>
public sealed class AskAiAssistantUseCase
{
    private readonly ILocalAiChat _chat;

    public AskAiAssistantUseCase(ILocalAiChat chat) => _chat = chat;

    public Task<AiChatAnswer> ExecuteAsync(string systemPrompt, string question, CancellationToken cancellationToken = default) =>
        _chat.AskAsync(systemPrompt, question.Trim(), cancellationToken);
}

/// <summary>SNS投稿の下書き。鑑定結果（要点）が無ければ作らない。</summary>
public sealed class GenerateSocialPostUseCase
{
    private readonly ISocialPostGenerator _generator;

    public GenerateSocialPostUseCase(ISocialPostGenerator generator) => _generator = generator;

    public Task<SocialPostResult> ExecuteAsync(
        string? topicSummary,
        IReadOnlyList<string>? hashtagSeeds,
        IReadOnlyList<string>? forbiddenTerms,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(topicSummary))
        {
            // The refusal is an already completed task with empty text and UsedLocalModel false,
            // so callers handle it like any other result.
            return Task.FromResult(new SocialPostResult("", false, "鑑定結果がないため下書きを作れません。先に鑑定を実行してください。"));
        }
        return _generator.GenerateAsync(
            new SocialPostRequest(topicSummary, hashtagSeeds ?? Array.Empty<string>(), forbiddenTerms ?? Array.Empty<string>()),
            cancellationToken);
    }
}
