/*
 * Builds the dependency-injection container, then either runs one command-line mode and shuts down
 * with an exit code, or opens the main window. OnStartup checks the arguments in a fixed order,
 * and the first mode that matches wins. The modes are license tooling, QA seeding, self, AI, chat
 * and social-post tests, PNG rendering of a screen, and a long series of PDF, text, ics and batch
 * exports. Each mode resolves the singleton ShellViewModel or use cases from the one container,
 * fills in intake fields, calls an exporter, and writes a result JSON beside the output so scripts
 * can check it. Premium-only tools pass through GuardProTool first.
 */
using System.IO;
using System.Diagnostics;
using System.Windows;
using FortuneKit.Application.Customers;
using FortuneKit.Application.Operations;
using FortuneKit.Application.Practice;
using FortuneKit.Application.Startup;
using FortuneKit.Diagnostics;
using FortuneKit.Domain;
using FortuneKit.Data.Practice;
using FortuneKit.Licensing;
using FortuneKit.LocalAi;
using FortuneKit.Presentation.Services;
using FortuneKit.Security;
using FortuneKit.Wpf;
using FortuneKit.Wpf.Services;
using FengshuiPro.Application.Operations;
using FengshuiPro.Application.RuleSets;
using FengshuiPro.Core.Calculation;
using FengshuiPro.Core.Domain;
using FengshuiPro.Core.Services;
using FengshuiPro.Pdf;
using FengshuiPro.Presentation.Navigation;
using FengshuiPro.Presentation.ViewModels;
using FengshuiPro.Rulesets;
using Microsoft.Extensions.DependencyInjection;

