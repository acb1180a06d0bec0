/*
 * Runs a background loop that checks for an update and, once one is applied, calls the restart
 * action on the UI thread. Engine state is read only through the dispatcher. No check runs while
 * the engine is paused or a session is busy.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Admin;
using SelveVik;
using SelveVik.Support;
using SelveVik.Support.Services;

namespace App.Chat;

internal sealed partial class UpdateChecker
{
    private readonly SupportEngine _engine;
    private readonly ServerConnection _config;
    private readonly System.Windows.Threading.Dispatcher _ui;
    private readonly Action _restart;
    /// <summary>
    /// After Cancel the pending delay throws, ending RunAsync as canceled.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    internal static TimeSpan RetryDelay = TimeSpan.FromSeconds(45);
    internal static TimeSpan CheckInterval = TimeSpan.FromMinutes(30);

    public UpdateChecker(SupportEngine engine, ServerConnection config, System.Windows.Threading.Dispatcher ui, Action restart)
    {
        _engine = engine;
        _config = config;
        _ui = ui;
        _restart = restart;
    }

    public void Cancel() => _cts.Cancel();

    public async Task RunAsync()
    {
        var token = _cts.Token;
        var rnd = new Random();
        await Task.Delay(RetryDelay, token);
        while (!token.IsCancellationRequested)
        {
            try
            {
                // While paused or busy, the state is checked again every 30 minutes instead of
                // waiting the long interval.
                if (await _ui.InvokeAsync(() => _engine.Paused) || await SessionBusyAsync())
                {
                    await Task.Delay(CheckInterval, token);
                    continue;
                }

                var current = new Version(Product.Version);
                if (await TryUpdateAsync(current, token))
                {
                    await _ui.InvokeAsync(_restart);
                    return;
                }
            }
            catch { /* will retry */ }

            // Six hours plus 0 to 359 random minutes, so the next check comes between 6 and just
            // under 12 hours later.
            var wait = TimeSpan.FromHours(6) + TimeSpan.FromMinutes(rnd.Next(0, 360));
            await Task.Delay(wait, token);
        }
    }

    private Task<bool> SessionBusyAsync()
    {
        return _ui.InvokeAsync(SessionBusy).Task;
    }

    private bool SessionBusy()
    {
        if (_engine.Paused) return false;
        // Ended also counts as busy, so a finished session still postpones checks.
        return _engine.Phase is Phase.Connecting or Phase.Requesting or Phase.InSession or Phase.Ended;
    }
}
