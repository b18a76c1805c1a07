/*
 * Drives ShellViewModel end to end with real SQLite customer and practice repositories, JSON
 * stores, licensing and PDF exporters, all under one temporary folder per test instance. Shell
 * builds a new view model on each call over that same folder. A later call therefore sees the
 * state file, licence token, layout, notes and database that earlier calls left behind, which the
 * tests use to check first-run routing, persistence and reloads. One Dialogs object answers every
 * confirmation and folder prompt and counts the confirmations. Premium-screen tests branch on
 * AppEdition.IsPremium and check only the refusal path in other builds.
 */
using FengshuiPro.Application.Operations;
using FengshuiPro.Application.Readings;
using FengshuiPro.Application.RuleSets;
using FengshuiPro.Core.Calculation;
using FengshuiPro.Core.Domain;
using FengshuiPro.Pdf;
using FengshuiPro.Presentation.Navigation;
using FengshuiPro.Presentation.ViewModels;
using FengshuiPro.Rulesets;
using FengshuiPro.Text;
using FortuneKit.Application.Customers;
using FortuneKit.Application.Operations;
using FortuneKit.Application.Practice;
using FortuneKit.Application.Startup;
using FortuneKit.Data.Customers;
using FortuneKit.Data.Practice;
using FortuneKit.Data.Sqlite;
using FortuneKit.Diagnostics;
using FortuneKit.Domain;
using FortuneKit.Licensing;
using FortuneKit.LocalAi;
using FortuneKit.Presentation.Services;
using FortuneKit.Security;

namespace FengshuiPro.Tests;

// Wired as App.ConfigureServices does: the program's key (never activated), temp paths, no AI server.
public sealed class ShellTests : IDisposable
{
    /// <summary>
    /// This is the default public key for Shell; the activation request test swaps in a freshly
    /// generated pair so it can sign its own token.
    /// </summary>
    private const string Pem = "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEcKP9x0JQ389Uz+1noi2RJyPA1P30\nD/s/ejWxCM4LWuy/1WL4saQGZToDg5GX0nLam/q55HouHac/zdTAjPlvIQ==\n-----END PUBLIC KEY-----\n";
    private const string Unavailable = "AIは使えません。";
    /// <summary>
    /// Every path built by P lands in this folder, and Dispose removes it after the host is
    /// disposed.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("fsp-shell-").FullName;
    private readonly SqliteCustomerRepository _db;
    private readonly SqlitePracticeRepository _pr;
    private readonly LlamaServerHost _host;
    private readonly Dialogs _dialogs = new();

    public ShellTests()
    {
        // Both repositories share one connection factory and so one database file, fs.db, which
        // the backup service also points at.
        var cf = new SqliteConnectionFactory(new SqliteDataOptions(P("fs.db")));
        (_db, _pr) = (new(cf), new(cf));
        // The server path names a file that is never created, so every AI job in the shell takes
        // its offline path.
        _host = new LlamaServerHost(new LocalAiSettings(P("none"), P("models")));
    }

    public void Dispose() { _host.Dispose(); Directory.Delete(_dir, true); }

    private string P(string name) => Path.Combine(_dir, name);

    private void Seed(int n)
    {
        // The store is initialised before the inserts; customer i is named by its index and born
        // on 12 March of 1970 + i, so Seed(3) gives the years 1971 to 1973.
        new InitializeCustomerStoreUseCase(_db).ExecuteAsync().Wait();
        for (var i = 1; i <= n; i++)
            new CreateCustomerUseCase(_db).ExecuteAsync(new CreateCustomerRequest($"顧客 {i}", "", new DateOnly(1970 + i, 3, 12), null, Gender.Male, "", "")).Wait();
    }

    /// <summary>
    /// Counts through a fresh search on the same repository, so the number reflects the database
    /// rather than the view model's list.
    /// </summary>
    private int InDb() => new SearchCustomersUseCase(_db).ExecuteAsync(new CustomerSearchQuery("", 100, 0)).Result.Count;

