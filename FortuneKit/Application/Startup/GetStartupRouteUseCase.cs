/*
 * Reads the app state first and the license manager only when the first-run check has passed.
 * MarkFirstRunCompleted is called before returning, so two Execute calls in a row give diagnostics
 * once and then a license-based route. The license state plays no part on the first run.
 */
using FortuneKit.Licensing;

namespace FortuneKit.Application.Startup;

public enum StartupRoute
{
    FirstRunDiagnostics,
    Activation,
    Dashboard,
}

/// <summary>
/// 起動時の画面: 初回起動は自動診断（その時点で初回起動済みと記録）、未認証・ロックは認証画面、認証済みはダッシュボード。
/// </summary>
public sealed class GetStartupRouteUseCase
{
    private readonly IAppStateStore _appState;
    private readonly ILicenseManager _license;

    public GetStartupRouteUseCase(IAppStateStore appState, ILicenseManager license)
    {
        _appState = appState;
        _license = license;
    }

    public StartupRoute Execute()
    {
        if (_appState.IsFirstRun)
        {
            _appState.MarkFirstRunCompleted();
            return StartupRoute.FirstRunDiagnostics;
        }
        return _license.GetStatus().IsActivated ? StartupRoute.Dashboard : StartupRoute.Activation;
    }
}
