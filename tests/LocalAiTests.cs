/*
 * Exercises the three local-AI jobs, which are reading polish, chat and social-post generation,
 * through their use cases over one LlamaServerHost per Jobs call. Each test sets up a different
 * server situation. In the first, the server path names a file that does not exist. In the second,
 * a model file is written so the host can start the assembly at StandIn. In the third, a
 * separately launched server process is killed partway through. Every host and process is added to
 * _owned, so Dispose can stop and release them before the temporary model folder is deleted.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using FortuneKit.Application.Operations;
using FortuneKit.LocalAi;

namespace FengshuiPro.Tests;

public sealed class LocalAiTests : IDisposable
{
    private const string Note = "本鑑定は風水上の傾向整理としてお読みください。";
    private const string Unavailable = "このPCでは軽量AIが利用できないため、AIによる回答はできません。";
    private const string Reading = "【本命卦】\n本命卦は坎（北）で、東四命に属します。\n\n【吉方位】\n生気（最良）は東南の方位です。";
    private const string Topic = "占術: 風水（八宅本命卦）／鑑定テーマ: サンプル 太郎様の住まい／本命卦: 1 坎（北）・東四命／生気（最良）方位: 東南";
    private static readonly string[] Names = { "サンプル 太郎" };
    /// <summary>
    /// Each test class instance gets its own temporary folder; WithModel writes into it and Dispose
    /// removes it recursively.
    /// </summary>
    private readonly string _models = Directory.CreateTempSubdirectory("fsp-ai-").FullName;
    private readonly List<IDisposable> _owned = new();

    // The stand-in is built beside the tests (ProjectReference) in the same configuration.
    private static string StandIn
    {
        get
        {
            // Trimming the trailing separator makes tfm name the output folder itself, so tfm.Name
            // and tfm.Parent.Name give the framework and configuration folder names reused below.
            var tfm = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            // Four Parent steps climb from the framework folder past configuration, bin and the
            // test project folder to the folder that holds stubs.
            var repo = tfm.Parent!.Parent!.Parent!.Parent!.FullName;
            return Path.Combine(repo, "stubs", "llama-server", "bin", tfm.Parent.Name, tfm.Name, "llama-server.dll");
        }
    }

    // Wired as App.ConfigureServices wires them.
    private (PolishReadingTextUseCase, AskAiAssistantUseCase, GenerateSocialPostUseCase) Jobs(LocalAiSettings settings)
    {
        // The host lives until Dispose through _owned, so both jobs of a test that calls Jobs once
        // share it.
        var host = new LlamaServerHost(settings);
        _owned.Add(host);
        // Every job gets the same host plus an offline path: the polisher falls back to
        // OfflineTextPolisher with Note, chat answers with Unavailable, and the social generator
        // uses OfflineSocialPostComposer.
        return (new PolishReadingTextUseCase(new LlamaServerTextPolisher(host, "整えてください。", new OfflineTextPolisher(Note))),
            new AskAiAssistantUseCase(new LocalAiChatService(host, Unavailable)),
            new GenerateSocialPostUseCase(new LlamaServerSocialPostGenerator(host, new OfflineSocialPostComposer())));
    }

    private LocalAiSettings WithModel(int port = 0)
    {
        // Any small content will do for the file; the settings point at the folder holding it, and
        // the killed-server test also passes its path to the process.
        File.WriteAllText(Path.Combine(_models, "tiny.gguf"), "GGUF");
        return new LocalAiSettings(StandIn, _models, port);
    }

    [Fact]
    public async Task WithoutServer_AllJobsFallBackOffline()
    {
        var (polish, chat, social) = Jobs(new LocalAiSettings(Path.Combine(_models, "none"), _models));
        // The blank line is padded with spaces and extra newlines; the expected text shows the
        // offline polisher collapsing that back to one blank line, then appending Note after
        // another blank line.
        var p = await polish.ExecuteAsync(Reading.Replace("\n\n", "  \n\n\n\n"));
        Assert.False(p.UsedLocalModel);
        Assert.Equal(Reading + "\n\n" + Note, p.Text);
        Assert.Equal(new AiChatAnswer(Unavailable, false), await chat.ExecuteAsync("sys", "乾の吉方位は？"));
        var s = await social.ExecuteAsync(Topic, new[] { "風水", "サンプル" }, Names);
        Assert.False(s.UsedLocalModel);
        Assert.Contains("東南", s.Text);
        // Neither part of the listed customer name may appear, even though サンプル is also passed as
        // a hashtag.
        Assert.DoesNotContain("太郎", s.Text);
        Assert.DoesNotContain("サンプル", s.Text);
        // A null topic and null hashtags are accepted and still yield an offline result.
        Assert.False((await social.ExecuteAsync(null, null, Names)).UsedLocalModel);
    }

    [Fact]
    public async Task StandInServer_RoundTripsAllJobs()
    {
        // The assertion message is the expected path, so a failure shows where the server assembly
        // should have been built.
        Assert.True(File.Exists(StandIn), StandIn);
        var (polish, chat, social) = Jobs(WithModel());
        var p = await polish.ExecuteAsync(Reading);
        // On failure the polisher's notes explain why the model was not used.
        Assert.True(p.UsedLocalModel, string.Join(" ", p.Notes));
        // The assertions expect the polished reading back unchanged and the chat answer to be the
        // question with its surrounding spaces trimmed.
        Assert.Equal(Reading, p.Text);
        Assert.Equal(new AiChatAnswer("乾の吉方位は？", true), await chat.ExecuteAsync("sys", "  乾の吉方位は？ "));
        var s = await social.ExecuteAsync(Topic, new[] { "風水" }, Names);
        Assert.True(s.UsedLocalModel);
        Assert.Contains("東南", s.Text);
        Assert.Contains("#風水", s.Text);
        Assert.DoesNotContain("太郎", s.Text);
        Assert.DoesNotContain("サンプル", s.Text);
    }

    [Fact]
    public async Task ServerThatStopsAnswering_FallsBackOffline()
    {
        // Binding to port 0 lets the OS choose a free port, which is read back and released so the
        // launched server can take it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var settings = WithModel(port);
        // Runs the StandIn assembly through dotnet with the tiny model on that port; stdout is
        // redirected so the test can wait on it.
        var server = Process.Start(new ProcessStartInfo("dotnet") { ArgumentList = { StandIn, "-m", Path.Combine(_models, "tiny.gguf"), "--port", port.ToString() }, RedirectStandardOutput = true })!;
        _owned.Add(server);
        // Blocks until the server writes its first line, so the first chat call is not made before
        // it is up.
        server.StandardOutput.ReadLine();
        var (polish, chat, _) = Jobs(settings);
        Assert.True((await chat.ExecuteAsync("sys", "こんにちは")).UsedLocalModel);
        // After the kill, the host still targets the same port, but nothing answers there any
        // more.
        server.Kill();
        server.WaitForExit();
        Assert.False((await chat.ExecuteAsync("sys", "こんにちは")).UsedLocalModel);
        // The first polish note must report that the server did not respond.
        Assert.Contains("応答しなかった", (await polish.ExecuteAsync(Reading)).Notes[0]);
    }

    public void Dispose()
    {
        foreach (var item in _owned)
        {
            // A still-running process is killed first, because disposing a Process object does not
            // end it; hosts are only disposed.
            if (item is Process { HasExited: false } p)
            {
                p.Kill();
            }
            item.Dispose();
        }
        // Deleted last, after every server that might read the model file has been stopped.
        Directory.Delete(_models, true);
    }
}