    private ShellViewModel Shell(string pem = Pem, ILicenseService? service = null)
    {
        // The service defaults to the real LicenseService; passing OtherDevice changes only the
        // device information used for matching.
        var lic = new LicenseManager(service ?? new LicenseService(), pem, P("license.token"));
        var state = new JsonAppStateStore(P("state.json"));
        var users = new JsonUserRuleSetStore(P("rules.json"));
        var rules = new DefaultRuleSetCatalog(users);
        var engine = new FengshuiCalculationEngine();
        var layouts = new JsonReportLayoutStore(P("layout.json"));
        // The exporter and the view model share one layout store instance, so a layout saved in
        // ReportStudio is the one the exporter sees.
        var pdf = new FengshuiPdfReportExporter(layouts);
        // The arguments follow the ShellViewModel constructor order; _dialogs is passed twice
        // because it serves as both the confirmation dialog and the save location picker.
        return new ShellViewModel(
            new RunFirstDiagnosticsUseCase(new DiagnosticsService(new SystemEnvironmentProbe("FengshuiPro", P("data")))),
            new GetStartupRouteUseCase(state, lic), state,
            new CreateManualActivationRequestUseCase(lic), new GetLicenseStatusUseCase(lic), new ActivateLicenseUseCase(lic),
            _dialogs, new AskAiAssistantUseCase(new LocalAiChatService(_host, Unavailable)),
            new CreateBackupUseCase(new EncryptedBackupService(P("fs.db"), new BackupFormat("FSPROBK1", "test"))),
            new JsonPractitionerProfileStore(P("profile.json"), FengshuiBranding.DefaultProfile),
            new ExecuteReadingUseCase(engine, rules, new ProfessionalReadingTextGenerator()),
            new GetRuleSetsUseCase(rules), engine, rules, users,
            new ExportPdfReportUseCase(pdf), pdf, new CompatibilityReadingTextGenerator(),
            new DeleteCustomerUseCase(_db), _dialogs,
            new PolishReadingTextUseCase(new LlamaServerTextPolisher(_host, "整える", new OfflineTextPolisher("注"))),
            new InitializeCustomerStoreUseCase(_db), new SearchCustomersUseCase(_db), new CreateCustomerUseCase(_db),
            new CreateReadingSessionUseCase(_db), new ListReadingSessionsUseCase(_db),
            new InitializePracticeStoreUseCase(_pr), new CreateAppointmentUseCase(_pr), new ListAppointmentsUseCase(_pr),
            new GetRevenueSummaryUseCase(_pr), new GetMonthlyRevenueUseCase(_pr),
            new GenerateSocialPostUseCase(new LlamaServerSocialPostGenerator(_host, new OfflineSocialPostComposer())),
            layouts, new JsonCockpitNoteStore(P("cockpit.json")), new JsonMailTemplateStore(P("mail.json")), new MailReadingPdfExporter());
    }

    [Fact]
    public void Startup_LoadsStateThenFirstRunThenActivation()
    {
        Seed(2);
        var vm = Shell();
        // On load, the first rule set is selected and, with customers present, a customer is
        // selected and its chart computed.
        Assert.Equal(vm.RuleSets[0].RuleSetId, vm.SelectedRuleSetId);
        Assert.Equal((2, vm.SelectedCustomer!.DisplayName), (vm.Customers.Count, vm.LastChart!.Input.DisplayName));
        Assert.NotEmpty(vm.DiagnosticsLines);
        // A fresh state file and no licence put the first shell into trial on the first-run
        // diagnostics screen.
        Assert.Equal((true, AppScreen.FirstRunDiagnostics), (vm.IsTrial, vm.SelectedScreen));
        // A second shell over the state the first one wrote skips first run and routes to manual
        // activation.
        Assert.Equal(AppScreen.ManualActivation, Shell().SelectedScreen);
    }

    [Fact]
    public async Task Intake_RecomputesChart_BadDateKeepsIt()
    {
        Seed(1);
        var vm = Shell();
        // Each intake setter recomputes LastChart, and 女 selects Gender.Female.
        vm.IntakeDisplayName = "花子";
        vm.IntakeBirthDateText = "1990/2/10";
        vm.IntakeGenderText = "女";
        var chart = vm.LastChart!;
        Assert.Equal(("花子", new DateOnly(1990, 2, 10), Gender.Female), (chart.Input.DisplayName, chart.Input.BirthDate, chart.Input.Gender));
        // The annual fortune rows follow the chart's annuals one to one, each labelled with its
        // year and 年.
        Assert.Equal(chart.Annuals.Select(a => $"{a.Year}年"), vm.AnnualFortunes.Select(r => r.Year));

        // A day-first date does not parse, so the previous chart object is kept as it was.
        vm.IntakeBirthDateText = "15/06/1985";
        Assert.Same(chart, vm.LastChart);
        await vm.ExecuteReadingCommand.ExecuteAsync(null);
        // Running a reading with the bad date reports the expected yyyy/MM/dd format.
        Assert.Contains("yyyy/MM/dd", vm.StatusMessage);
        vm.CreateCustomerCommand.Execute(null);
        // Creating a customer while the date is unparsable adds nothing: one customer stays in the
        // list and one in the database.
        Assert.Equal((1, 1), (vm.Customers.Count, InDb()));
    }

