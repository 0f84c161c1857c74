/*
 * Starts and shuts down the tray application and handles a few command lines that exit early: the
 * firewall helper and the startup-entry cleanup. In normal mode a named mutex allows only one
 * instance, and later launches signal named auto-reset events instead of starting again;
 * thread-pool waits pass those signals to the dispatcher. It then builds the main window and tray
 * icon. A left click starts a timer that lasts one double-click time and toggles the mini view
 * when it ticks; a double click, opening the menu or exiting stops that timer. Verification mode
 * skips the mutex, startup state and notifications, runs window checks and then exits.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using ValriRel.Core;
using ValriRel.Services;
using WindowsApp = System.Windows.Application;

namespace ValriRel;

public partial class App : WindowsApp
{
    /// <summary>
    /// _ownsInstance is true only when this process created the mutex and so holds it; OnExit
    /// releases it only then.
    /// </summary>
    private Mutex? _instance;
    private bool _ownsInstance;
    private EventWaitHandle? _showEvent;
    private RegisteredWaitHandle? _showRegistration;
    private NotifyIcon? _tray;
    private ContextMenuStrip? _menu;
    private Icon? _icon;
    private MainWindow? _window;
    /// <summary>
    /// Set once in OnStartup from the command line. It turns off startup-setting changes and
    /// internet notices, and it is required by the gesture check.
    /// </summary>
    private bool _verification;
    private ToolStripMenuItem? _startupItem;

    /// <summary>
    /// Drives the tray gesture logic without real mouse input and calls comprobarVista after each
    /// step with the view expected at that moment. Each wait is the system double-click time plus
    /// 150 ms, so any pending single-click timer has ticked before the next check. Throws unless
    /// running in verification mode with the tray, window and menu created.
    /// </summary>
    internal async Task VerificarGestosIcono(Action<ViewMode> comprobarVista)
    {
        if (!_verification || _tray is null || _window is null || _menu is null)
        {
            throw new InvalidOperationException("La comprobación de gestos requiere el modo de verificación.");
        }

        void LanzarEventoIcono(bool doble = false, MouseButtons boton = MouseButtons.Left)
        {
            // NotifyIcon has no public way to raise click events, so its protected raisers are
            // invoked through reflection; a double click is passed a click count of 2.
            var metodo = doble ? "OnMouseDoubleClick" : "OnMouseClick";
            typeof(NotifyIcon)
                .GetMethod(metodo, BindingFlags.Instance | BindingFlags.NonPublic)!
                .Invoke(_tray, new object[] { new MouseEventArgs(boton, doble ? 2 : 1, 0, 0, 0) });
        }

        _window.ShowMonitor();
        // The handlers ignore right and middle clicks, so after the wait the main window must
        // still be the current view.
        LanzarEventoIcono(boton: MouseButtons.Right); LanzarEventoIcono(boton: MouseButtons.Middle);
        await Task.Delay(SystemInformation.DoubleClickTime + 150);
        comprobarVista(ViewMode.Window);

        var vistaAnterior = ViewMode.Window;
        // Just after a left click the view must not have changed yet, because only the timer tick
        // toggles it. After the wait, the view must follow Window, Mini, Tray, Mini, Tray.
        foreach (var vistaEsperada in new[] { ViewMode.Mini, ViewMode.Tray, ViewMode.Mini, ViewMode.Tray })
        {
            LanzarEventoIcono();
            comprobarVista(vistaAnterior);
            await Task.Delay(SystemInformation.DoubleClickTime + 150);
            comprobarVista(vistaEsperada);
            vistaAnterior = vistaEsperada;
        }

        // Single throws unless exactly one MiniWindow is open.
        var miniatura = Windows.OfType<MiniWindow>().Single();
        foreach (var vistaInicial in new[] { ViewMode.Tray, ViewMode.Mini, ViewMode.Window })
        {
            if (vistaInicial == ViewMode.Mini) _window.HideMonitor();
            else if (vistaInicial == ViewMode.Tray) _window.ShowTrayOnly();
            else _window.ShowMonitor();

            // Counts how often the mini window becomes visible during a click that is followed by
            // a double click. The double click must cancel the pending single click, so the count
            // must stay at zero and the timer must be stopped.
            var aparicionesMiniatura = 0;
            void contarMiniatura(object? remitente, DependencyPropertyChangedEventArgs evento)
            {
                if (miniatura.IsVisible) aparicionesMiniatura++;
            }
            miniatura.IsVisibleChanged += contarMiniatura;
            try
            {
                LanzarEventoIcono();
                comprobarVista(vistaInicial);
                LanzarEventoIcono(doble: true);
                comprobarVista(ViewMode.Window);
                await Task.Delay(SystemInformation.DoubleClickTime + 150);
                comprobarVista(ViewMode.Window);
                if (aparicionesMiniatura != 0 || _temporizadorClicIcono.IsEnabled)
                {
                    throw new InvalidOperationException("El doble clic no debe mostrar la miniatura ni dejar un clic pendiente.");
                }
            }
            finally
            {
                miniatura.IsVisibleChanged -= contarMiniatura;
            }
        }

        _window.ShowTrayOnly();
        LanzarEventoIcono();
        // Raising Opening runs CancelarClicIcono, so the click just before it must not toggle
        // anything and the view stays Tray.
        typeof(ContextMenuStrip)
            .GetMethod("OnOpening", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(_menu, new object[] { new CancelEventArgs() });
        await Task.Delay(SystemInformation.DoubleClickTime + 150);
        comprobarVista(ViewMode.Tray);
        LanzarEventoIcono();
        // Items[0] is the "open main window" entry, so its position in CreateTray matters here.
        _menu.Items[0].PerformClick();
        await Task.Delay(SystemInformation.DoubleClickTime + 150);
        comprobarVista(ViewMode.Window);
        _window.HideMonitor();
        miniatura.OpenMain();
        comprobarVista(ViewMode.Window);
        _window.HideMonitor();
        miniatura.Close();
        comprobarVista(ViewMode.Tray);
        // Clicks, then changes the view before the timer ticks; the check after the wait requires
        // Mini.
        LanzarEventoIcono();
        _window.HideMonitor();
        await Task.Delay(SystemInformation.DoubleClickTime + 150);
        comprobarVista(ViewMode.Mini);

        // The same test with tray-only as the intervening view; the expected result is Tray.
        LanzarEventoIcono();
        _window.ShowTrayOnly();
        await Task.Delay(SystemInformation.DoubleClickTime + 150);
        comprobarVista(ViewMode.Tray);
        // Leaves the main window showing for the checks that come after.
        _window.ShowMonitor();
    }
    /// <summary>
    /// Runs at Input priority on the UI dispatcher. Its Tick is hooked in CreateTray and unhooked
    /// in OnExit.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _temporizadorClicIcono =
        new(System.Windows.Threading.DispatcherPriority.Input);

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Helper mode exits with the helper's return value as the process exit code, before any
        // mutex, window or tray is created.
        if (FirewallActions.IsHelper(e.Args))
        {
            Shutdown(FirewallActions.RunHelper(e.Args));
            return;
        }

        // The list patterns match only when the argument array is exactly that one flag. The
        // listed I/O, access, COM and security failures give exit code 1; other exceptions
        // propagate.
        if (e.Args is ["--remove-startup"] or ["--clean-legacy-startup"])
        {
            try
            {
                if (e.Args[0] == "--remove-startup")
                {
                    WindowsStartup.SetEnabled(false, Environment.ProcessPath ?? "", null, null);
                }
                else
                {
                    WindowsStartup.RemoveLegacyShortcuts(null);
                }
                Shutdown();
            }
            catch (Exception exception)
                when (exception is IOException or UnauthorizedAccessException or COMException or System.Security.SecurityException)
            {
                Shutdown(1);
            }
            return;
        }

        // Both verification forms need exactly two arguments, and the second is the output
        // directory used below.
        _verification = e.Args is ["--verify", _] or ["--verify-restore", _];
        var abrirHistorial = ContenidoNotificacionInternet.EsActivacionHistorial(e.Args);
        if (!_verification)
        {
            NotificadorInternetWindows.InicializarIdentidad();
            // With initiallyOwned true, the out value is true only if this call created the mutex;
            // only then does this process own it.
            _instance = new Mutex(true, @"Local\PulsoDeRed.Instance.v1", out _ownsInstance);
            if (!_ownsInstance)
            {
                try
                {
                    // A second instance started with --startup exits without signalling. Otherwise
                    // it sets the history event or the show event of the running instance and then
                    // shuts down, so only one tray icon exists.
                    if (!e.Args.Contains("--startup"))
                    {
                        using var signal = EventWaitHandle.OpenExisting(abrirHistorial ? @"Local\ValriRel.Historial.v1" : @"Local\PulsoDeRed.Show.v1");
                        signal.Set();
                    }
                }
                catch (WaitHandleCannotBeOpenedException)
                {
                    // La instancia anterior ha terminado mientras se abría el aviso.
                }
                Shutdown();
                return;
            }
            // Auto-reset wakes one wait per Set. Because executeOnlyOnce is false, the
            // registration keeps waiting after each signal. The callback runs on a pool thread, so
            // the window call is sent to the UI dispatcher, and _window?. covers a signal that
            // arrives before the window exists.
            _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\PulsoDeRed.Show.v1");
            _showRegistration = ThreadPool.RegisterWaitForSingleObject(
                _showEvent,
                (_, _) => Dispatcher.BeginInvoke(() => _window?.ShowMonitor()),
                null,
                Timeout.Infinite,
                false);
            _eventoHistorial = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\ValriRel.Historial.v1");
            _registroHistorial = ThreadPool.RegisterWaitForSingleObject(
                _eventoHistorial,
                (_, _) => Dispatcher.BeginInvoke(() => _window?.ShowApplicationHistory()),
                null,
                Timeout.Infinite,
                false);
        }

        // The restore check loads settings.json from the verification output directory instead of
        // the normal settings.
        var restoreVerification = _verification && e.Args[0] == "--verify-restore";
        _window = new MainWindow(_verification, restoreVerification
            ? Path.Combine(e.Args[1], "settings.json") : null);
        MainWindow = _window;
        // CreateTray reads _window.StartWithWindows, so it must run after the window is created.
        CreateTray();
        // Counts each time the main window becomes visible. The handler is attached before the
        // first view is shown so that show is counted too; the restore check reads the count
        // through a Func, which gives it the value at check time.
        var visibleTransitions = 0;
        _window.IsVisibleChanged += (_, _) =>
        {
            if (_window.IsVisible) visibleTransitions++;
        };
        _window.StartMonitoring();
        if (!_verification)
        {
            // In normal mode the actual startup state read from WindowsStartup replaces both the
            // window's stored preference and the menu check.
            var enabled = WindowsStartup.IsEnabled(Environment.ProcessPath ?? "", null);
            _window.SetStartupPreference(enabled);
            _startupItem!.Checked = enabled;
        }
        if (_verification && !restoreVerification)
        {
            _window.ShowMonitor();
        }
        else if (abrirHistorial)
        {
            _window.ShowApplicationHistory();
        }
        else
        {
            _window.RestoreView();
        }

        if (_verification)
        {
            // Started without awaiting; VerifyAndExitAsync catches every exception and ends the
            // process itself.
            _ = VerifyAndExitAsync(e.Args[1], restoreVerification, () => visibleTransitions);
        }
    }

    /// <summary>
    /// Exits with code 0 on success. Any exception is written to failure.txt in the output
    /// directory, which is created first in case it is missing, and the exit code is 1.
    /// </summary>
    private async Task VerifyAndExitAsync(string output, bool restore, Func<int> visibleTransitions)
    {
        try
        {
            if (restore) await _window!.VerifyRestoredAsync(output, visibleTransitions);
            else await _window!.VerifyAsync(output);
            ExitApplication();
        }
        catch (Exception exception)
        {
            Directory.CreateDirectory(output);
            File.WriteAllText(Path.Combine(output, "failure.txt"), exception.ToString());
            ExitApplication(1);
        }
    }

    /// <summary>
    /// The clone lets the icon outlive the resource stream and the loaded Icon, which are both
    /// disposed at the end of the method; OnExit disposes the clone.
    /// </summary>
    private void CreateTray()
    {
        using var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("ValriRel.app.ico")!;
        using var loaded = new Icon(resource);
        _icon = (Icon)loaded.Clone();
        _menu = new ContextMenuStrip();
        // Opening the menu stops a pending single click, so a click that comes just before the
        // menu opens does not toggle the mini view.
        _menu.Opening += (_, _) => CancelarClicIcono();
        _menu.Items.Add("Abrir ventana principal", null, (_, _) => _window?.ShowMonitor());
        _menu.Items.Add("Mostrar mini gráfico", null, (_, _) => _window?.HideMonitor());
        _menu.Items.Add("Solo icono junto al reloj", null, (_, _) => _window?.ShowTrayOnly());
        _menu.Items.Add("Historial por aplicación", null, (_, _) => _window?.ShowApplicationHistory());
        _menu.Items.Add("Programas bloqueados", null, (_, _) => _window?.ShowBlockedPrograms());
        _menu.Items.Add(new ToolStripSeparator());
        _startupItem = new ToolStripMenuItem("Iniciar con Windows") { Checked = _window!.StartWithWindows };
        // Toggles against the window's current preference, not the menu check state;
        // SetStartupEnabled keeps the two in line.
        _startupItem.Click += (_, _) => SetStartupEnabled(!_window.StartWithWindows);
        _menu.Items.Add(_startupItem);
        _menu.Items.Add("Reiniciar sesión", null, (_, _) => _window?.ResetSession());
        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add("Salir de ¡ValriRel!", null, (_, _) => ExitApplication());

        _tray = new NotifyIcon
        {
            Icon = _icon,
            Text = "¡ValriRel! · iniciando",
            ContextMenuStrip = _menu,
            Visible = true
        };
        _tray.MouseClick += Icono_MouseClick;
        _tray.MouseDoubleClick += Icono_MouseDoubleClick;
        _temporizadorClicIcono.Tick += ClicIcono_Tick;
    }

    /// <summary>
    /// Each left click restarts the timer with the full double-click time, for example 500 ms. The
    /// tick, which toggles the view, fires only if no double click arrives in that time and cancels
    /// it.
    /// </summary>
    private void Icono_MouseClick(object? remitente, MouseEventArgs evento)
    {
        if (_exiting || evento.Button != MouseButtons.Left)
        {
            return;
        }

        _temporizadorClicIcono.Stop();
        _temporizadorClicIcono.Interval = TimeSpan.FromMilliseconds(SystemInformation.DoubleClickTime);
        _temporizadorClicIcono.Start();
    }

    /// <summary>
    /// A double click also raises a click first; stopping the timer here keeps that click from
    /// toggling the mini view after the main window opens.
    /// </summary>
    private void Icono_MouseDoubleClick(object? remitente, MouseEventArgs evento)
    {
        if (_exiting || evento.Button != MouseButtons.Left)
        {
            return;
        }

        CancelarClicIcono();
        _window?.ShowMonitor();
    }

    private void ClicIcono_Tick(object? remitente, EventArgs evento)
    {
        // Stopping first makes each tick a one-shot for the click that started it.
        CancelarClicIcono();
        if (!_exiting)
        {
            _window?.AlternarMiniatura();
        }
    }

    internal void CancelarClicIcono()
    {
        _temporizadorClicIcono.Stop();
    }
    private InternetNotificationQueue? _internetNotices;
    private bool _exiting;
    private EventWaitHandle? _eventoHistorial;
    private RegisteredWaitHandle? _registroHistorial;

    /// <summary>
    /// Ignored in verification mode, while exiting, or for an empty array. The queue is created on
    /// the first call. Its claim delegate captures that first client, and later calls only enqueue
    /// notices. Each notice is claimed through a "claim-notification" request before it is shown,
    /// with a 12-second interval passed to the queue.
    /// </summary>
    internal void NotifyFirstInternetUses(TrafficHistoryClient client, History.InternetNotice[] notices)
    {
        if (_verification || _exiting || notices.Length == 0)
        {
            return;
        }

        _internetNotices ??= new InternetNotificationQueue(
            async id => (await client.Request(new History.CollectorRequest("claim-notification", 0, 0, id)).ConfigureAwait(false))
                .NoticeClaimed,
            PresentInternetNotice,
            TimeSpan.FromSeconds(12));
        _internetNotices.Enqueue(notices);
    }

    private async Task PresentInternetNotice(History.InternetNotice notice)
    {
        // Shown on the UI thread; _exiting is checked there again because shutdown may start while
        // the call is queued.
        await Dispatcher.InvokeAsync(() =>
        {
            if (_exiting)
            {
                return;
            }
            NotificadorInternetWindows.Mostrar(notice);
        });
    }
    /// <summary>
    /// For the listed failures it reads the actual startup state back, so the window and menu show
    /// what really took effect, and then warns the user. Other exceptions propagate.
    /// </summary>
    internal void SetStartupEnabled(bool enabled)
    {
        if (_verification)
        {
            return;
        }
        try
        {
            WindowsStartup.SetEnabled(enabled, Environment.ProcessPath ?? "", null, null);
            _window!.SetStartupPreference(enabled);
            _startupItem!.Checked = enabled;
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException or COMException or System.Security.SecurityException)
        {
            var actual = WindowsStartup.IsEnabled(Environment.ProcessPath ?? "", null);
            _window!.SetStartupPreference(actual);
            _startupItem!.Checked = actual;
            System.Windows.MessageBox.Show(
                "No se ha podido cambiar el inicio con Windows.\n" + exception.Message,
                "¡ValriRel!",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    internal bool TrayVisible => _tray?.Visible == true;

    /// <summary>
    /// Checks the tray icon and the executable's associated icon. Each must have at least half its
    /// pixels fully transparent and at least one drawn pixel, and each is saved as a PNG. The
    /// embedded .ico must also be byte-for-byte identical to the WPF resource.
    /// </summary>
    internal void VerifyIcons(string output)
    {
        using var executableIcon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!)!;
        foreach (var (name, icon) in new[] { ("tray-icon.png", _icon!), ("executable-icon.png", executableIcon) })
        {
            using var bitmap = icon.ToBitmap();
            var transparent = 0;
            var drawn = 0;
            for (var y = 0; y < bitmap.Height; y++)
            {
                for (var x = 0; x < bitmap.Width; x++)
                {
                    var alpha = bitmap.GetPixel(x, y).A;
                    if (alpha == 0) transparent++;
                    if (alpha > 0) drawn++;
                }
            }
            // For example, a 32×32 bitmap needs at least 1024 / 2 = 512 pixels with alpha 0.
            if (transparent < bitmap.Width * bitmap.Height / 2 || drawn == 0)
            {
                throw new InvalidOperationException("El icono debe conservar únicamente el wifi y su estela sobre transparencia.");
            }
            bitmap.Save(Path.Combine(output, name), System.Drawing.Imaging.ImageFormat.Png);
        }

        using var embedded = Assembly.GetExecutingAssembly().GetManifestResourceStream("ValriRel.app.ico")!;
        using var external = GetResourceStream(new Uri("pack://application:,,,/Assets/app.ico")).Stream;
        using var embeddedMemory = new MemoryStream();
        using var externalMemory = new MemoryStream();
        embedded.CopyTo(embeddedMemory);
        external.CopyTo(externalMemory);
        if (!embeddedMemory.ToArray().SequenceEqual(externalMemory.ToArray()))
        {
            throw new InvalidOperationException("Ventana y bandeja deben usar el mismo icono transparente.");
        }
    }

    internal string TrayText => _tray?.Text ?? "";

    /// <summary>
    /// Does nothing before the tray exists. A valid sample shows download and upload speed lines;
    /// otherwise the status text is shown.
    /// </summary>
    internal void UpdateTray(TrafficSample sample, bool inBits, string status)
    {
        if (_tray is null) return;
        _tray.Text = sample.IsValid
            ? "¡ValriRel!\n"
              + "↓ " + TrafficFormat.SpeedText(sample.DownloadBytesPerSecond, inBits) + "\n"
              + "↑ " + TrafficFormat.SpeedText(sample.UploadBytesPerSecond, inBits)
            : "¡ValriRel! · " + status;
    }

    internal void ExitApplication(int exitCode = 0)
    {
        // Set first so that click, tick and notification handlers that are still queued ignore
        // later events.
        _exiting = true;
        CancelarClicIcono();
        _internetNotices?.Dispose();
        _window?.Stop();
        Shutdown(exitCode);
    }

    protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
    {
        if (_window is not null)
        {
            // Set before shutdown starts, so the window is marked as allowed to close during
            // session end.
            _window.AllowClose = true;
        }

        base.OnSessionEnding(e);
        // Windows aguarda en instalaciones, actualizaciones y recuperaciones a
        // que esta sesión termine. No debe seguir esperando un download largo
        // o un canal IPC bloqueado por una operación normal de Windows.
        ExitApplication();
    }

    /// <summary>
    /// Repeats the ExitApplication steps because Shutdown can also come from paths that never set
    /// _exiting. Hiding the tray icon before disposing it clears it from the notification area. The
    /// wait registrations and events are released, and ReleaseMutex is called only by the owner,
    /// because a non-owner would throw.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        _exiting = true;
        CancelarClicIcono();
        _temporizadorClicIcono.Tick -= ClicIcono_Tick;
        _internetNotices?.Dispose();
        _window?.Stop();
        if (_tray is not null) { _tray.Visible = false; _tray.Dispose(); }
        _menu?.Dispose();
        _icon?.Dispose();
        _showRegistration?.Unregister(null);
        _showEvent?.Dispose();
        _registroHistorial?.Unregister(null);
        _eventoHistorial?.Dispose();
        if (_ownsInstance) _instance?.ReleaseMutex();
        _instance?.Dispose();
        base.OnExit(e);
    }
}