namespace FengshuiPro.Desktop;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Root container, built once in OnStartup and disposed in OnExit. It stays null until
    /// OnStartup builds it, which is why OnExit uses the null-conditional call.
    /// </summary>
    private ServiceProvider? _serviceProvider;

    protected override void OnStartup(StartupEventArgs e)
    {
        // Runs before base.OnStartup and before the container is built, so whatever culture
        // setting it applies is in place before any date text below is parsed or formatted.
        FortuneKit.Application.Startup.AppCulture.EnsureGregorianCalendar();
        base.OnStartup(e);
        // 高度鑑定ライブラリ（プロプレミアム版専用）の有効化は、ここが唯一の場所です。
        // 無料版・プロ版ではライブラリが組み立てられず、本文には従来の鑑定が一切混ざりません。
        FengshuiPro.Text.Library.PremiumReadingLibrary.Enabled = FengshuiPro.Presentation.Navigation.AppEdition.IsPremium;
        // The container is built before any argument is examined because every command-line
        // branch, and the normal window path, resolves its services from it.
        var services = new ServiceCollection();
        ConfigureServices(services);
        _serviceProvider = services.BuildServiceProvider();

        // TryGetArgValue returns null when the flag is absent, and also when the flag is the last
        // argument with no value and no "=" form. A bare trailing "--license-keygen" therefore
        // falls through to the next checks.
        var licenseKeygenDir = TryGetArgValue(e.Args, "--license-keygen");
        if (licenseKeygenDir is not null)
        {
            LicenseCli.GenerateKeys(licenseKeygenDir);
            // Shutdown only asks the application to end and does not leave OnStartup. The return
            // that follows each Shutdown is what stops execution from reaching the next branch or
            // showing the window.
            Shutdown(0);
            return;
        }

        // Contains matches a whole argument exactly and case-sensitively, unlike TryGetArgValue.
        // "--LICENSE-ISSUE" or "--license-issue=x" will not enter this branch.
        if (e.Args.Contains("--license-issue"))
        {
            // A missing --key, --request or --out is passed on as null. Only the reason has a
            // default, "purchase".
            LicenseCli.IssueToken(
                keyDir: TryGetArgValue(e.Args, "--key"),
                requestPath: TryGetArgValue(e.Args, "--request"),
                reason: TryGetArgValue(e.Args, "--reason") ?? "purchase",
                outputPath: TryGetArgValue(e.Args, "--out"));
            Shutdown(0);
            return;
        }

        if (e.Args.Contains("--license-batch"))
        {
            // The count falls back to 100 when --count is absent or not an integer. For example
            // "--count 25" gives 25 and "--count abc" gives 100. A negative number is passed
            // through as it is.
            int count = int.TryParse(TryGetArgValue(e.Args, "--count"), out var c) ? c : 100;
            // The prefix defaults to "FSP" when --prefix is not given.
            LicenseCli.GenerateBatch(
                keyDir: TryGetArgValue(e.Args, "--key"),
                count: count,
                outputDir: TryGetArgValue(e.Args, "--out"),
                prefix: TryGetArgValue(e.Args, "--prefix") ?? "FSP");
            Shutdown(0);
            return;
        }

        var licenseRequestPath = TryGetArgValue(e.Args, "--license-request");
        if (licenseRequestPath is not null)
        {
            // Device info is the machine name and user name joined by "|", for example
            // "PC01|taro". It is paired with the fixed label "PRO-LICENSE", and the resulting
            // request code replaces any existing content of the target file.
            var bootDeviceInfo = Environment.MachineName + "|" + Environment.UserName;
            var request = _serviceProvider.GetRequiredService<CreateManualActivationRequestUseCase>()
                .Execute("PRO-LICENSE", bootDeviceInfo);
            File.WriteAllText(licenseRequestPath, request.RequestCode);
            Shutdown(0);
            return;
        }

        var licenseActivateCode = TryGetArgValue(e.Args, "--license-activate");
        if (licenseActivateCode is not null)
        {
            // The code is trimmed so that surrounding whitespace or a trailing newline from a
            // pasted value does not reach activation.
            var status = _serviceProvider.GetRequiredService<ActivateLicenseUseCase>().Execute(licenseActivateCode.Trim());
            // The summary is prefixed "ACTIVATED: " or "FAILED: " before the status detail. It
            // goes to the console and, when --out is given, also to that file.
            var summary = status.IsActivated ? "ACTIVATED: " + status.Detail : "FAILED: " + status.Detail;
            Console.WriteLine(summary);
            var outPath = TryGetArgValue(e.Args, "--out");
            if (outPath is not null)
            {
                File.WriteAllText(outPath, summary + Environment.NewLine);
            }
            // The exit code is 1 on a failed activation, so a calling script can branch on it
            // without reading the summary.
            Shutdown(status.IsActivated ? 0 : 1);
            return;
        }

        // QA用のサンプルデータ投入（環境変数 FENGSHUI_PRO_DATA_DIR が指定されている時のみ・本番顧客DBには作成しない）
        if (e.Args.Contains("--qa-seed"))
        {
            // RunQaSeed returns false when the isolation environment variable is unset, which maps
            // to exit code 1.
            Shutdown(RunQaSeed(_serviceProvider) ? 0 : 1);
            return;
        }

        var selfTestPath = TryGetArgValue(e.Args, "--self-test");
        if (selfTestPath is not null)
        {
            // The self test always exits 0. Pass or fail is recorded only in the JSON it writes.
            // The AI, chat and social tests below behave the same way.
            RunSelfTest(_serviceProvider, selfTestPath);
            Shutdown(0);
            return;
        }

        var aiTestPath = TryGetArgValue(e.Args, "--ai-test");
        if (aiTestPath is not null)
        {
            RunAiTest(_serviceProvider, aiTestPath);
            Shutdown(0);
            return;
        }

        var chatTestPath = TryGetArgValue(e.Args, "--chat-test");
        if (chatTestPath is not null)
        {
            // When --q is absent, the fixed sample question is sent.
            RunChatTest(_serviceProvider, chatTestPath, TryGetArgValue(e.Args, "--q") ?? "本命卦が乾の人に向く方位は？");
            Shutdown(0);
            return;
        }

        var socialTestPath = TryGetArgValue(e.Args, "--social-test");
        if (socialTestPath is not null)
        {
            RunSocialPostTest(_serviceProvider, socialTestPath);
            Shutdown(0);
            return;
        }

        var renderUiPath = TryGetArgValue(e.Args, "--render-ui");
        if (renderUiPath is not null)
        {
            // The screen defaults to "chart". The birth, time, name and rule-set values may be
            // null, and RenderUi skips any that are blank.
            RenderUi(_serviceProvider, renderUiPath, TryGetArgValue(e.Args, "--screen") ?? "chart",
                TryGetArgValue(e.Args, "--birth"), TryGetArgValue(e.Args, "--time"), TryGetArgValue(e.Args, "--name"),
                TryGetArgValue(e.Args, "--ruleset"));
            Shutdown(0);
            return;
        }

        var exportSamplePdfDir = TryGetArgValue(e.Args, "--export-sample-pdf");
        if (exportSamplePdfDir is not null)
        {
            // --trial is a presence-only flag matched exactly. The PDF kind text may be null,
            // which selects the standard report.
            var ok = ExportSamplePdf(_serviceProvider, exportSamplePdfDir, TryGetArgValue(e.Args, "--pdf-kind"), e.Args.Contains("--trial"));
            Shutdown(ok ? 0 : 1);
            return;
        }

        var exportCalendarPdfDir = TryGetArgValue(e.Args, "--export-calendar-pdf");
        if (exportCalendarPdfDir is not null)
        {
            // Each export helper returns true only when it considers its output produced, and that
            // result becomes exit code 0 or 1.
            Shutdown(ExportCalendarPdf(_serviceProvider, exportCalendarPdfDir, e.Args) ? 0 : 1);
            return;
        }

        var exportTakujitsuPdfDir = TryGetArgValue(e.Args, "--export-takujitsu-pdf");
        if (exportTakujitsuPdfDir is not null)
        {
            Shutdown(ExportTakujitsuPdf(_serviceProvider, exportTakujitsuPdfDir, e.Args) ? 0 : 1);
            return;
        }

        var exportTechoPdfDir = TryGetArgValue(e.Args, "--export-techo-pdf");
        if (exportTechoPdfDir is not null)
        {
            Shutdown(ExportTechoPdf(_serviceProvider, exportTechoPdfDir, e.Args) ? 0 : 1);
            return;
        }

        var exportDiffPdfDir = TryGetArgValue(e.Args, "--export-diff-pdf");
        if (exportDiffPdfDir is not null)
        {
            Shutdown(ExportDiffPdf(_serviceProvider, exportDiffPdfDir, e.Args) ? 0 : 1);
            return;
        }

        var exportRuleSetPdfDir = TryGetArgValue(e.Args, "--export-ruleset-pdf");
        if (exportRuleSetPdfDir is not null)
        {
            Shutdown(ExportRuleSetPdf(_serviceProvider, exportRuleSetPdfDir, e.Args) ? 0 : 1);
            return;
        }

        var exportFamilyPdfDir = TryGetArgValue(e.Args, "--export-family-pdf");
        if (exportFamilyPdfDir is not null)
        {
            Shutdown(ExportFamilyPdf(_serviceProvider, exportFamilyPdfDir, e.Args) ? 0 : 1);
            return;
        }

        var exportMailDraftDir = TryGetArgValue(e.Args, "--export-mail-draft");
        if (exportMailDraftDir is not null)
        {
            Shutdown(ExportMailDraft(_serviceProvider, exportMailDraftDir, e.Args) ? 0 : 1);
            return;
        }

        var exportLecturerKitDir = TryGetArgValue(e.Args, "--export-lecturer-kit");
        if (exportLecturerKitDir is not null)
        {
            Shutdown(ExportLecturerKit(_serviceProvider, exportLecturerKitDir, e.Args) ? 0 : 1);
            return;
        }

        var exportFollowUpDir = TryGetArgValue(e.Args, "--export-followup");
        if (exportFollowUpDir is not null)
        {
            Shutdown(ExportFollowUp(_serviceProvider, exportFollowUpDir, e.Args) ? 0 : 1);
            return;
        }

        var exportPrepSheetDir = TryGetArgValue(e.Args, "--export-prepsheet");
        if (exportPrepSheetDir is not null)
        {
            Shutdown(ExportPrepSheet(_serviceProvider, exportPrepSheetDir, e.Args) ? 0 : 1);
            return;
        }

        var exportSnsDir = TryGetArgValue(e.Args, "--export-sns");
        if (exportSnsDir is not null)
        {
            Shutdown(ExportSns(_serviceProvider, exportSnsDir, e.Args) ? 0 : 1);
            return;
        }

        var exportMonthlyPdfDir = TryGetArgValue(e.Args, "--export-monthly-pdf");
        if (exportMonthlyPdfDir is not null)
        {
            Shutdown(ExportMonthlyPdf(_serviceProvider, exportMonthlyPdfDir, e.Args) ? 0 : 1);
            return;
        }

        var exportTextDir = TryGetArgValue(e.Args, "--export-text");
        if (exportTextDir is not null)
        {
            Shutdown(ExportTextReport(_serviceProvider, exportTextDir, e.Args) ? 0 : 1);
            return;
        }

        var exportIcsDir = TryGetArgValue(e.Args, "--export-ics");
        if (exportIcsDir is not null)
        {
            Shutdown(ExportIcs(_serviceProvider, exportIcsDir, e.Args) ? 0 : 1);
            return;
        }

        var exportBatchDir = TryGetArgValue(e.Args, "--export-batch");
        if (exportBatchDir is not null)
        {
            Shutdown(ExportBatch(_serviceProvider, exportBatchDir, e.Args) ? 0 : 1);
            return;
        }

        // ShellViewModel is a singleton, so the instance adjusted here by --open-screen is the
        // same one any later resolution in this process receives.
        var shell = _serviceProvider.GetRequiredService<ShellViewModel>();
        // --open-screen lets automation start on a chosen screen. Apart from the activation
        // screens, ApplyScreen also marks the shell as activated.
        var automationScreen = TryGetArgValue(e.Args, "--open-screen");
        if (automationScreen is not null)
        {
            ApplyScreen(shell, automationScreen);
        }

        // Runs before the main window is created and shown, and is called with no owner window.
        ModelDownloadDialog.EnsureModel(FengshuiAppPlatform.LocalAi, null);

        var window = _serviceProvider.GetRequiredService<MainWindow>();
        window.Show();
        // The update check starts only after Show, once the window exists to be passed in, with
        // the fixed product identifier and a true flag.
        UpdatePrompt.StartBackgroundCheck(window, "fengshui-pro", true);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Disposing the provider also disposes the singletons it created that implement
        // IDisposable. It runs on every exit path, including the command-line modes that call
        // Shutdown.
        _serviceProvider?.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// Registers every service. Stores, exporters, the calculation engine, the AI host, the shell
    /// and the main window are singletons, and the use cases are transient. Factory lambdas run
    /// only on first resolution, so a path or option they read is captured at that moment.
    /// </summary>
    private static void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<IEnvironmentProbe>(_ => new SystemEnvironmentProbe("FengshuiPro"));
        services.AddSingleton<IDiagnosticsService, DiagnosticsService>();
        services.AddSingleton<ILicenseService, LicenseService>();
        // ライセンスマネージャーは WPF exe 内蔵の公開鍵PEMで署名トークンを検証します。
        services.AddSingleton<ILicenseManager>(sp => new LicenseManager(
            sp.GetRequiredService<ILicenseService>(),
            "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEcKP9x0JQ389Uz+1noi2RJyPA1P30\nD/s/ejWxCM4LWuy/1WL4saQGZToDg5GX0nLam/q55HouHac/zdTAjPlvIQ==\n-----END PUBLIC KEY-----\n",
            FengshuiAppPlatform.LicenseTokenPath));
        // The user rule-set store is created without a path argument.
        services.AddSingleton<IUserRuleSetStore>(_ => new JsonUserRuleSetStore());
        // The catalog receives the same user rule-set store singleton that any other consumer
        // resolves.
        services.AddSingleton<IRuleSetCatalog>(sp =>
            new DefaultRuleSetCatalog(sp.GetRequiredService<IUserRuleSetStore>()));
        services.AddSingleton<IFengshuiCalculationEngine, FengshuiCalculationEngine>();
        services.AddSingleton<FengshuiPro.Application.Readings.IProfessionalReadingTextGenerator, FengshuiPro.Text.ProfessionalReadingTextGenerator>();
        services.AddSingleton<FengshuiPro.Application.Readings.ICompatibilityReadingTextGenerator, FengshuiPro.Text.CompatibilityReadingTextGenerator>();
        // The layout store and the other JSON stores below each take their file path from
        // FengshuiAppPlatform when first resolved.
        services.AddSingleton<IReportLayoutStore>(_ => new JsonReportLayoutStore(FengshuiAppPlatform.ReportLayoutPath));
        services.AddSingleton<IReadingReportExporter, FengshuiPdfReportExporter>();
        services.AddSingleton<IFengshuiCalendarPdfExporter, FengshuiCalendarPdfExporter>();
        services.AddSingleton<IFengshuiTakujitsuPdfExporter, FengshuiTakujitsuPdfExporter>();
        services.AddSingleton<IFengshuiTechoPdfExporter, FengshuiTechoPdfExporter>();
        services.AddSingleton<IFengshuiDiffPdfExporter, FengshuiDiffPdfExporter>();
        services.AddSingleton<ICockpitNoteStore>(_ => new JsonCockpitNoteStore(FengshuiAppPlatform.CockpitNotesPath));
        services.AddSingleton<IRuleSetComparisonPdfExporter, FengshuiPro.Pdf.RuleSetComparisonPdfExporter>();
        services.AddSingleton<IFamilyMatrixPdfExporter, FengshuiPro.Pdf.FamilyMatrixPdfExporter>();
        services.AddSingleton<ILecturerKitPdfExporter, FengshuiPro.Pdf.LecturerKitPdfExporter>();
        services.AddSingleton<IMonthlyDeepReportPdfExporter, FengshuiPro.Pdf.MonthlyDeepReportPdfExporter>();
        services.AddSingleton<IMailTemplateStore>(_ => new JsonMailTemplateStore(FengshuiAppPlatform.MailTemplatesPath));
        services.AddSingleton<IMailReadingPdfExporter, FengshuiPro.Pdf.MailReadingPdfExporter>();
        services.AddSingleton<IFollowUpLetterPdfExporter, FengshuiPro.Pdf.FollowUpLetterPdfExporter>();
        services.AddSingleton<IPrepSheetPdfExporter, FengshuiPro.Pdf.PrepSheetPdfExporter>();
        services.AddSingleton<ISnsCardImageExporter, FengshuiPro.Desktop.Rendering.SnsCardImageExporter>();
        services.AddSingleton<ITextReportExporter, FengshuiPro.Pdf.TextReportExporter>();
        services.AddSingleton<IIcsExporter, FengshuiPro.Pdf.IcsExporter>();
        // No separate previewer is created. The exporter singleton is cast, so both interfaces
        // share one instance. If the registered exporter type did not implement
        // IReadingReportPreviewer, resolving this would throw an InvalidCastException.
        services.AddSingleton<IReadingReportPreviewer>(sp => (IReadingReportPreviewer)sp.GetRequiredService<IReadingReportExporter>());
        services.AddSingleton<IConfirmationDialog, WpfConfirmationDialog>();
        services.AddTransient<DeleteCustomerUseCase>();
        // 任意機能＝内蔵アプリ文章整形（llama-server 選択制・入っていなければオフライン整形へフォールバック）
        services.AddSingleton(_ => new LlamaServerHost(FengshuiAppPlatform.LocalAi));
        // The polisher receives the host, a fixed Japanese instruction text that asks for
        // wording-only edits with the technical terms and section headings kept, and an offline
        // polisher with a fixed closing sentence to use when the local model is not available.
        services.AddSingleton<ILocalTextPolisher>(sp => new LlamaServerTextPolisher(
            sp.GetRequiredService<LlamaServerHost>(),
            "あなたは風水の鑑定文を整える日本語の編集者です。渡された鑑定文を、意味・事実・占いの判断を一切変えずに、より自然で読みやすい敬体の日本語へ整えてください。本命卦・八宅・東四命・西四命・生気・天医・延年・伏位・禍害・六殺・五鬼・絶命・玄空飛星・三元九運・太歳・歳破などの占い専門用語は意味を解釈し直さず、そのままの表記で残すこと。新しい主張・断定・運勢の予言・誇張は決して追加しないこと。同じ内容を繰り返さないこと。セクション見出し【...】と文章の構成はそのまま保つこと。出力は整えた鑑定文の本文のみとし、説明や前置き・箇条書き化は行わないこと。",
            new FortuneKit.LocalAi.OfflineTextPolisher("本鑑定は風水上の傾向整理としてお読みください。")));
        // The chat service receives the shared host and a fixed reply for machines where the
        // lightweight model cannot run.
        services.AddSingleton<ILocalAiChat>(sp => new FortuneKit.LocalAi.LocalAiChatService(sp.GetRequiredService<LlamaServerHost>(), "このPCでは軽量AIが利用できないため、AIによる回答はできません。操作方法は「お読みください」ガイド、占いの用語は「マスタ」→「用語辞典」をご覧ください。"));
        services.AddTransient<AskAiAssistantUseCase>();
        // 任意機能＝SNS投稿文生成（軽量AIが使えなければオフライン文面へ）
        services.AddSingleton<OfflineSocialPostComposer>();
        services.AddSingleton<ISocialPostGenerator>(sp => new LlamaServerSocialPostGenerator(
            sp.GetRequiredService<LlamaServerHost>(),
            sp.GetRequiredService<OfflineSocialPostComposer>()));
        services.AddTransient<GenerateSocialPostUseCase>();
        // The practitioner profile store takes its path and a default profile from the branding
        // class. Every export below loads the profile through this store.
        services.AddSingleton<IPractitionerProfileStore>(_ => new JsonPractitionerProfileStore(FengshuiAppPlatform.PractitionerProfilePath, FengshuiPro.Application.Operations.FengshuiBranding.DefaultProfile));
        // アプリ状態（初回起動など）の保存先
        services.AddSingleton<IAppStateStore>(_ => new JsonAppStateStore(FengshuiAppPlatform.AppStatePath));
        services.AddSingleton<ISaveLocationPicker, WpfSaveLocationPicker>();
        // The backup factory below resolves SqliteDataOptions, so this instance registration is
        // what provides it, and its DatabasePath decides which database file is backed up.
        services.AddSingleton(FengshuiAppPlatform.CreateDataOptions());
        services.AddSingleton<IApplicationBackupService>(provider => new EncryptedBackupService(
            provider.GetRequiredService<FortuneKit.Data.Sqlite.SqliteDataOptions>().DatabasePath,
            FengshuiAppPlatform.BackupFormat));
        // The connection factory and both repositories are singletons and share the same data
        // options.
        services.AddSingleton<FortuneKit.Data.Sqlite.ISqliteConnectionFactory, FortuneKit.Data.Sqlite.SqliteConnectionFactory>();
        services.AddSingleton<FortuneKit.Application.Customers.ICustomerRepository, FortuneKit.Data.Customers.SqliteCustomerRepository>();
        services.AddSingleton<IPracticeRepository, SqlitePracticeRepository>();
        services.AddTransient<RunFirstDiagnosticsUseCase>();
        services.AddTransient<CreateManualActivationRequestUseCase>();
        services.AddTransient<GetLicenseStatusUseCase>();
        services.AddTransient<ActivateLicenseUseCase>();
        services.AddTransient<GetRuleSetsUseCase>();
        services.AddTransient<GetStartupRouteUseCase>();
        services.AddTransient<InitializeCustomerStoreUseCase>();
        services.AddTransient<SearchCustomersUseCase>();
        services.AddTransient<CreateCustomerUseCase>();
        services.AddTransient<UpdateCustomerUseCase>();
        services.AddTransient<CreateReadingSessionUseCase>();
        services.AddTransient<ListReadingSessionsUseCase>();
        services.AddTransient<FengshuiPro.Application.Readings.ExecuteReadingUseCase>();
        services.AddTransient<ExportPdfReportUseCase>();
        services.AddTransient<CreateBackupUseCase>();
        services.AddTransient<RestoreBackupUseCase>();
        services.AddTransient<PolishReadingTextUseCase>();
        services.AddTransient<InitializePracticeStoreUseCase>();
        services.AddTransient<CreateAppointmentUseCase>();
        services.AddTransient<ListAppointmentsUseCase>();
        services.AddTransient<GetRevenueSummaryUseCase>();
        services.AddTransient<GetMonthlyRevenueUseCase>();
        // Shell and window are singletons, so every helper in a run that resolves ShellViewModel
        // works on the same object and sees earlier changes to it.
        services.AddSingleton<ShellViewModel>();
        services.AddSingleton<MainWindow>();
    }

    /// <summary>
    /// Accepts both "--key value" and "--key=value", matching case-insensitively and returning the
    /// first hit from the left. In the space form the following argument is returned whatever it
    /// is, so "--out --trial" yields "--trial". Only the "=" form has surrounding double quotes
    /// trimmed: "--year=\"2026\"" yields 2026.
    /// </summary>
    private static string? TryGetArgValue(string[] args, string key)
    {
        for (var i = 0; i < args.Length; i++)
        {
            // The bound check makes a flag in the last position count as absent instead of reading
            // past the array.
            if (args[i].Equals(key, StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
            {
                return args[i + 1];
            }

            // Appending "=" keeps a longer flag that shares a prefix, such as "--from-x", from
            // matching "--from".
            if (args[i].StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
            {
                return args[i].Substring(key.Length + 1).Trim('"');
            }
        }

        return null;
    }

    /// <summary>
    /// Prepares the shell from optional intake overrides, runs any calculation a screen needs,
    /// switches to the screen and tab, and renders the main window to a PNG at path. The window is
    /// resolved from the container and is never shown.
    /// </summary>
    private static void RenderUi(IServiceProvider provider, string path, string screen, string? birth, string? time, string? name, string? ruleSetId)
    {
        var shell = provider.GetRequiredService<ShellViewModel>();
        if (!string.IsNullOrWhiteSpace(birth))
        {
            shell.IntakeBirthDateText = birth.Trim();
        }

        if (!string.IsNullOrWhiteSpace(time))
        {
            shell.IntakeBirthTimeText = time.Trim();
        }

        if (!string.IsNullOrWhiteSpace(name))
        {
            shell.IntakeDisplayName = name.Trim();
        }

        if (!string.IsNullOrWhiteSpace(ruleSetId))
        {
            shell.SelectedRuleSetId = ruleSetId.Trim();
        }

        // The chart is recomputed after the overrides and before the screen-specific commands,
        // because the group, compatibility and tools actions below run on the current chart.
        shell.RecomputeChart();
        var takujitsu = screen.Equals("takujitsu", StringComparison.OrdinalIgnoreCase);
        var group = screen.Equals("group", StringComparison.OrdinalIgnoreCase);
        var tools = screen.Equals("tools", StringComparison.OrdinalIgnoreCase);
        var compatibilityOne = screen.Equals("compatibility", StringComparison.OrdinalIgnoreCase);
        // curve はプレミアム版のみ：命盤画面の3つ目のタブを撮る
        var details = screen.Equals("details", StringComparison.OrdinalIgnoreCase);
        // Outside the premium edition "curve" is not treated as a capture. It then falls through
        // as the literal screen "curve", which ApplyScreen maps to MeibanWorkbench by default,
        // with chart tab 0.
        var curveCapture = screen.Equals("curve", StringComparison.OrdinalIgnoreCase) && AppEdition.IsPremium;
        if (group)
        {
            // At most the first three group members are selected. With fewer members, all of them
            // are selected.
            foreach (var member in shell.GroupMembers.Take(3))
            {
                member.IsSelected = true;
            }

            shell.ComputeGroupCompatibilityCommand.Execute(null);
        }

        if (compatibilityOne)
        {
            shell.ComputeOneToOneCompatibility();
        }

        if (tools)
        {
            shell.GenerateMailDraftCommand.Execute(null);
            shell.RunBatchReadingCommand.Execute(null);
        }

        // Only the mail aliases need a draft generated before the capture. Any other screen name
        // does nothing in this switch.
        switch (screen.ToLowerInvariant())
        {
            case "mail" or "mail-pack" or "mail-reading-pack":
                shell.MailReadingPack.GenerateDraftCommand.Execute(null);
                break;
        }

        // Maps pseudo-screens to real ones. "takujitsu" and "tools" both render practice, on tabs
        // 1 and 2. "group" renders compatibility on tab 1. A premium "curve" renders the chart
        // screen on tab 2. Any other name goes to ApplyScreen unchanged.
        var renderScreen = takujitsu ? "practice" : group ? "compatibility" : tools ? "practice" : curveCapture ? "chart" : screen;
        ApplyScreen(shell, renderScreen);
        var window = provider.GetRequiredService<MainWindow>();
        // Chart tab index 2 is for curve, 1 is for details and 0 otherwise. "details" also reaches
        // ApplyScreen as PalaceDetails.
        window.RequestChartTab(curveCapture ? 2 : (details ? 1 : 0));
        window.RequestPracticeTab(takujitsu ? 1 : (tools ? 2 : 0));
        window.RequestCompatibilityTab(group ? 1 : 0);
        // The height is read from the process command line, not from e.Args. The leading
        // executable path does no harm because the lookup scans every argument. The default is
        // 920, and "--render-height 1400" gives 1400.
        var height = double.TryParse(TryGetArgValue(Environment.GetCommandLineArgs(), "--render-height"), out var parsedHeight) ? parsedHeight : 920;
        window.RenderToPng(path, height);
    }

    /// <summary>
    /// Exports one sample report for a fixed person into outputDirectory and writes a result JSON
    /// named after the kind. Only a failed or blocked lifetime report returns false.
    /// </summary>
    private static bool ExportSamplePdf(IServiceProvider provider, string outputDirectory, string? kindText, bool isTrial = false)
    {
        var fullDirectory = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(fullDirectory);

        // Both the BaZhai aliases and the lifetime aliases map to ReportExportKind.BaZhai. The
        // lifetime report is told apart only by isLifelongKind below. Null or unknown text selects
        // Standard. For example "一生鑑定書" gives BaZhai with isLifelongKind true.
        var kind = (kindText ?? "").Trim().ToLowerInvariant() switch
        {
            "digest" or "summary" or "要約" or "要約版" => FortuneKit.Application.Operations.ReportExportKind.Summary,
            "annual" or "年運" => FortuneKit.Application.Operations.ReportExportKind.Annual,
            "bazhai" or "八宅" or "方位" or "auxiliary" => FortuneKit.Application.Operations.ReportExportKind.BaZhai,
            "lifetime" or "一生" or "一生鑑定書" or "lifelong" => FortuneKit.Application.Operations.ReportExportKind.BaZhai,
            "compatibility" or "相性" => FortuneKit.Application.Operations.ReportExportKind.Compatibility,
            _ => FortuneKit.Application.Operations.ReportExportKind.Standard,
        };

        // 一生鑑定書はプロプレミアム版のみ
        var isLifelongKind = (kindText ?? "").Trim().ToLowerInvariant() is "lifetime" or "一生" or "一生鑑定書" or "lifelong";
        // Outside the premium edition a lifetime request stops here. A JSON with an empty
        // OutputPath, zero bytes and a reason is written, no PDF is attempted, and the exit code
        // becomes 1.
        if (isLifelongKind && !AppEdition.IsPremium)
        {
            File.WriteAllText(
                Path.Combine(fullDirectory, "sample-lifetime-pdf-result.json"),
                System.Text.Json.JsonSerializer.Serialize(new { OutputPath = "", BytesWritten = 0, Message = "一生鑑定書はプロプレミアム版限定の機能です。プロプレミアム版でご利用いただけます。" }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }),
                System.Text.Encoding.UTF8);
            return false;
        }

        // The fixed sample intake is set before RecomputeChart. The facing of 180 and the current
        // year are set only afterwards, right before the house command runs.
        var shell = provider.GetRequiredService<ShellViewModel>();
        shell.IntakeDisplayName = "サンプル 太郎";
        shell.IntakeBirthDateText = "1985/06/15";
        shell.IntakeBirthTimeText = "10:30";
        shell.IntakeGenderText = "男";
        shell.RecomputeChart();
        shell.HouseFacingDegreesText = "180";
        shell.HouseOccupancyYearText = DateTime.Now.Year.ToString();
        shell.BuildXuankongCommand.Execute(null);
        // If the house command leaves no chart, this throws, and the exception propagates out of
        // OnStartup.
        var chart = shell.LastChart ?? throw new InvalidOperationException("Chart calculation failed for sample PDF.");

        var exporter = provider.GetRequiredService<FortuneKit.Application.Operations.IReadingReportExporter>();
        var profile = provider.GetRequiredService<IPractitionerProfileStore>().Load();

        // 命盤図（SVG）を添える
        var chartSvgs = shell.Presenter is { } p ? ChartSvgBuilder.Build(p) : null;

        string sampleCustomerName, sampleReadingLabel, sampleReadingText;
        IReadOnlyList<FortuneKit.Application.Operations.ReadingLineDto> sampleLines;
        // The compatibility sample calculates a second fixed person with the profile of the
        // shell's currently selected rule set, so both charts follow the same rules before Analyze
        // compares them.
        if (kind == FortuneKit.Application.Operations.ReportExportKind.Compatibility)
        {
            var person2 = new FengshuiPro.Core.Domain.BirthProfile("サンプル 花子", new System.DateOnly(1988, 3, 20), new System.TimeOnly(9, 0), FortuneKit.Domain.Gender.Female);
            var chart2 = provider.GetRequiredService<FengshuiPro.Core.Services.IFengshuiCalculationEngine>()
                .Calculate(person2, provider.GetRequiredService<FengshuiPro.Rulesets.IRuleSetCatalog>().GetRequired(shell.SelectedRuleSetId).Profile);
            var compat = provider.GetRequiredService<FengshuiPro.Core.Services.IFengshuiCalculationEngine>().Analyze(chart, chart2);
            var compGen = provider.GetRequiredService<FengshuiPro.Application.Readings.ICompatibilityReadingTextGenerator>();
            sampleCustomerName = "サンプル 太郎様＆サンプル 花子様";
            sampleReadingLabel = "相性鑑定";
            sampleReadingText = compGen.Generate(chart, chart2, compat);
            sampleLines = ShellViewModel.BuildCompatibilityReportLines(chart, chart2, compat);
            chartSvgs = null;   // 相性鑑定では命盤図を添えない
        }
        else
        {
            // 本文は「総合」で生成する
            var generator = provider.GetRequiredService<FengshuiPro.Application.Readings.IProfessionalReadingTextGenerator>();
            sampleCustomerName = "サンプル 太郎";
            sampleReadingLabel = isLifelongKind ? "一生鑑定" : "総合鑑定";
            // Every non-compatibility kind uses the text generated for the "総合" theme. Kinds
            // differ only in report lines and the exporter's layout.
            sampleReadingText = generator.Generate(chart, "総合");
            sampleLines = ShellViewModel.BuildReportLines(chart);
            if (isLifelongKind)
            {
                // Lifetime lines are appended after the standard report lines, so the lifetime
                // report contains both.
                sampleLines = sampleLines.Concat(ShellViewModel.BuildLifetimeReportLines(chart, provider.GetRequiredService<FengshuiPro.Core.Services.IFengshuiCalculationEngine>())).ToList();
            }
            // 高度鑑定章は一生鑑定書と標準版に付ける
            if (isLifelongKind || kind == FortuneKit.Application.Operations.ReportExportKind.Standard)
            {
                sampleLines = sampleLines.Concat(ShellViewModel.BuildPremiumChapterLines(chart, provider.GetRequiredService<FengshuiPro.Core.Services.IFengshuiCalculationEngine>())).ToList();
            }
        }

        // The async export is blocked on with GetAwaiter().GetResult(), which rethrows the
        // original exception rather than an AggregateException.
        var result = exporter.ExportAsync(new FortuneKit.Application.Operations.ReportExportRequest(
            sampleCustomerName,
            sampleReadingLabel,
            shell.SelectedRuleSetName,
            sampleReadingText,
            sampleLines,
            fullDirectory,
            kind,
            profile,
            chartSvgs,
            isTrial)).GetAwaiter().GetResult();

        // The lifetime check comes first because its kind is BaZhai and would otherwise pick the
        // BaZhai file name.
        var outputName = isLifelongKind ? "sample-lifetime-pdf-result.json"
                       : kind switch
                       {
                           FortuneKit.Application.Operations.ReportExportKind.Summary => "sample-summary-pdf-result.json",
                           FortuneKit.Application.Operations.ReportExportKind.BaZhai => "sample-bazhai-pdf-result.json",
                           FortuneKit.Application.Operations.ReportExportKind.Annual => "sample-annual-pdf-result.json",
                           FortuneKit.Application.Operations.ReportExportKind.Compatibility => "sample-compatibility-pdf-result.json",
                           _ => "sample-standard-pdf-result.json"
                       };
        File.WriteAllText(Path.Combine(fullDirectory, outputName), System.Text.Json.JsonSerializer.Serialize(result, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }), System.Text.Encoding.UTF8);
        // 一生鑑定書は PDF が出なかった時だけ失敗とする
        return !isLifelongKind || !string.IsNullOrEmpty(result.OutputPath);
    }

    /// <summary>ツール系CLIの共通ゲート（AppEdition.IsPremium が正）。無料・プロは理由付きJSONを書いて失敗終了。</summary>
    private static bool GuardProTool(string toolName, string outputDirectory, string resultFileName)
    {
        if (AppEdition.IsPremium)
        {
            return true;
        }

        // The reason text is built from the tool name so every gated tool reports in the same
        // wording.
        var message = FengshuiPro.Application.Operations.FengshuiProTools.PremiumOnlyMessage(toolName);
        var directory = Path.GetFullPath(outputDirectory);
        // The guard runs before the caller prepares its directory, so it creates the directory
        // itself to be able to write the reason file.
        Directory.CreateDirectory(directory);
        // The reason JSON has the same OutputPath, BytesWritten and Message shape as a real
        // result, so a script reads both the same way. Relaxed escaping keeps the Japanese message
        // readable.
        File.WriteAllText(Path.Combine(directory, resultFileName), System.Text.Json.JsonSerializer.Serialize(new { OutputPath = "", BytesWritten = 0, Message = message }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }), System.Text.Encoding.UTF8);
        Console.Error.WriteLine(message);
        return false;
    }

    /// <summary>
    /// --birth/--name/--time/--gender/--facing/--occupancy の指定に従ってシェルの命盤を用意する共通ヘルパー。
    /// --facing を渡すと玄空（家相）を構築する。
    /// </summary>
    private static FengshuiChart PrepareToolChart(IServiceProvider provider, string[] args)
    {
        // Gender text is passed to the shell unchanged here, while ReadToolRequest normalizes it
        // through NormalizeGenderArg. "--gender female" therefore reaches the shell as "female" on
        // this path.
        var shell = provider.GetRequiredService<ShellViewModel>();
        shell.IntakeDisplayName = TryGetArgValue(args, "--name") ?? "サンプル 太郎";
        shell.IntakeBirthDateText = TryGetArgValue(args, "--birth") ?? "1985/06/15";
        shell.IntakeBirthTimeText = TryGetArgValue(args, "--time") ?? "10:30";
        shell.IntakeGenderText = TryGetArgValue(args, "--gender") ?? "男";
        shell.RecomputeChart();
        var facing = TryGetArgValue(args, "--facing");
        // The house chart is built only when --facing is given. The occupancy year then defaults
        // to the current year.
        if (facing is not null)
        {
            shell.HouseFacingDegreesText = facing;
            shell.HouseOccupancyYearText = TryGetArgValue(args, "--occupancy") ?? DateTime.Now.Year.ToString();
            shell.BuildXuankongCommand.Execute(null);
        }

        // A null chart after recomputation means the intake was rejected, and the exception ends
        // the run.
        return shell.LastChart ?? throw new InvalidOperationException("対象者の入力（--birth/--name/--gender）が不正です。");
    }

    /// <summary>
    /// Parses with the invariant culture. Null, empty or unparsable text gives null, and each
    /// caller replaces that with its own default. The prep-sheet, SNS and ics paths replace "/"
    /// with "-" first, while takujitsu and diff pass the raw text.
    /// </summary>
    private static DateOnly? ParseDateArg(string? text)
    {
        return DateOnly.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var date)
            ? date
            : null;
    }

    /// <summary>
    /// The result JSON is always written, even on failure. Success means only that the exporter
    /// reported a non-empty output path. Otherwise the exporter's message goes to standard error.
    /// </summary>
    private static bool FinishToolExport(string resultFileName, string fullDirectory, object result, string? outputPath, string? message)
    {
        File.WriteAllText(Path.Combine(fullDirectory, resultFileName), System.Text.Json.JsonSerializer.Serialize(result, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }), System.Text.Encoding.UTF8);
        if (!string.IsNullOrEmpty(outputPath))
        {
            return true;
        }

        Console.Error.WriteLine(message);
        return false;
    }

    private static bool ExportCalendarPdf(IServiceProvider provider, string outputDirectory, string[] args)
    {
        if (!GuardProTool("風水年暦PDF", outputDirectory, "calendar-pdf-result.json"))
        {
            return false;
        }

        // The year defaults to the current year when --year is absent or not an integer, for
        // example "--year 2026" gives 2026.
        int year = int.TryParse(TryGetArgValue(args, "--year"), out var y) ? y : DateTime.Now.Year;
        var directory = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(directory);
        // The chart is prepared only after the guard and the directory, so a non-premium run never
        // touches the shell.
        var chart = PrepareToolChart(provider, args);
        var profile = provider.GetRequiredService<IPractitionerProfileStore>().Load();
        var pdfResult = provider.GetRequiredService<IFengshuiCalendarPdfExporter>().Export(
            new FengshuiCalendarPdfRequest(chart.Input.DisplayName, year, chart, directory, profile));
        return FinishToolExport("calendar-pdf-result.json", directory, pdfResult, pdfResult.OutputPath, pdfResult.Message);
    }

    private static bool ExportTakujitsuPdf(IServiceProvider provider, string outputDirectory, string[] args)
    {
        if (!GuardProTool("目的別択日レポートPDF", outputDirectory, "takujitsu-pdf-result.json"))
        {
            return false;
        }

        // The window starts today unless --from parses, and covers 90 days unless --days is a
        // valid integer. The --purpose text, possibly null, is interpreted by
        // FengshuiTakujitsuPurposes.Parse.
        var fromDate = ParseDateArg(TryGetArgValue(args, "--from")) ?? DateOnly.FromDateTime(DateTime.Now);
        int days = int.TryParse(TryGetArgValue(args, "--days"), out var d) ? d : 90;
        var directory = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(directory);
        var chart = PrepareToolChart(provider, args);
        var profile = provider.GetRequiredService<IPractitionerProfileStore>().Load();
        var pdfResult = provider.GetRequiredService<IFengshuiTakujitsuPdfExporter>().Export(
            new FengshuiTakujitsuPdfRequest(chart.Input.DisplayName, fromDate, days, chart, directory,
                FengshuiTakujitsuPurposes.Parse(TryGetArgValue(args, "--purpose")), profile));
        return FinishToolExport("takujitsu-pdf-result.json", directory, pdfResult, pdfResult.OutputPath, pdfResult.Message);
    }

    private static bool ExportTechoPdf(IServiceProvider provider, string outputDirectory, string[] args)
    {
        if (!GuardProTool("年間開運手帳PDF", outputDirectory, "techo-pdf-result.json"))
        {
            return false;
        }

        // Same year defaulting as the calendar export. The notebook covers the chosen year for the
        // prepared chart.
        int year = int.TryParse(TryGetArgValue(args, "--year"), out var y) ? y : DateTime.Now.Year;
        var directory = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(directory);
        var chart = PrepareToolChart(provider, args);
        var profile = provider.GetRequiredService<IPractitionerProfileStore>().Load();
        var pdfResult = provider.GetRequiredService<IFengshuiTechoPdfExporter>().Export(
            new FengshuiTechoPdfRequest(chart.Input.DisplayName, year, chart, directory, profile));
        return FinishToolExport("techo-pdf-result.json", directory, pdfResult, pdfResult.OutputPath, pdfResult.Message);
    }

    private static bool ExportDiffPdf(IServiceProvider provider, string outputDirectory, string[] args)
    {
        if (!GuardProTool("リピーター差分レポートPDF", outputDirectory, "diff-pdf-result.json"))
        {
            return false;
        }

        var today = DateOnly.FromDateTime(DateTime.Now);
        // Without --from, both ends of the comparison are today and the flag passed to the request
        // is false. With "--from 2024-01-10" the range is that date to today and the flag is true.
        var fromDate = ParseDateArg(TryGetArgValue(args, "--from"));
        var directory = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(directory);
        var chart = PrepareToolChart(provider, args);
        var profile = provider.GetRequiredService<IPractitionerProfileStore>().Load();
        var pdfResult = provider.GetRequiredService<IFengshuiDiffPdfExporter>().Export(
            new FengshuiDiffPdfRequest(chart.Input.DisplayName, chart, fromDate ?? today, today, fromDate.HasValue, directory, profile));
        return FinishToolExport("diff-pdf-result.json", directory, pdfResult, pdfResult.OutputPath, pdfResult.Message);
    }

    /// <summary>
    /// ツール系CLIの対象者入力を解釈する共通口。`--name/--birth/--time/--gender` を受け、
    /// 省略時は既定値へ落とす。入力が不正なら例外にする。
    /// </summary>
    private static FengshuiPro.Application.Readings.ReadingRequest ReadToolRequest(ShellViewModel shell, string[] args, string defaultName = "サンプル 太郎")
    {
        shell.IntakeDisplayName = TryGetArgValue(args, "--name") ?? defaultName;
        shell.IntakeBirthDateText = TryGetArgValue(args, "--birth") ?? "1985/06/15";
        shell.IntakeBirthTimeText = TryGetArgValue(args, "--time") ?? "10:30";
        // Gender is normalized before intake, so "F", "female" and "女性" all become "女".
        shell.IntakeGenderText = NormalizeGenderArg(TryGetArgValue(args, "--gender"));
        // The shell builds the request from its intake fields. On rejection it returns null and an
        // optional message, and the message, or a fixed fallback, becomes the exception text.
        var request = shell.BuildReadingRequestFromIntake(out var message);
        return request ?? throw new InvalidOperationException(message ?? "対象者の入力（--birth/--name/--gender）が不正です。");
    }

    /// <summary>
    /// Blank input returns the fallback as given. Anything else is trimmed and lower-cased, so "
    /// Portrait " becomes "portrait".
    /// </summary>
    internal static string NormalizeOption(string? v, string fallback) =>
        string.IsNullOrWhiteSpace(v) ? fallback : v!.Trim().ToLowerInvariant();

    /// <summary>
    /// Input is lower-cased first, so "Male" and "M" match. Null or empty becomes "男", and any
    /// other value, such as "x", becomes "不明".
    /// </summary>
    private static string NormalizeGenderArg(string? text) => (text ?? "").Trim().ToLowerInvariant() switch
    {
        "" => "男",
        "male" or "男性" or "m" or "男" => "男",
        "女性" or "female" or "f" or "女" => "女",
        _ => "不明"
    };

    /// <summary>
    /// Any Gender value other than Male and Female is labelled "性別未指定".
    /// </summary>
    private static string GenderLabel(Gender g) => g switch { Gender.Male => "男性", Gender.Female => "女性", _ => "性別未指定" };

    /// <summary>
    /// Returns the absolute path after creating it. CreateDirectory does nothing when the directory
    /// already exists.
    /// </summary>
    private static string OutputDir(string outputDirectory)
    {
        var full = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(full);
        return full;
    }

    /// <summary>
    /// Uses the shared CliJson options and UTF-8, and replaces any existing file of the same name.
    /// </summary>
    private static void WriteCliJson(string directory, string fileName, object value)
    {
        File.WriteAllText(Path.Combine(directory, fileName), System.Text.Json.JsonSerializer.Serialize(value, CliJson), System.Text.Encoding.UTF8);
    }

    /// <summary>
    /// Seeds eight customers, one reading session and four appointments. It runs only when the
    /// isolation variable is set and returns false, without touching any store, when it is missing
    /// or blank.
    /// </summary>
    private static bool RunQaSeed(IServiceProvider provider)
    {
        if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("FENGSHUI_PRO_DATA_DIR")))
        {
            Console.Error.WriteLine("--qa-seed は FENGSHUI_PRO_DATA_DIR（QA用の隔離ディレクトリ）を指定したときだけ実行できます。本番の顧客DBには作成しません。");
            return false;
        }

        // Both stores are initialized before any insert so the seed inserts have somewhere to go.
        provider.GetRequiredService<InitializeCustomerStoreUseCase>().ExecuteAsync().GetAwaiter().GetResult();
        provider.GetRequiredService<InitializePracticeStoreUseCase>().ExecuteAsync().GetAwaiter().GetResult();
        var createCustomer = provider.GetRequiredService<CreateCustomerUseCase>();
        // Two seeds share the name "検証 重複". ExportPrepSheet treats such a name as ambiguous and
        // does not tie an appointment to either customer.
        var seeds = new (string Name, int Year, int Month, int Day, Gender Gender)[]
        {
            ("検証家族 父", 1968, 3, 12, Gender.Male),
            ("検証家族 母", 1971, 9, 4, Gender.Female),
            ("検証家族 長男", 1996, 11, 5, Gender.Male),
            ("検証家族 長女", 1999, 12, 2, Gender.Female),
            ("検証家族 祖父", 1943, 5, 30, Gender.Male),
            ("検証家族 祖母", 1946, 8, 18, Gender.Female),
            ("検証 重複", 1980, 1, 1, Gender.Male),
            ("検証 重複", 1981, 2, 2, Gender.Female),
        };

        // Only the father's id is captured, so only he receives a reading session with the
        // standard rule set.
        string? fatherId = null;
        foreach (var seed in seeds)
        {
            // Seeds have no birth time and empty text fields, and each carries a note marking it
            // as QA data.
            var created = createCustomer.ExecuteAsync(new CreateCustomerRequest(
                seed.Name, "", new DateOnly(seed.Year, seed.Month, seed.Day), null, seed.Gender, "", "検証用サンプル顧客（--qa-seed）")).GetAwaiter().GetResult();
            if (seed.Name == "検証家族 父")
            {
                fatherId = created.CustomerId;
            }
        }

        if (fatherId is not null)
        {
            provider.GetRequiredService<CreateReadingSessionUseCase>().ExecuteAsync(
                new CreateReadingSessionRequest(fatherId, "FENGSHUI_STANDARD", "総合鑑定", "", "", "", "", "")).GetAwaiter().GetResult();
        }

        var createAppointment = provider.GetRequiredService<CreateAppointmentUseCase>();
        var today = DateTime.Now.Date;
        // The appointments cover a registered customer, an unregistered name and the duplicated
        // name today at 13:00, 15:00 and 17:00, plus one tomorrow at 10:00. This exercises each
        // lookup case in the prep sheet.
        var appointments = new (string CustomerName, DateTime ScheduledAt, string Menu)[]
        {
            ("検証家族 父", today.AddHours(13), "総合鑑定"),
            ("未登録 一郎", today.AddHours(15), "引越し相談"),
            ("検証 重複", today.AddHours(17), "総合鑑定"),
            ("検証家族 母", today.AddDays(1).AddHours(10), "家相鑑定"),
        };
        foreach (var (customerName, scheduledAt, menu) in appointments)
        {
            // DateTime.Now.Date has Local kind, so the DateTimeOffset carries the machine's local
            // offset. Each appointment has the price 10000 and a memo containing a comma and a
            // semicolon.
            createAppointment.ExecuteAsync(new CreateAppointmentRequest(
                customerName, new DateTimeOffset(scheduledAt), 10000, menu, "予約", "検証用の予約メモ,セミコロン;含む")).GetAwaiter().GetResult();
        }

        // The customer count comes from the seed array, while the appointment count in the message
        // is fixed at 4.
        Console.WriteLine($"{seeds.Length}件のサンプル顧客と4件の予約を作成しました。");
        return true;
    }

    /// <summary>流派比較レポートPDF（ツール系 CLI）。</summary>
    private static bool ExportRuleSetPdf(IServiceProvider provider, string outputDirectory, string[] args)
    {
        if (!GuardProTool("流派比較レポートPDF", outputDirectory, "ruleset-pdf-result.json"))
        {
            return false;
        }

        var directory = OutputDir(outputDirectory);
        var shell = provider.GetRequiredService<ShellViewModel>();
        var request = ReadToolRequest(shell, args, "サンプル 太郎");
        var reading = provider.GetRequiredService<FengshuiPro.Application.Readings.ExecuteReadingUseCase>();
        // The builder receives the catalog and a delegate. For each rule-set id, the delegate
        // copies the request with `with`, replaces RuleSetId and computes a chart, so every rule
        // set sees the same person.
        var entries = FengshuiPro.Application.Operations.RuleSetComparisonBuilder.Build(
            provider.GetRequiredService<IRuleSetCatalog>(),
            ruleSetId => reading.ComputeChart(request with { RuleSetId = ruleSetId }));

        var profile = provider.GetRequiredService<IPractitionerProfileStore>().Load();
        var exporter = provider.GetRequiredService<IRuleSetComparisonPdfExporter>();
        // The subtitle reads, for example, "1985年6月15日生まれ・男性".
        var pdfResult = exporter.Export(new RuleSetComparisonPdfRequest(
            request.DisplayName,
            $"{request.BirthDate:yyyy年M月d日}生まれ・{GenderLabel(request.Gender)}",
            entries, directory, profile));

        return FinishToolExport("ruleset-pdf-result.json", directory, pdfResult, pdfResult.OutputPath, pdfResult.Message);
    }

    /// <summary>家族相性マトリクスPDF（顧客DBから家族分を読む。--family-count 3〜6・既定6）。</summary>
    private static bool ExportFamilyPdf(IServiceProvider provider, string outputDirectory, string[] args)
    {
        if (!GuardProTool("家族相性マトリクスPDF", outputDirectory, "family-pdf-result.json"))
        {
            return false;
        }

        var directory = OutputDir(outputDirectory);
        // The family size is clamped to 3–6: "--family-count 10" gives 6 and "2" gives 3. An
        // absent or invalid value gives 6.
        int count = int.TryParse(TryGetArgValue(args, "--family-count"), out var requested) ? Math.Clamp(requested, 3, 6) : 6;
        provider.GetRequiredService<InitializeCustomerStoreUseCase>().ExecuteAsync().GetAwaiter().GetResult();
        // An empty query fetches up to 100 customers, and the first count of them become the
        // family.
        var customers = provider.GetRequiredService<SearchCustomersUseCase>().ExecuteAsync(new CustomerSearchQuery("", 100, 0)).GetAwaiter().GetResult().Take(count).ToList();
        if (customers.Count < 3)
        {
            var shortNote = $"家族相性マトリクスPDFには顧客が最低3名必要です（顧客DBには現在{customers.Count}名しか登録されていません）。";
            WriteCliJson(directory, "family-pdf-result.json", new { OutputPath = "", BytesWritten = 0, Message = shortNote });
            Console.Error.WriteLine(shortNote);
            return false;
        }

        var engine = provider.GetRequiredService<IFengshuiCalculationEngine>();
        // The matrix always uses the standard rule set. A customer without a birth time is
        // calculated at 12:00.
        var ruleSet = provider.GetRequiredService<IRuleSetCatalog>().GetRequired("FENGSHUI_STANDARD");
        var members = customers.Select(c => new FengshuiPro.Application.Operations.FamilyMatrixMember(
            c.DisplayName,
            engine.Calculate(
                new BirthProfile(c.DisplayName, c.BirthDate, c.BirthTime ?? new TimeOnly(12, 0), c.Gender),
                ruleSet.Profile)))
            .ToList();

        var profile = provider.GetRequiredService<IPractitionerProfileStore>().Load();
        var exporter = provider.GetRequiredService<IFamilyMatrixPdfExporter>();
        var pdfResult = exporter.Export(new FamilyMatrixPdfRequest("ご家族", members, directory, profile));

        return FinishToolExport("family-pdf-result.json", directory, pdfResult, pdfResult.OutputPath, pdfResult.Message);
    }

    /// <summary>鑑定文メール添付パック（テーマを汲んだ下書き＋「お客様へ」全文PDF。--theme／--chars）。</summary>
    private static bool ExportMailDraft(IServiceProvider provider, string outputDirectory, string[] args)
    {
        if (!GuardProTool("メール鑑定パック", outputDirectory, "mail-draft-result.json"))
        {
            return false;
        }

        var directory = OutputDir(outputDirectory);
        // The target length defaults to 1600 characters. The theme text is resolved loosely into a
        // category that supplies the reading theme, id and label.
        int targetChars = int.TryParse(TryGetArgValue(args, "--chars"), out var parsedChars) ? parsedChars : 1600;
        var category = MailDraftBuilder.ResolveCategoryFromLoose(TryGetArgValue(args, "--theme"));
        var request = ReadToolRequest(provider.GetRequiredService<ShellViewModel>(), args, "サンプル 太郎");
        // The reading is generated with the category's theme in place of the request theme, so the
        // draft draws on text for that topic.
        var readingText = provider.GetRequiredService<FengshuiPro.Application.Readings.ExecuteReadingUseCase>()
            .Execute(request with { Theme = category.ReadingTheme }).ReadingText;
        var draft = MailDraftBuilder.Build(readingText, category.Id, targetChars);
        var templates = provider.GetRequiredService<IMailTemplateStore>().Load();
        var name = request.DisplayName;
        // Replaces the {customerName} and {category} placeholders in the templates with the
        // request name and the category label.
        string Fill(string text) => text.Replace("{customerName}", name).Replace("{category}", category.Label);

        // The plain-text draft is written before the PDF and stays on disk even if the PDF fails.
        // Its parts are separated by blank lines.
        File.WriteAllText(Path.Combine(directory, "mail-draft.txt"),
            $"{Fill(templates.Greeting)}\n\n{draft.Text}\n\n{Fill(templates.Closing)}\n\n{Fill(templates.Disclaimer)}",
            System.Text.Encoding.UTF8);

        var profile = provider.GetRequiredService<IPractitionerProfileStore>().Load();
        var pdfResult = provider.GetRequiredService<IMailReadingPdfExporter>().Export(new MailReadingPdfRequest(
            name, category.Label, targetChars, draft.Text,
            Fill(templates.Greeting), Fill(templates.Closing), Fill(templates.Disclaimer),
            directory, profile));

        WriteCliJson(directory, "mail-draft-result.json", new
        {
            Category = category.Label,
            TargetChars = targetChars,
            draft.CharCount,
            draft.LowerBound,
            draft.UpperBound,
            WithinBounds = draft.CharCount >= draft.LowerBound && draft.CharCount <= draft.UpperBound,
            SectionCount = draft.UsedHeadings.Count,
            pdfResult.OutputPath,
            pdfResult.PageCount
        });
        // Success depends on the PDF path only. The text draft and the result JSON are written
        // either way.
        if (!string.IsNullOrEmpty(pdfResult.OutputPath))
        {
            return true;
        }

        Console.Error.WriteLine(pdfResult.Message);
        return false;
    }

    /// <summary>講師キットPDF（--level beginner|intermediate／--year）。</summary>
    private static bool ExportLecturerKit(IServiceProvider provider, string outputDirectory, string[] args)
    {
        if (!GuardProTool("講師キットPDF", outputDirectory, "lecturer-kit-result.json"))
        {
            return false;
        }

        var directory = OutputDir(outputDirectory);
        var levelText = (TryGetArgValue(args, "--level") ?? "").Trim().ToLowerInvariant();
        // Only "intermediate" or "中級" selects the intermediate level. Anything else, including a
        // missing --level, gives beginner.
        var level = levelText is "intermediate" or "中級" ? LecturerKitLevel.Intermediate : LecturerKitLevel.Beginner;
        int year = int.TryParse(TryGetArgValue(args, "--year"), out var y) ? y : DateTime.Now.Year;
        // The default name for the worksheet chart is "教材用命盤", and the PDF request is given the
        // same fixed title.
        var request = ReadToolRequest(provider.GetRequiredService<ShellViewModel>(), args, "教材用命盤");
        var chart = provider.GetRequiredService<FengshuiPro.Application.Readings.ExecuteReadingUseCase>().ComputeChart(request);
        var engine = provider.GetRequiredService<IFengshuiCalculationEngine>();
        var worksheet = LecturerKitContentBuilder.Build(chart, engine, level, year);
        var profile = provider.GetRequiredService<IPractitionerProfileStore>().Load();
        var pdfResult = provider.GetRequiredService<ILecturerKitPdfExporter>().Export(
            worksheet.ToPdfRequest("教材用命盤", chart, level, year, directory, profile, null));

        WriteCliJson(directory, "lecturer-kit-result.json", new
        {
            Level = level.ToString(),
            worksheet.MaskedCellCount,
            worksheet.TotalCellCount,
            pdfResult.OutputPath,
            pdfResult.PageCount,
            pdfResult.Message
        });
        if (!string.IsNullOrEmpty(pdfResult.OutputPath))
        {
            return true;
        }

        Console.Error.WriteLine(pdfResult.Message);
        return false;
    }

    /// <summary>フォローセンター（転機の検出一覧JSON＋対象者1名へのお便りPDF。--months 1〜3）。</summary>
    private static bool ExportFollowUp(IServiceProvider provider, string outputDirectory, string[] args)
    {
        if (!GuardProTool("フォローセンターPDF", outputDirectory, "followup-letter-result.json"))
        {
            return false;
        }

        var directory = OutputDir(outputDirectory);
        // The look-ahead is clamped to 1–3 months: "--months 6" gives 3. An absent or invalid
        // value gives 1.
        int months = int.TryParse(TryGetArgValue(args, "--months"), out var parsedMonths) ? Math.Clamp(parsedMonths, 1, 3) : 1;
        var today = DateOnly.FromDateTime(DateTime.Now);
        provider.GetRequiredService<InitializeCustomerStoreUseCase>().ExecuteAsync().GetAwaiter().GetResult();
        var customers = provider.GetRequiredService<SearchCustomersUseCase>().ExecuteAsync(new CustomerSearchQuery("", 500, 0)).GetAwaiter().GetResult();
        var engine = provider.GetRequiredService<IFengshuiCalculationEngine>();
        // Events are detected across up to 500 customers from today forward for the chosen number
        // of months.
        var events = FengshuiFollowUpDetector.DetectAll(
            engine,
            customers.Select(x => (x.CustomerId, x.DisplayName, x.BirthDate, x.BirthTime, x.Gender)),
            today,
            months);

        // The dashboard JSON is written before the letter is built, so it exists even if the
        // letter export later fails.
        WriteCliJson(directory, "followup-dashboard-result.json", new
        {
            Today = today.ToString("yyyy-MM-dd"),
            Months = months,
            CustomerCount = customers.Count,
            EventCount = events.Count,
            ByKind = events.GroupBy(ev => ev.Kind).ToDictionary(g => g.Key, g => g.Count()),
            Events = events
        });

        var templates = provider.GetRequiredService<IMailTemplateStore>().Load();
        var exporter = provider.GetRequiredService<IFollowUpLetterPdfExporter>();
        // The letter goes to the customer of the first detected event. With no events it goes to
        // the first customer, and with no customers to nobody.
        var target = events.Count > 0
            ? customers.FirstOrDefault(x => x.CustomerId == events[0].CustomerId)
            : customers.FirstOrDefault();

        FollowUpLetterPdfResult result;
        if (target is not null)
        {
            // The category placeholder is filled with the fixed "今月のお便り".
            string Fill(string text) => text.Replace("{customerName}", target.DisplayName).Replace("{category}", "今月のお便り");
            // The snapshot uses the detector's default profile and, for a missing birth time,
            // 12:00, so it matches how the events were found.
            var snapshot = FengshuiCockpitSnapshotBuilder.Build(
                engine.Calculate(
                    new BirthProfile(target.DisplayName, target.BirthDate, target.BirthTime ?? new TimeOnly(12, 0), target.Gender),
                    FengshuiFollowUpDetector.DefaultProfile),
                engine,
                today);
            // With no usable auspicious direction this month, a fixed sentence is used. Otherwise
            // each entry is written as star＝direction and the entries are joined with an
            // ideographic space.
            var auspiciousLine = snapshot.Month.UsableAuspicious.Count == 0
                ? "この月は吉方がすべて太歳・歳破・五黄に重なります。"
                : "使える吉方：" + string.Join("\u3000", snapshot.Month.UsableAuspicious.Select(d => d.Star.Kanji() + "＝" + d.Direction.Kanji()));
            result = exporter.Export(new FollowUpLetterPdfRequest(
                target.CustomerId,
                target.DisplayName,
                $"{snapshot.FengshuiYear}年（立春から）\u3000流年中宮{snapshot.Annual.CenterStar}・{NineStarBoards.ShortName(snapshot.Annual.CenterStar)}",
                $"太歳{snapshot.Annual.GrandDuke.Kanji()}・歳破{snapshot.Annual.YearBreaker.Kanji()}・五黄{snapshot.Annual.FiveYellowLabel}／活かす方位{snapshot.Annual.HighlightDirection.Kanji()}（{snapshot.Annual.HighlightStar.Kanji()}）",
                $"{snapshot.Month.Title}\u3000月中宮{snapshot.Month.CenterStar}・{NineStarBoards.ShortName(snapshot.Month.CenterStar)}",
                auspiciousLine,
                events.Where(ev => ev.CustomerId == target.CustomerId).ToList(),
                Fill(templates.Greeting),
                Fill(templates.Closing),
                templates.Disclaimer,
                directory,
                null));
        }
        else
        {
            // With no customers, a placeholder letter is still exported with dashes and fixed
            // notes, so the run can still produce a PDF.
            result = exporter.Export(new FollowUpLetterPdfRequest(
                "", "（対象者なし）", "―", "―", "―", "―",
                Array.Empty<FollowUpEvent>(),
                "現在、登録されている顧客がいません。",
                "顧客をご登録いただくと、転機の検出とお便りの作成ができます。",
                templates.Disclaimer,
                directory,
                null));
        }

        // This overwrites the same file name that GuardProTool would have used for its reason.
        WriteCliJson(directory, "followup-letter-result.json", result);
        if (!string.IsNullOrEmpty(result.OutputPath))
        {
            return true;
        }

        Console.Error.WriteLine(result.Message);
        return false;
    }

    private static void RunChatTest(IServiceProvider provider, string path, string question)
    {
        // Creates the parent directory of the output file. The path is made absolute first so that
        // a bare file name still has a directory.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var shell = provider.GetRequiredService<ShellViewModel>();
        shell.IntakeDisplayName = "サンプル 太郎";
        shell.IntakeBirthDateText = "1985/06/15";
        shell.IntakeBirthTimeText = "10:30";
        shell.IntakeGenderText = "男";
        shell.RecomputeChart();

        // チャット送信の完了まで待つ
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // The command runs on a thread-pool thread, where its awaits do not need the UI thread,
        // which is blocked by GetResult here. The question is set inside the same task just before
        // sending.
        System.Threading.Tasks.Task.Run(async () =>
        {
            shell.ChatInput = question;
            await shell.SendChatCommand.ExecuteAsync(null);
        }).GetAwaiter().GetResult();
        sw.Stop();

        // The answer is the last message that is neither from the user nor the welcome text. If
        // there is none, "(回答なし)" is written.
        var lastReply = shell.ChatMessages.LastOrDefault(m => !m.IsUser && !m.IsWelcome)?.Text ?? "(回答なし)";
        var json = new
        {
            Question = question,
            Answer = lastReply,
            ElapsedMs = sw.ElapsedMilliseconds,
            ChartLoaded = shell.LastChart is not null,
            AiAvailable = provider.GetRequiredService<LlamaServerHost>().IsAvailable()
        };
        File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(json, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }), System.Text.Encoding.UTF8);
    }

    private static void RunSocialPostTest(IServiceProvider provider, string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var shell = provider.GetRequiredService<ShellViewModel>();
        // The shell is marked activated before generating, and the sample intake is computed so
        // the draft has a chart to work from.
        shell.IsActivated = true;
        shell.IntakeDisplayName = "サンプル 太郎";
        shell.IntakeBirthDateText = "1985/06/15";
        shell.IntakeBirthTimeText = "10:30";
        shell.IntakeGenderText = "男";
        shell.RecomputeChart();

        var sw = System.Diagnostics.Stopwatch.StartNew();
        System.Threading.Tasks.Task.Run(async () => { await shell.GenerateSocialPostCommand.ExecuteAsync(null); }).GetAwaiter().GetResult();
        sw.Stop();

        var draft = shell.SocialPostDraftText ?? "";
        var json = new
        {
            ChartLoaded = shell.LastChart is not null,
            ElapsedMs = sw.ElapsedMilliseconds,
            AiAvailable = provider.GetRequiredService<LlamaServerHost>().IsAvailable(),
            shell.SocialPostStatus,
            SocialPostDraftText = draft,
            DraftLength = draft.Length,
            DraftContainsSampleGivenName = draft.Contains("太郎", StringComparison.Ordinal),
            DraftContainsSampleSurname = draft.Contains("サンプル", StringComparison.Ordinal)
        };
        File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(json, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }), System.Text.Encoding.UTF8);
    }

    private static void RunSelfTest(IServiceProvider provider, string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var shell = provider.GetRequiredService<ShellViewModel>();
        // The startup state is captured before anything changes, so the JSON can report how the
        // shell looked right after construction.
        var chart = shell.LastChart;
        var startScreen = shell.CurrentScreenTitle;
        var lockedAtStart = shell.IsLocked;
        var navigationEnabled = shell.IsNavigationEnabled;

        // 本命卦の検算：既知の生年月日・性別に対する本命卦と生気の方位を照合する。
        var engine = provider.GetRequiredService<IFengshuiCalculationEngine>();
        var ruleSet = provider.GetRequiredService<IRuleSetCatalog>().GetRequired("FENGSHUI_STANDARD");
        var goldenChecks = new List<object>();
        bool goldenAllMatch = true;
        // Each golden case is calculated at 12:00 with the standard rule set. It matches only when
        // the kua number, trigram kanji and best-direction kanji all equal the expected values,
        // and a single miss makes the overall result NG.
        foreach (var (label, name, year, month, day, gender, expectedKua, expectedTrigram, expectedBest) in BenmingGoldens)
        {
            var goldenProfile = new BirthProfile(name, new DateOnly(year, month, day), new TimeOnly(12, 0), gender);
            var goldenChart = engine.Calculate(goldenProfile, ruleSet.Profile);
            var gua = goldenChart.Gua;
            var bestDirection = goldenChart.BaZhai.Best.Direction.Kanji();
            var match = gua.KuaNumber == expectedKua && gua.Trigram.Kanji() == expectedTrigram && bestDirection == expectedBest;
            if (!match)
            {
                goldenAllMatch = false;
            }

            goldenChecks.Add(new
            {
                Id = label,
                Input = name,
                Expected = $"{expectedKua} {expectedTrigram}／生気 {expectedBest}",
                Actual = $"{gua.KuaNumber} {gua.Trigram.Kanji()}（{gua.HomeDirection.Kanji()}）／{gua.Group.Label()}／生気 {bestDirection}",
                Match = match ? "MATCH" : "NG"
            });
        }

        // 鑑定の実行確認
        shell.StartWorkCommand.Execute(null);
        shell.IsActivated = true;
        shell.IntakeDisplayName = "サンプル 太郎";
        shell.IntakeBirthDateText = "1985/06/15";
        shell.IntakeBirthTimeText = "10:30";
        shell.IntakeGenderText = "男";
        shell.SelectedCustomer = shell.Customers.FirstOrDefault();
        shell.ExecuteReadingCommand.Execute(null);
        // Polls up to 50 times at 100 ms, so about 5 seconds at most, while blocking the UI
        // thread, and stops once preview text appears.
        for (var i = 0; i < 50 && string.IsNullOrEmpty(shell.PreviewText); i++)
        {
            Thread.Sleep(100);
        }

        var chartAfter = shell.LastChart;
        // A reading counts as executed only when both a chart and non-empty preview text exist.
        var previewGenerated = chartAfter is not null && !string.IsNullOrEmpty(shell.PreviewText);

        var json = new
        {
            Result = goldenAllMatch & previewGenerated ? "PASS" : "NG",
            BenmingGoldensAllMatch = goldenAllMatch,
            BenmingGoldens = goldenChecks,
            shell.ProductName,
            shell.CurrentScreenTitle,
            shell.RecommendedAiMode,
            shell.LicenseState,
            NavCount = shell.NavItems.Count,
            RuleSetCount = shell.RuleSets.Count,
            CustomerCount = shell.Customers.Count,
            DiagnosticsCount = shell.DiagnosticsLines.Count,
            Edition = AppEdition.Kind.ToString(),
            ProductNameHasOnlyPublicTitle = shell.ProductName == (AppEdition.IsPremium ? "風水プロプレミアム鑑定ソフト" : "風水プロ鑑定ソフト"),
            StartupChartComputed = chart is not null,
            StartupScreen = startScreen,
            StartupIsLocked = lockedAtStart,
            StartupNavEnabled = navigationEnabled,
            ScreenAfterReading = shell.CurrentScreenTitle,
            ReadingExecuted = previewGenerated,
            Kua = chartAfter is null ? "" : chartAfter.Gua.Label,
            Group = chartAfter is null ? "" : chartAfter.Gua.Group.Label(),
            BestDirection = chartAfter is null ? "" : chartAfter.BaZhai.Best.Direction.Kanji(),
            WorstDirection = chartAfter is null ? "" : chartAfter.BaZhai.Worst.Direction.Kanji(),
            DirectionCount = chartAfter?.BaZhai.Directions.Count ?? 0,
            AnnualCount = chartAfter?.Annuals.Count ?? 0,
            ReadingLength = (shell.PreviewText ?? string.Empty).Length,
            ReadingSectionCount = (shell.PreviewText ?? string.Empty).Split('【').Length - 1,
            ReadingPreviewHead = (shell.PreviewText ?? string.Empty).Length > 40 ? shell.PreviewText![..40] : shell.PreviewText
        };
        // No encoding is passed, so this file is written as UTF-8 without a byte-order mark,
        // unlike the other writers, which pass Encoding.UTF8 and emit one.
        File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(json, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
    }

    private static readonly System.Text.Json.JsonSerializerOptions CliJson = new() { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// Each case gives a birth date and gender with the expected kua number, trigram and best
    /// direction. Name is used only as the Input label in the self-test JSON.
    /// </summary>
    private static readonly (string Label, string Name, int Year, int Month, int Day, Gender Gender, int ExpectedKua, string ExpectedTrigram, string ExpectedBest)[] BenmingGoldens =
    {
        ("G1", "G1 1982-01-16 男", 1982, 1, 16, Gender.Male, 1, "坎", "東南"),
        ("G2", "G2 1985-06-15 男", 1985, 6, 15, Gender.Male, 6, "乾", "西"),
        ("G3", "G3 1985-06-15 女", 1985, 6, 15, Gender.Female, 9, "離", "東"),
        ("G4", "G4 1990-06-15 女", 1990, 6, 15, Gender.Female, 8, "艮", "西南"),
        ("G5", "G5 2001-06-15 男", 2001, 6, 15, Gender.Male, 8, "艮", "西南"),
    };

    /// <summary>鑑定準備シートPDF（指定日の予約ごとに準備シートを作る。--date）。</summary>
    private static bool ExportPrepSheet(IServiceProvider provider, string outputDirectory, string[] args)
    {
        if (!GuardProTool("鑑定準備シートPDF", outputDirectory, "prepsheet-result.json")) return false;
        var directory = OutputDir(outputDirectory);
        // "/" is turned into "-" before parsing. Without a valid --date, the sheet is for today.
        var targetDate = ParseDateArg(TryGetArgValue(args, "--date")?.Replace('/', '-')) ?? DateOnly.FromDateTime(DateTime.Now);

        provider.GetRequiredService<InitializePracticeStoreUseCase>().ExecuteAsync().GetAwaiter().GetResult();
        provider.GetRequiredService<InitializeCustomerStoreUseCase>().ExecuteAsync().GetAwaiter().GetResult();
        // Up to 2000 appointments are read, and only those whose local date equals the target date
        // are kept.
        var appointments = provider.GetRequiredService<ListAppointmentsUseCase>().ExecuteAsync(2000)
            .GetAwaiter().GetResult().Where(a => DateOnly.FromDateTime(a.ScheduledAt.LocalDateTime) == targetDate).ToList();
        var customers = provider.GetRequiredService<SearchCustomersUseCase>().ExecuteAsync(new CustomerSearchQuery("", 500, 0)).GetAwaiter().GetResult();
        var sessions = provider.GetRequiredService<ListReadingSessionsUseCase>();
        var noteStore = provider.GetRequiredService<FengshuiPro.Application.Operations.ICockpitNoteStore>();
        var engine = provider.GetRequiredService<FengshuiPro.Core.Services.IFengshuiCalculationEngine>();

        var appointmentInputs = appointments.Select(a =>
        {
            // Names match exactly after trimming the appointment name only. No match leaves the
            // appointment without a customer, and two or more matches mark it ambiguous.
            var named = customers.Where(c => c.DisplayName == a.CustomerName.Trim()).ToList();
            // 同名の顧客が複数いる時は顧客を特定せず、直近の鑑定やメモも引かない。
            var ambiguous = named.Count > 1;
            var hit = named.Count == 1 ? named[0] : null;
            var person = hit is null ? null : new FengshuiPro.Application.Operations.PrepSheetContentBuilder.CustomerLookup(
                hit.CustomerId, hit.DisplayName, hit.BirthDate, hit.BirthTime, hit.Gender);
            // The latest session and note are looked up only for a uniquely matched customer. The
            // latest note is the one with the newest SavedAt.
            var lastSession = hit is null ? null : sessions.ExecuteAsync(hit.CustomerId, 1).GetAwaiter().GetResult().FirstOrDefault();
            var lastNote = hit is null ? null : noteStore.Load(hit.CustomerId).OrderByDescending(n => n.SavedAt).FirstOrDefault();
            return FengshuiPro.Application.Operations.PrepSheetContentBuilder.Build(
                engine, a, person, targetDate, lastSession, lastNote, null, ambiguous);
        }).ToList();

        var profile = provider.GetRequiredService<IPractitionerProfileStore>().Load();
        // The exporter is called even when no appointment falls on the date. The appointment count
        // is recorded in the JSON.
        var result = provider.GetRequiredService<FengshuiPro.Application.Operations.IPrepSheetPdfExporter>().Export(
            new FengshuiPro.Application.Operations.PrepSheetPdfRequest(targetDate, appointmentInputs, directory, profile));

        WriteCliJson(directory, "prepsheet-result.json",
            new { TargetDate = targetDate.ToString("yyyy-MM-dd"), AppointmentCount = appointments.Count, result.OutputPath, result.PageCount, result.Message });
        if (!string.IsNullOrEmpty(result.OutputPath))
        {
            return true;
        }

        Console.Error.WriteLine(result.Message);
        return false;
    }

    private static bool ExportSns(IServiceProvider provider, string outputDirectory, string[] args)
    {
        if (!GuardProTool("SNS投稿素材スタジオ", outputDirectory, "sns-export-result.json")) return false;
        var directory = OutputDir(outputDirectory);

        var targetDate = ParseDateArg(TryGetArgValue(args, "--date")?.Replace('/', '-')) ?? DateOnly.FromDateTime(DateTime.Now);
        // --week is a presence-only flag matched exactly. It switches each request from one card
        // to ExportWeek's series.
        bool week = args.Contains("--week");
        string templateArg = NormalizeOption(TryGetArgValue(args, "--template"), "1");   // 1:今日の運気／2:本命卦／3:今月の運気
        string sizeArg = NormalizeOption(TryGetArgValue(args, "--size"), "square");      // square／portrait／all
        string colorArg = NormalizeOption(TryGetArgValue(args, "--color"), "white");     // white／forest／kinari／all

        // "all" expands to every template enum value. Unknown text, like the default "1", selects
        // TodayDirections.
        var templateList = templateArg == "all"
            ? System.Enum.GetValues<FengshuiPro.Application.Operations.SnsCardTemplateKind>().ToList()
            : new List<FengshuiPro.Application.Operations.SnsCardTemplateKind>
            {
                templateArg switch
                {
                    "2" or "gua" => FengshuiPro.Application.Operations.SnsCardTemplateKind.GuaGuide,
                    "3" or "monthly" => FengshuiPro.Application.Operations.SnsCardTemplateKind.MonthlyFlow,
                    _ => FengshuiPro.Application.Operations.SnsCardTemplateKind.TodayDirections,
                }
            };

        // "portrait", "tate" or "縦長" select Portrait. Any other value except "all" selects Square.
        var sizeList = sizeArg == "all"
            ? System.Enum.GetValues<FengshuiPro.Application.Operations.SnsCardSizeKind>().ToList()
            : new List<FengshuiPro.Application.Operations.SnsCardSizeKind>
            {
                (sizeArg is "portrait" or "tate" or "縦長")
                    ? FengshuiPro.Application.Operations.SnsCardSizeKind.Portrait
                    : FengshuiPro.Application.Operations.SnsCardSizeKind.Square
            };

        // Unknown colour names fall back to White, just as an absent --color does.
        var colorList = colorArg == "all"
            ? System.Enum.GetValues<FengshuiPro.Application.Operations.SnsCardColorThemeKind>().ToList()
            : new List<FengshuiPro.Application.Operations.SnsCardColorThemeKind>
            {
                colorArg switch
                {
                    "forest" or "墨緑" => FengshuiPro.Application.Operations.SnsCardColorThemeKind.Forest,
                    "kinari" or "生成り" => FengshuiPro.Application.Operations.SnsCardColorThemeKind.Kinari,
                    _ => FengshuiPro.Application.Operations.SnsCardColorThemeKind.White
                }
            };

        var request = ReadToolRequest(provider.GetRequiredService<ShellViewModel>(), args);
        var chart = provider.GetRequiredService<FengshuiPro.Application.Readings.ExecuteReadingUseCase>().ComputeChart(request);
        var profile = provider.GetRequiredService<IPractitionerProfileStore>().Load();
        var exporter = provider.GetRequiredService<FengshuiPro.Application.Operations.ISnsCardImageExporter>();

        // One request is made for each template, size and colour combination, so the request count
        // is the product of the three list lengths. One value each gives 1×1×1 = 1 card, or one
        // weekly series with --week.
        var results = new List<FengshuiPro.Application.Operations.SnsCardExportResult>();
        foreach (var tpl in templateList)
        foreach (var sz in sizeList)
        foreach (var clr in colorList)
        {
            var cardRequest = new FengshuiPro.Application.Operations.SnsCardExportRequest(tpl, chart, targetDate, sz, clr, profile, directory);
            results.AddRange(week ? exporter.ExportWeek(cardRequest) : new[] { exporter.Export(cardRequest) });
        }

        WriteCliJson(directory, "sns-export-result.json", new
        {
            Templates = templateList.Select(t => t.ToString()), Sizes = sizeList.Select(s => s.ToString()), Colors = colorList.Select(c => c.ToString()),
            Week = week, Count = results.Count, DistinctFileCount = results.Select(r => r.OutputPath).Distinct().Count(), Files = results
        });
        // Success requires at least one result and a non-empty path on every result.
        return results.Count > 0 && results.All(r => !string.IsNullOrEmpty(r.OutputPath));
    }

    private static bool ExportMonthlyPdf(IServiceProvider provider, string outputDirectory, string[] args)
    {
        if (!GuardProTool("月運深掘りレポートPDF", outputDirectory, "monthly-deep-report-pdf-result.json")) return false;
        var directory = OutputDir(outputDirectory);
        // The year defaults to the current year. The content builder returns the month details and
        // the kua narrative for that year.
        int year = int.TryParse(TryGetArgValue(args, "--year"), out var y) ? y : DateTime.Now.Year;

        var request = ReadToolRequest(provider.GetRequiredService<ShellViewModel>(), args);
        var chart = provider.GetRequiredService<FengshuiPro.Application.Readings.ExecuteReadingUseCase>().ComputeChart(request);
        var engine = provider.GetRequiredService<IFengshuiCalculationEngine>();
        var content = FengshuiPro.Text.MonthlyDeepReportContentBuilder.Build(chart, engine, year);

        var profile = provider.GetRequiredService<IPractitionerProfileStore>().Load();
        var exporter = provider.GetRequiredService<FengshuiPro.Application.Operations.IMonthlyDeepReportPdfExporter>();
        var pdfResult = exporter.Export(new FengshuiPro.Application.Operations.MonthlyDeepReportPdfRequest(
            chart.Input.DisplayName, year, chart, content.Details, content.GuaNarrative, directory, profile));

        return FinishToolExport("monthly-deep-report-pdf-result.json", directory, pdfResult, pdfResult.OutputPath, pdfResult.Message);
    }

    /// <summary>
    /// 鑑定文のテキスト/RTF書き出し（総合鑑定の本文と命盤の行を出す）。
    ///  --format text（既定） → .txt
    ///  --format rtf／word → .rtf
    /// </summary>
    private static bool ExportTextReport(IServiceProvider provider, string outputDirectory, string[] args)
    {
        if (!GuardProTool("鑑定文のテキスト/RTF書き出し", outputDirectory, "text-export-result.json")) return false;
        var directory = OutputDir(outputDirectory);
        // "rtf" or "word" selects RTF. Anything else, including an absent --format, writes plain
        // text.
        var format = (TryGetArgValue(args, "--format") ?? "").Trim().ToLowerInvariant() switch
        {
            "rtf" or "word" => FengshuiPro.Application.Operations.TextReportFormat.Rtf,
            _ => FengshuiPro.Application.Operations.TextReportFormat.Txt,   // text／未指定
        };
        var request = ReadToolRequest(provider.GetRequiredService<ShellViewModel>(), args);
        var readingUseCase = provider.GetRequiredService<FengshuiPro.Application.Readings.ExecuteReadingUseCase>();
        // The theme is always replaced with "総合鑑定", and the report lines come from the resulting
        // chart.
        var reading = readingUseCase.Execute(request with { Theme = "総合鑑定" });
        // The display name is looked up by the request's rule-set id, as filled in by the shell's
        // intake.
        var ruleSetName = provider.GetRequiredService<IRuleSetCatalog>().GetRequired(request.RuleSetId).DisplayName;
        var profile = provider.GetRequiredService<IPractitionerProfileStore>().Load();
        var exporter = provider.GetRequiredService<FengshuiPro.Application.Operations.ITextReportExporter>();
        var result = exporter.Export(new FengshuiPro.Application.Operations.TextReportExportRequest(
            request.DisplayName,
            "総合鑑定",
            ruleSetName,
            reading.ReadingText,
            FengshuiPro.Presentation.ViewModels.ShellViewModel.BuildReportLines(reading.Chart),
            directory,
            format,
            profile));
        WriteCliJson(directory, "text-export-result.json",
            new { Format = format.ToString(), result.OutputPath, result.BytesWritten, result.Message });
        if (!string.IsNullOrEmpty(result.OutputPath))
        {
            return true;
        }

        Console.Error.WriteLine(result.Message);
        return false;
    }

    /// <summary>
    /// 予約のカレンダー書き出し（.ics）。指定の期間（既定30日・--days は1以上）の予約を iCalendar 形式で出す。
    ///  --from yyyy-MM-dd（既定＝今日）／--days
    /// </summary>
    private static bool ExportIcs(IServiceProvider provider, string outputDirectory, string[] args)
    {
        if (!GuardProTool("予約のカレンダー書き出し（.ics）", outputDirectory, "ics-export-result.json")) return false;
        var directory = OutputDir(outputDirectory);
        var windowStart = ParseDateArg(TryGetArgValue(args, "--from")?.Replace('/', '-')) ?? DateOnly.FromDateTime(DateTime.Now);
        // Days is at least 1: "--days 0" or "-5" gives 1, and an absent or invalid value gives 30.
        int days = int.TryParse(TryGetArgValue(args, "--days"), out var d) ? Math.Max(d, 1) : 30;

        provider.GetRequiredService<InitializePracticeStoreUseCase>().ExecuteAsync().GetAwaiter().GetResult();
        // Up to 5000 appointments are passed with the window start and length. The exporter
        // receives the whole list, and EventCount in the JSON comes from its result.
        var appointments = provider.GetRequiredService<ListAppointmentsUseCase>().ExecuteAsync(5000).GetAwaiter().GetResult();
        var exporter = provider.GetRequiredService<FengshuiPro.Application.Operations.IIcsExporter>();
        var result = exporter.Export(new FengshuiPro.Application.Operations.IcsExportRequest(
            appointments, windowStart, days, directory));
        WriteCliJson(directory, "ics-export-result.json",
            new { FromDate = windowStart.ToString("yyyy-MM-dd"), Days = days, result.EventCount, result.OutputPath, result.Message });
        if (!string.IsNullOrEmpty(result.OutputPath))
        {
            return true;
        }

        Console.Error.WriteLine(result.Message);
        return false;
    }

    /// <summary>
    /// 一括量産（--export-batch DIR）。
    /// 登録済み顧客ごとに、選んだ 年間開運手帳PDF／リピーター差分レポートPDF／月運深掘りレポートPDF を
    /// 顧客別フォルダへ出す。--kinds（種類）・--year（基準年。既定＝今年）・--ids（顧客IDで絞り込み）。
    /// </summary>
    private static bool ExportBatch(IServiceProvider provider, string outputDirectory, string[] args)
    {
        if (!GuardProTool("一括量産", outputDirectory, "batch-summary.json")) return false;
        var directory = OutputDir(outputDirectory);

        var kinds = FengshuiPro.Application.Operations.PremiumBatchKinds.Parse(TryGetArgValue(args, "--kinds"));
        var now = DateTime.Now;
        int year = int.TryParse(TryGetArgValue(args, "--year"), out var yy) ? yy : now.Year;
        var targetDate = DateOnly.FromDateTime(now);
        var idsArg = TryGetArgValue(args, "--ids");
        // A blank --ids gives null, which passes every customer to SelectTargets. Otherwise "a,
        // b,,c" becomes [a, b, c].
        List<string>? ids = string.IsNullOrWhiteSpace(idsArg)
            ? null
            : idsArg.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

        provider.GetRequiredService<InitializeCustomerStoreUseCase>().ExecuteAsync().GetAwaiter().GetResult();
        var customers = provider.GetRequiredService<SearchCustomersUseCase>()
            .ExecuteAsync(new CustomerSearchQuery("", 500, 0)).GetAwaiter().GetResult();
        // The planner splits the customers into targets and skipped names, and both are reported
        // in the summary.
        var selection = FengshuiPro.Application.Operations.PremiumBatchPlanner.SelectTargets(
            customers.Select(c => (c.CustomerId, c.DisplayName, c.BirthDate, c.BirthTime, c.Gender)), ids);

        var engine = provider.GetRequiredService<IFengshuiCalculationEngine>();
        var ruleSet = provider.GetRequiredService<IRuleSetCatalog>().GetRequired("FENGSHUI_STANDARD");
        var profile = provider.GetRequiredService<IPractitionerProfileStore>().Load();

        var techoExporter = provider.GetRequiredService<FengshuiPro.Application.Operations.IFengshuiTechoPdfExporter>();
        var diffExporter = provider.GetRequiredService<FengshuiPro.Application.Operations.IFengshuiDiffPdfExporter>();
        var monthlyExporter = provider.GetRequiredService<FengshuiPro.Application.Operations.IMonthlyDeepReportPdfExporter>();

        var fengshuiBatchSucceeded = new List<object>();
        var fengshuiBatchFailed = new List<object>();
        foreach (var target in selection.Targets)
        {
            // Each folder name joins the display name and the customer id, then passes through
            // MakeSafeFileName, so two customers with the same name still get separate folders.
            var customerDirectory = Path.Combine(directory, FortuneKit.Pdf.PdfReportComponents.MakeSafeFileName($"{target.DisplayName}_{target.CustomerId}"));
            Directory.CreateDirectory(customerDirectory);

            FengshuiPro.Core.Domain.FengshuiChart chartBatch;
            // A chart failure is recorded once as "(命盤計算)" and skips every kind for that customer.
            try
            {
                chartBatch = engine.Calculate(
                    new FengshuiPro.Core.Domain.BirthProfile(target.DisplayName, target.BirthDate, target.BirthTime ?? new TimeOnly(12, 0), target.Gender),
                    ruleSet.Profile);
            }
            catch (Exception ex)
            {
                fengshuiBatchFailed.Add(new { target.CustomerId, target.DisplayName, Kind = "(命盤計算)", Error = ex.Message });
                continue;
            }

            foreach (var kind in kinds)
            {
                // Each kind has its own try, so one failing PDF is recorded and the remaining
                // kinds and customers still run.
                try
                {
                    switch (kind)
                    {
                        case FengshuiPro.Application.Operations.PremiumBatchKind.Techo:
                            {
                                var rTecho = techoExporter.Export(new FengshuiPro.Application.Operations.FengshuiTechoPdfRequest(
                                    target.DisplayName, year, chartBatch, customerDirectory, profile));
                                fengshuiBatchSucceeded.Add(new { target.CustomerId, target.DisplayName, Kind = "techo", rTecho.OutputPath, rTecho.PageCount });
                                break;
                            }
                        case FengshuiPro.Application.Operations.PremiumBatchKind.Diff:
                            {
                                var rDiff = diffExporter.Export(new FengshuiPro.Application.Operations.FengshuiDiffPdfRequest(
                                    target.DisplayName, chartBatch, targetDate, targetDate, false, customerDirectory, profile));
                                fengshuiBatchSucceeded.Add(new { target.CustomerId, target.DisplayName, Kind = "diff", rDiff.OutputPath, rDiff.PageCount });
                                break;
                            }
                        case FengshuiPro.Application.Operations.PremiumBatchKind.Monthly:
                            {
                                var content = FengshuiPro.Text.MonthlyDeepReportContentBuilder.Build(chartBatch, engine, year);
                                var rDeep = monthlyExporter.Export(new FengshuiPro.Application.Operations.MonthlyDeepReportPdfRequest(
                                    target.DisplayName, year, chartBatch,
                                    content.Details, content.GuaNarrative, customerDirectory, profile));
                                fengshuiBatchSucceeded.Add(new { target.CustomerId, target.DisplayName, Kind = "monthly", rDeep.OutputPath, rDeep.PageCount });
                                break;
                            }
                    }
                }
                catch (Exception ex)
                {
                    fengshuiBatchFailed.Add(new { target.CustomerId, target.DisplayName, Kind = kind.ToString(), Error = ex.Message });
                }
            }
        }

        WriteCliJson(directory, "batch-summary.json", new
        {
            Year = year,
            Kinds = kinds.Select(k => k.ToString()).ToList(),
            CustomerCount = customers.Count,
            TargetCount = selection.Targets.Count,
            SkippedCount = selection.SkippedNames.Count,
            SkippedNames = selection.SkippedNames,
            GeneratedCount = fengshuiBatchSucceeded.Count,
            ErrorCount = fengshuiBatchFailed.Count,
            Generated = fengshuiBatchSucceeded,
            Errors = fengshuiBatchFailed
        });
        // Zero targets only produces a console note. The method returns true regardless of errors,
        // so callers read ErrorCount and TargetCount from the summary.
        if (selection.Targets.Count == 0)
        {
            Console.Error.WriteLine("一括量産の対象0件です（有効な生年月日を持つ顧客が見つかりませんでした）。");
        }
        return true;
    }

    private static void ApplyScreen(ShellViewModel shell, string screen)
    {
        // For every screen other than the two activation aliases, the shell is marked activated
        // before switching. On those two it is left unchanged.
        if (!screen.Equals("activation", StringComparison.OrdinalIgnoreCase)
            && !screen.Equals("manual-activation", StringComparison.OrdinalIgnoreCase))
        {
            shell.IsActivated = true;
        }

        // Matching is on the lower-cased name, so "Cockpit" gives LiveCockpit. Any unlisted name,
        // such as "curve", falls back to MeibanWorkbench.
        shell.SelectedScreen = screen.ToLowerInvariant() switch
        {
            "diagnostics" or "first-run" => AppScreen.Diagnostics,
            "activation" or "manual-activation" => AppScreen.License,
            "dashboard" => AppScreen.Dashboard,
            "customers" or "customer" => AppScreen.Customers,
            "intake" => AppScreen.CustomerIntake,
            "workbench" or "meiban" or "chart" => AppScreen.MeibanWorkbench,
            "details" or "palaces" => AppScreen.PalaceDetails,
            "cycles" or "fortune" => AppScreen.FortuneCycles,
            "comparison" or "ruleset" => AppScreen.RuleSetComparison,
            "compatibility" => AppScreen.Compatibility,
            "editor" or "reading-editor" => AppScreen.ReadingEditor,
            "pdf" => AppScreen.Pdf,
            "ruleset-settings" => AppScreen.RuleSetSettings,
            "master-data" or "master" => AppScreen.MasterData,
            "practice" or "appointments" => AppScreen.Practice,
            "assistant" or "ai-assistant" or "ai" or "chat" => AppScreen.AiAssistant,
            "social-post" or "socialpost" or "social" or "sns" => AppScreen.SocialPost,
            "settings" => AppScreen.Settings,
            "studio" or "report-studio" => AppScreen.ReportStudio,
            "bunko" or "library" => AppScreen.ReadingLibrary,
            "cockpit" or "live-cockpit" or "live" => AppScreen.LiveCockpit,
            "mail-pack" or "mail-reading-pack" or "mail" => AppScreen.MailReadingPack,
            "present" or "presentation" => AppScreen.PresentationMode,
            _ => AppScreen.MeibanWorkbench
        };
    }

    private static void RunAiTest(IServiceProvider provider, string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var polisher = provider.GetRequiredService<ILocalTextPolisher>();

        // 本文は実際に生成した総合鑑定文。--ai-test-short では短い固定文で確認する
        string sample;
        // --ai-test-short is read from the process command line with a case-insensitive match and
        // swaps in a short fixed passage instead of a generated reading.
        if (Environment.GetCommandLineArgs().Any(a => a.Equals("--ai-test-short", StringComparison.OrdinalIgnoreCase)))
        {
            sample = "【本命卦】\n本命卦は坎（北）で、東四命に属します。生気（最良）は東南の方位です。\n落ち着いた環境で力を発揮しやすく、寝室や仕事机を吉方位に向けると安定しやすい配置です。";
        }
        else
        {
            var shell = provider.GetRequiredService<ShellViewModel>();
            shell.IntakeDisplayName = "サンプル 太郎";
            shell.IntakeBirthDateText = "1985/06/15";
            shell.IntakeBirthTimeText = "10:30";
            shell.IntakeGenderText = "男";
            shell.RecomputeChart();
            // The full-length input is the preview produced by recomputing the sample chart. An
            // empty string is used when there is no preview.
            sample = shell.PreviewText ?? "";
        }

        var sw = Stopwatch.StartNew();
        // Polishing runs on the thread pool and is waited on here. The elapsed time therefore
        // covers the whole call, including any fallback to the offline polisher.
        var result = Task.Run(() => polisher.PolishAsync(sample)).GetAwaiter().GetResult();
        sw.Stop();

        var json = new
        {
            ModelDetected = provider.GetRequiredService<FortuneKit.LocalAi.LlamaServerHost>().ModelPath,
            result.UsedLocalModel,
            result.Mode,
            ElapsedMs = sw.ElapsedMilliseconds,
            InputLength = sample.Length,
            OutputLength = result.Text.Length,
            Input = sample,
            Output = result.Text,
            result.Notes
        };
        File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(json, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }), System.Text.Encoding.UTF8);
    }
}