    [Fact]
    public async Task ExecuteReading_WritesSectionsAndSavesSession()
    {
        Seed(1);
        var vm = Shell();
        await vm.ExecuteReadingCommand.ExecuteAsync(null);
        // The reading writes at least one 【…】 heading into the preview, copies it into the editor
        // and opens the chart workbench.
        Assert.Matches("【[^】]+】", vm.PreviewText);
        Assert.Equal((vm.PreviewText, AppScreen.ChartWorkbench), (vm.ReadingEditorText, vm.SelectedScreen));
        // Exactly one session is stored for the selected customer, with the selected rule set and
        // the 総合鑑定 theme.
        var session = Assert.Single(await new ListReadingSessionsUseCase(_db).ExecuteAsync(vm.SelectedCustomer!.CustomerId, 50));
        Assert.Equal((vm.SelectedRuleSetId, "総合鑑定"), (session.RuleSetId, session.Theme));
    }

    [Fact]
    public async Task PdfPreview_RendersEveryPageAsPng()
    {
        Seed(1);
        var vm = Shell();
        await vm.ExecuteReadingCommand.ExecuteAsync(null);
        // The summary kind is rendered, and the status begins with the total page count.
        await vm.RefreshPreviewCommand.ExecuteAsync("summary");
        Assert.StartsWith($"全{vm.PreviewPages.Count}ページ", vm.PreviewStatus);
        // Offset 16 skips the 8-byte PNG signature, the chunk length and the IHDR type to reach
        // the big-endian width.
        Assert.NotEmpty(vm.PreviewPages);
        // 150 DPI の A4 幅（PNG の IHDR の幅）
        Assert.All(vm.PreviewPages, p => Assert.Equal(1240, System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(p.AsSpan(16))));
    }

    [Fact]
    public void Customers_TrialLimit_DeleteOnlyAfterYes()
    {
        // Seeding one fewer than TrialCustomerLimit leaves room for exactly one more; the counts
        // below imply a limit of 5.
        Seed(ShellViewModel.TrialCustomerLimit - 1);
        var vm = Shell();
        vm.IntakeDisplayName = "追加 五郎";
        vm.CreateCustomerCommand.Execute(null);
        vm.IntakeDisplayName = "追加 六郎";
        vm.CreateCustomerCommand.Execute(null);
        // The second add goes past the limit and is refused with a message naming the limit.
        Assert.Contains($"{ShellViewModel.TrialCustomerLimit}件まで", vm.StatusMessage);
        Assert.Equal((5, 5), (vm.Customers.Count, InDb()));

        vm.DeleteSelectedCustomerCommand.Execute(null);
        // Yes starts false, so the first delete asks once and removes nothing.
        Assert.Equal((1, 5, 5), (_dialogs.Asked, vm.Customers.Count, InDb()));
        _dialogs.Yes = true;
        vm.DeleteSelectedCustomerCommand.Execute(null);
        // Once confirmed, one customer is removed, and the group member list shrinks with it to
        // four.
        Assert.Equal((4, 4, 4), (vm.Customers.Count, InDb(), vm.GroupMembers.Count));
    }

    [Fact]
    public void PremiumScreen_OpensInPremiumBuild_FallsBackInPro()
    {
        var vm = Shell();
        vm.SelectedScreen = AppScreen.ReportStudio;
        var first = vm.SelectedScreen;
        vm.NavigateCommand.Execute(AppScreen.LiveCockpit);
        // In non-premium builds, setting ReportStudio falls back to Dashboard, and so does
        // navigating to LiveCockpit.
        Assert.Equal(AppEdition.IsPremium ? (AppScreen.ReportStudio, AppScreen.LiveCockpit) : (AppScreen.Dashboard, AppScreen.Dashboard), (first, vm.SelectedScreen));
    }

    [Fact]
    public void LockedLicence_KeepsActivationScreen()
    {
        // The first shell uses up the first-run route, so the next shell's route depends only on
        // the licence.
        Shell(); // first run
        // A token whose body does not verify makes the next shell report itself locked.
        File.WriteAllText(P("license.token"), "FSLIC1.x");
        var vm = Shell();
        Assert.Equal((true, AppScreen.ManualActivation), (vm.IsLocked, vm.SelectedScreen));
        vm.SelectedScreen = AppScreen.Dashboard;
        vm.ActivationCodeInput = "FSLIC1.abc";
        vm.ActivateCommand.Execute(null);
        // While locked, neither navigating away nor activating with another bad code leaves the
        // activation screen.
        Assert.Equal((true, AppScreen.ManualActivation), (vm.IsLocked, vm.SelectedScreen));
    }

    [Fact]
    public void ActivationRequestCode_IssuedTokenActivatesThisDeviceOnly()
    {
        var keys = P("keys");
        // A freshly generated key pair replaces Pem, so this test can issue a token the shell will
        // accept.
        LicenseCli.GenerateKeys(keys);
        var pem = File.ReadAllText(Path.Combine(keys, LicenseCli.PublicKeyFile));
        var vm = Shell(pem);
        File.WriteAllText(P("request.txt"), vm.ActivationRequestCode);
        // The request code from this device goes through the CLI, which writes a signed token to
        // token.txt.
        Assert.True(LicenseCli.IssueToken(keys, P("request.txt"), "purchase", P("token.txt")));
        var other = Shell(pem, new OtherDevice());
        other.ActivationCodeInput = vm.ActivationCodeInput = File.ReadAllText(P("token.txt"));
        other.ActivateCommand.Execute(null);
        // The same token entered on OtherDevice fails the device match with this exact message.
        Assert.Equal((false, "この端末向けに発行された認証コードではありません。"), (other.IsActivated, other.StatusMessage));
        vm.ActivateCommand.Execute(null);
        // The device that made the request activates and moves to Dashboard.
        Assert.Equal((true, AppScreen.Dashboard), (vm.IsActivated, vm.SelectedScreen));
    }

    // 別の端末：照合に使う端末情報だけが違う
    private sealed class OtherDevice : ILicenseService
    {
        /// <summary>
        /// Every member except CurrentDeviceInfo delegates to a real LicenseService, so signing and
        /// verification behave as usual.
        /// </summary>
        private readonly LicenseService _s = new();
        public string CurrentDeviceInfo => "OTHER-PC|someone";
        public string DeviceIdOf(string deviceInfo) => _s.DeviceIdOf(deviceInfo);
        public ManualActivationRequest CreateRequest(string product, string deviceInfo) => _s.CreateRequest(product, deviceInfo);
        public ManualActivationRequest ParseRequest(string requestCode) => _s.ParseRequest(requestCode);
        public string Sign(LicenseToken token, string privateKeyPem) => _s.Sign(token, privateKeyPem);
        public LicenseToken? Verify(string code, string publicKeyPem, out string reason) => _s.Verify(code, publicKeyPem, out reason);
    }

    [Fact]
    public async Task PdfExport_WritesTrialPdfToChosenFolder()
    {
        var vm = Shell();
        vm.AskPdfLocationEachTime = true;
        // With asking turned on and Folder still null, the picker returns no folder and the export
        // reports a cancel.
        await vm.ExportPdfReportCommand.ExecuteAsync(null);
        Assert.Contains("キャンセル", vm.PdfStatusMessage);
        _dialogs.Folder = Directory.CreateDirectory(P("pdf-out")).FullName;
        await vm.ExportPdfReportCommand.ExecuteAsync(null);
        // Once a folder is chosen, exactly one PDF lands there and, because the shell is in trial,
        // carries the trial banner.
        var file = Assert.Single(Directory.GetFiles(_dialogs.Folder, "*.pdf"));
        Assert.Contains("【体験版・SAMPLE】", PdfTests.Read(file).Text);
    }

    [Fact]
    public async Task Assistant_ChatAndSocialPostOffline()
    {
        var vm = Shell();
        vm.ChatInput = "生気って何？";
        await vm.SendChatCommand.ExecuteAsync(null);
        // Sending clears the input; with no server the assistant recommends offline mode and
        // replies with the Unavailable text.
        Assert.Equal(("", "オフライン", Unavailable), (vm.ChatInput, vm.RecommendedAiMode, vm.ChatMessages[^1].Text));

        await vm.GenerateSocialPostCommand.ExecuteAsync(null);
        Assert.Equal("オフライン文面で作成しました。", vm.SocialPostStatus);
        // The offline post names the chart's best direction but never the customer's display name.
        Assert.Contains(vm.LastChart!.BaZhai.Best.Direction.Kanji(), vm.SocialPostDraftText);
        Assert.DoesNotContain(vm.LastChart.Input.DisplayName, vm.SocialPostDraftText);
    }

    [Fact]
    public void Xuankong_BoardFromHouseFacing()
    {
        var vm = Shell();
        vm.HouseFacingDegreesText = "400";
        vm.BuildXuankongCommand.Execute(null);
        // 400 lies outside 0 to 360, so the board is refused and the chart keeps no Xuankong data.
        Assert.Contains("0〜360", vm.XuankongStatus);
        Assert.Null(vm.LastChart!.Xuankong);

        (vm.HouseFacingDegreesText, vm.HouseOccupancyYearText) = ("180", "2024");
        vm.BuildXuankongCommand.Execute(null);
        var x = vm.LastChart!.Xuankong!;
        // Period 9, 子山午向: 4 at the centre flies forward (巽 is yang), so both 9s sit at the back (双星到坐).
        Assert.Equal((9, "午", "子"), (x.Period, x.FacingMountain.Name, x.SittingMountain.Name));
        Assert.Equal((9, 5, 4, 8, 9, 9), (x.Center.BaseStar, x.Center.MountainStar, x.Center.FacingStar, x.At(Direction8.South).FacingStar, x.At(Direction8.North).MountainStar, x.At(Direction8.North).FacingStar));
        // The presenter shows the board's facing label and all nine palace cells, and the screen
        // moves to chart details.
        Assert.Equal((x.FacingLabel, 9, AppScreen.ChartDetails), (vm.Presenter!.XuankongLabel, vm.Presenter.FlyingStarCells.Count, vm.SelectedScreen));
    }

    [Fact]
    public void Compatibility_OneToOneAndGroup()
    {
        Seed(3);
        var vm = Shell();
        vm.IntakeBirthDateText = "15/06/1985";
        vm.ExecuteCompatibilityCommand.Execute(null);
        // A day-first date stops the compatibility check before any result is stored.
        Assert.Contains("yyyy/MM/dd", vm.StatusMessage);
        Assert.Null(vm.LastCompatibility);

        vm.IntakeBirthDateText = "1990/02/10";
        // The pair is the first two customers in list order, read before the command runs.
        var (a, b) = (vm.Customers[0].DisplayName, vm.Customers[1].DisplayName);
        vm.ExecuteCompatibilityCommand.Execute(null);
        Assert.Equal(($"{a} × {b} の相性を計算しました。", AppScreen.Compatibility), (vm.StatusMessage, vm.SelectedScreen));
        Assert.NotEmpty(vm.LastCompatibility!.Themes);

        vm.GroupMembers[0].IsSelected = true;
        vm.ComputeGroupCompatibilityCommand.Execute(null);
        // A single selected member is too few for a group.
        Assert.Equal("メンバーを2名以上選んでください。", vm.GroupSummary);
        foreach (var m in vm.GroupMembers) m.IsSelected = true;
        vm.ComputeGroupCompatibilityCommand.Execute(null);
        // With three selected, the pairs come in list order: first with second, first with third,
        // then second with third.
        Assert.Equal([(a, b), (a, vm.Customers[2].DisplayName), (b, vm.Customers[2].DisplayName)], vm.GroupPairs.Select(p => (p.NameA, p.NameB)));
        // The average score is rounded with Math.Round, which rounds halves to even by default,
        // then cast to int for the summary.
        Assert.Equal($"3 名・3 組の相性を計算しました（平均スコア {(int)Math.Round(vm.GroupPairs.Average(p => p.Score))}）。", vm.GroupSummary);
    }

    [Fact]
    public void RuleSetComparison_OneRowPerRuleSet()
    {
        var vm = Shell();
        // There is one comparison row per rule set, in the same order as RuleSets.
        Assert.Equal(vm.RuleSets.Select(r => r.DisplayName), vm.RuleSetComparisonRows.Select(r => r.DisplayName));
        var gua = vm.LastChart!.Gua;
        var row = vm.RuleSetComparisonRows[0];
        // Row 0 joins the kua number, trigram and home direction in kanji, and its memo for the
        // first rule set is 立春境界・標準条件.
        Assert.Equal(($"{gua.KuaNumber} {gua.Trigram.Kanji()}（{gua.HomeDirection.Kanji()}）", vm.LastChart.BaZhai.Best.Direction.Kanji(), "立春境界・標準条件"),
            (row.Kua, row.BestDirection, row.DifferenceMemo));
    }

    [Fact]
    public void Practice_AppointmentsAndRevenue()
    {
        Seed(1);
        var vm = Shell();
        vm.NewAppointmentDate = "来週";
        vm.AddAppointmentCommand.Execute(null);
        // 来週 does not parse as yyyy/MM/dd HH:mm, so nothing is added.
        Assert.Equal(("予約日時は yyyy/MM/dd HH:mm 形式で入力してください。", 0), (vm.StatusMessage, vm.Appointments.Count));

        (vm.NewAppointmentName, vm.NewAppointmentDate, vm.NewAppointmentFee) = ("山田", "2025/11/20 10:00", "8000");
        vm.AddAppointmentCommand.Execute(null);
        (vm.NewAppointmentDate, vm.NewAppointmentFee) = (DateTime.Now.ToString("yyyy/MM/dd HH:mm"), "12000");
        // The second appointment is dated now, so it counts toward the current month.
        vm.AddAppointmentCommand.Execute(null);

        // A new shell re-reads the practice database, so the checks below cover persistence.
        vm = Shell();
        // Appointments are listed newest first, and the one dated now is listed under the seeded
        // customer's name rather than 山田.
        Assert.Equal([("顧客 1", 12000), ("山田", 8000)], vm.Appointments.Select(x => (x.CustomerName, x.Fee)));
        // This month holds only the appointment dated now, while the totals add both fees: 8,000 +
        // 12,000 = 20,000.
        Assert.StartsWith("今月 1 件 / 今月売上 12,000 円　｜　通算 2 件 / 20,000 円", vm.RevenueSummaryText);
        // Monthly rows run from the newest month down.
        Assert.Equal([(DateTime.Now.ToString("yyyy-MM"), 1, 12000L), ("2025-11", 1, 8000L)], vm.MonthlyRevenue.Select(r => (r.Month, r.Count, r.Revenue)));
    }

    // Premium-only screens: the Pro build (the default) must keep them closed; a build with
    // -p:Edition=Premium runs the real path.
    private static bool Premium => AppEdition.IsPremium;

    [Fact]
    public void MailReadingPack_DraftFromReading()
    {
        Seed(1);
        var vm = Shell();
        var m = vm.MailReadingPack;
        m.GenerateDraftCommand.Execute(null);
        if (!Premium)
        {
            // Without premium the draft is refused with PremiumOnlyMessage and no chart is
            // attached.
            Assert.Equal((false, "", MailReadingPackViewModel.PremiumOnlyMessage), (m.HasChart, m.DraftText, m.Status));
            return;
        }
        // The addressee comes from the current chart's display name.
        Assert.Equal((true, vm.LastChart!.Input.DisplayName), (m.HasChart, m.Addressee));
        Assert.StartsWith($"「{m.Categories[0].Label}」のドラフトを生成しました（本文 {m.CharCount}字", m.Status);
        Assert.NotEmpty(m.DraftText);
        m.SelectedCategoryId = m.Categories[1].Id;
        m.ExportPdfCommand.Execute(null);
        // Changing the category clears the draft, so exporting then asks for a new draft first.
        Assert.Equal(("", "先に「ドラフトを生成」してください。"), (m.DraftText, m.Status));
        m.GenerateDraftCommand.Execute(null);
        vm.IntakeDisplayName = "別の 方";
        // Changing the intake name clears the draft again and updates the addressee.
        Assert.Equal(("", "別の 方"), (m.DraftText, m.Addressee));
    }

    [Fact]
    public void LiveCockpit_SaveListDeleteNote()
    {
        Seed(1);
        var vm = Shell();
        var lc = vm.LiveCockpit;
        lc.NoteText = "寝室を北西へ";
        lc.SaveNoteToHistoryCommand.Execute(null);
        if (!Premium)
        {
            // Without premium the note is refused and cockpit.json is never written.
            Assert.Equal((LiveCockpitViewModel.PremiumOnlyMessage, false), (lc.NoteStatus, File.Exists(P("cockpit.json"))));
            return;
        }
        // A separate store over the same file checks what was actually persisted.
        var store = new JsonCockpitNoteStore(P("cockpit.json"));
        var id = vm.SelectedCustomer!.CustomerId;
        lc.SelectedNote = Assert.Single(lc.NoteHistory);
        Assert.Equal(("寝室を北西へ", lc.SelectedNote.EntryId), (lc.SelectedNote.Text, Assert.Single(store.Load(id)).EntryId));
        lc.DeleteSelectedNoteCommand.Execute(null);
        // Delete waits for confirmation, and with Yes false the note stays in the file.
        Assert.Single(store.Load(id));
        _dialogs.Yes = true;
        lc.DeleteSelectedNoteCommand.Execute(null);
        // Once confirmed, the note leaves both the history list and the file.
        Assert.Equal((0, 0), (lc.NoteHistory.Count, store.Load(id).Count));
    }

    [Fact]
    public void PresentationMode_ShowsChartDirections()
    {
        var vm = Shell();
        var p = vm.Presentation;
        p.SelectThemeCommand.Execute(PresentationTheme.DirectionGuide);
        vm.OpenPresentationModeCommand.Execute(null);
        // The theme is chosen before the mode opens, and its flags follow the choice in every
        // build.
        Assert.True(p.IsThemeDirectionGuide && !p.IsThemeChartMap);
        Assert.Equal((Premium, Premium), (p.HasChart, vm.SelectedScreen == AppScreen.PresentationMode));
        var expected = Premium ? vm.LastChart!.BaZhai.FourAuspicious.Select(d => d.Direction.Kanji()) : Enumerable.Empty<string>();
        // Only premium builds open the mode with a chart, listing the four auspicious directions
        // in chart order; other builds show no rows.
        Assert.Equal(expected, p.AuspiciousRows.Select(r => r.Direction));
    }

    [Fact]
    public void Library_AndReportStudioLayout()
    {
        var vm = Shell();
        var lib = vm.Library;
        (lib.SelectedCategory, lib.SearchText) = ("流年九星×本命卦", "一白水星");
        var rs = vm.ReportStudio;
        // Both of these standard chapters are switched off before saving.
        foreach (var c in rs.StandardChapters.Where(c => c.Key is "basic-info" or "xuankong")) c.IsEnabled = false;
        rs.SaveCommand.Execute(null);
        // This loads the file the shell wrote, and gives null if nothing was saved.
        var saved = new JsonReportLayoutStore(P("layout.json")).Load();
        if (!Premium)
        {
            Assert.Equal((LibraryViewerViewModel.PremiumOnlyMessage, 0), (lib.Status, lib.Entries.Count));
            // Without premium the library stays empty and the layout file is never written.
            Assert.Equal((ReportStudioViewModel.PremiumOnlyMessage, null), (rs.Status, saved));
            return;
        }
        Assert.True(lib.Entries.Count >= 8);
        // Every entry matches the category and contains the search term in its title or body.
        Assert.All(lib.Entries, e => Assert.True(e.Category == "流年九星×本命卦" && (e.Title + e.Body).Contains("一白水星")));
        lib.OnlyThisChart = true;
        // Restricting the entries to this chart leaves one, whose title quotes the chart's
        // trigram.
        Assert.Contains($"「{vm.LastChart!.Gua.Trigram.Kanji()}」", Assert.Single(lib.Entries).Title);

        // Although both chapters were switched off, basic-info is saved enabled and only xuankong
        // is saved disabled.
        Assert.Equal([true, false], saved!.StandardChapters.Where(c => c.Key is "basic-info" or "xuankong").Select(c => c.Enabled));
        // A new shell loads the saved layout, so xuankong starts disabled.
        Assert.False(Shell().ReportStudio.StandardChapters.Single(c => c.Key == "xuankong").IsEnabled);
    }

    /// <summary>
    /// Records how often confirmation is asked and answers with Yes; PickFolder returns Folder,
    /// where null is treated as a cancel.
    /// </summary>
    private sealed class Dialogs : IConfirmationDialog, ISaveLocationPicker
    {
        public bool Yes;
        public int Asked;
        public string? Folder;

        /// <summary>
        /// The increment happens before Yes is read, so every call is counted whatever the answer.
        /// </summary>
        public bool Confirm(string title, string message) => ++Asked > 0 && Yes;

        public string? PickFolder(string title, string? initialFolder) => Folder;
    }
}
