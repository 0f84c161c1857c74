using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ValriRel.Core;
using ValriRel.History;
using ValriRel.Services;

namespace ValriRel;

/// <summary>Monitor en directo del adaptador: gráfico, velocidades, totales, ajustes y vistas (ventana, miniatura o sólo icono).</summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// RangeIndex indexes this array, so it must be 0–2. That gives 1, 5 or 15 minutes.
    /// </summary>
    private static readonly int[] RangeSeconds = [60, 300, 900];
    private const string Automatico = "Automático";

    private readonly bool _verification;
    private readonly string? _settingsPath;
    private readonly UserSettings _settings;
    private readonly TrafficAccumulator _accumulator = new();
    private readonly TrafficHistory _history = new();
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly MiniWindow _mini;
    private TrafficHistoryClient? _client;
    private HistoryWindow? _historyWindow;
    private BlockedProgramsWindow? _blockedProgramsWindow;
    private TrafficSample _lastSample;
    private AdapterChoice[] _adapters = [];
    private bool _updating;

    internal MainWindow(bool verification, string? settingsPath)
    {
        _verification = verification;
        _settingsPath = settingsPath;
        // A verification run with no settings path starts from defaults. SaveSettings uses the
        // same condition, so such a run never writes settings.
        _settings = verification && settingsPath is null ? new UserSettings() : UserSettings.Load(settingsPath);
        // Los controles avisan de cambios ya al crearse (la opacidad se ajusta a su mínimo): no son del usuario.
        _updating = true;
        InitializeComponent();
        _mini = new MiniWindow(this);
        _timer.Tick += (_, _) => Tick();

        AdapterBox.Items.Add(Automatico);
        AdapterBox.SelectedIndex = 0;
        RangeBox.SelectedIndex = _settings.RangeIndex;
        // Index 0 is bits and 1 is bytes, matching Units_SelectionChanged.
        UnitsBox.SelectedIndex = _settings.InBits ? 0 : 1;
        OpacitySlider.Value = _settings.MiniOpacityPercent;
        OpacityValue.Text = _settings.MiniOpacityPercent + " %";
        StartupCheck.IsChecked = _settings.StartWithWindows;
        ShowScaleOptions();
        _updating = false;
    }

    private static App App => (App)Application.Current;

    internal bool AllowClose { get; set; }

    internal bool StartWithWindows => _settings.StartWithWindows;

    private int Seconds => RangeSeconds[_settings.RangeIndex];

    internal void StartMonitoring()
    {
        if (!_verification)
        {
            _client = new TrafficHistoryClient();
            _client.Changed += ServiceChanged;
            ServiceText.Text = _client.Latest.Status;
        }
        Tick();
        _timer.Start();
    }

    // Changed llega desde el hilo del cliente: la ventana se actualiza en el suyo.
    private void ServiceChanged(CollectorResponse response)
    {
        Dispatcher.BeginInvoke(() =>
        {
            // After Stop clears _client, callbacks already queued on the dispatcher do nothing.
            if (_client is null) return;
            ServiceText.Text = response.Status;
            if (response.Notices is { Length: > 0 } notices) App.NotifyFirstInternetUses(_client, notices);
        });
    }

    private void Tick()
    {
        var reading = NetworkReader.Read(_settings.AdapterId);
        if (reading.Counters is { } counters)
        {
            _lastSample = _accumulator.Add(counters);
        }
        else
        {
            _accumulator.BreakContinuity();
            // A failed reading still adds an invalid, zero-rate sample, so the graph keeps moving
            // in time. Redraw shows zero for invalid samples.
            _lastSample = new TrafficSample(DateTimeOffset.Now, 0, 0, false);
        }
        _history.Add(_lastSample);

        AdapterNameText.Text = reading.AdapterName;
        DetailText.Text = reading.Detail;
        StatusText.Text = reading.Status;
        LinkSpeedText.Text = reading.LinkSpeed > 0
            ? "Enlace: " + TrafficFormat.SpeedText(reading.LinkSpeed / 8.0, _settings.InBits)
            : "";
        ShowAdapters(reading.Adapters);
        Redraw();
        App.UpdateTray(_lastSample, _settings.InBits, reading.Status);
    }

    private void Redraw()
    {
        var now = DateTimeOffset.Now;
        var samples = _history.Snapshot();
        var maximum = TrafficScale.Ceiling(samples, now, Seconds, _settings.ScaleSelection, _settings.ManualScaleBytesPerSecond);
        Graph.InBits = _settings.InBits;
        Graph.Seconds = Seconds;
        Graph.MaximumBytesPerSecond = maximum;
        Graph.Update(samples, now);

        (DownloadValue.Text, DownloadUnit.Text) = TrafficFormat.Speed(_lastSample.IsValid ? _lastSample.DownloadBytesPerSecond : 0, _settings.InBits);
        (UploadValue.Text, UploadUnit.Text) = TrafficFormat.Speed(_lastSample.IsValid ? _lastSample.UploadBytesPerSecond : 0, _settings.InBits);
        TotalsText.Text = $"↓ {TrafficFormat.Bytes(_accumulator.DownloadedBytes)}   ↑ {TrafficFormat.Bytes(_accumulator.UploadedBytes)}";
        PeaksText.Text = $"↓ {TrafficFormat.SpeedText(_accumulator.PeakDownload, _settings.InBits)}   ↑ {TrafficFormat.SpeedText(_accumulator.PeakUpload, _settings.InBits)}";
        _mini.Update(samples, now, _lastSample, _settings.InBits, Seconds, maximum, _settings.MiniOpacityPercent);
    }

    // La lista se rehace sólo cuando cambian los adaptadores, para no perder la selección del usuario.
    private void ShowAdapters(AdapterChoice[] adapters)
    {
        if (adapters.SequenceEqual(_adapters)) return;
        _adapters = adapters;
        _updating = true;
        AdapterBox.Items.Clear();
        AdapterBox.Items.Add(Automatico);
        foreach (var adapter in adapters) AdapterBox.Items.Add(adapter);
        // If the saved adapter is not in the list, this selects null. Adapter_SelectionChanged
        // ignores a null selection, so the saved id survives until the adapter reappears.
        AdapterBox.SelectedItem = _settings.AdapterId is null
            ? Automatico
            : adapters.FirstOrDefault(adapter => adapter.Id == _settings.AdapterId);
        _updating = false;
    }

    private void ShowScaleOptions()
    {
        // This saves and restores the caller's flag instead of clearing it, because the
        // constructor calls this while _updating is already true.
        var updating = _updating;
        _updating = true;
        // Replacing ItemsSource and SelectedIndex raises Scale_SelectionChanged. The flag stops
        // that from saving and re-entering this method.
        ScaleBox.ItemsSource = TrafficScale.Options.Select(option => option.Label(_settings.InBits)).ToArray();
        // If the saved key is not among the options, FindIndex gives -1 and nothing is selected.
        // The handler ignores index -1.
        ScaleBox.SelectedIndex = TrafficScale.Options.ToList().FindIndex(option => option.Key == _settings.ScaleSelection);
        var manual = _settings.ScaleSelection == "Manual" ? Visibility.Visible : Visibility.Collapsed;
        ManualScaleText.Visibility = ManualUnitText.Visibility = manual;
        ManualScaleText.Text = TrafficScale.ManualText(_settings.ManualScaleBytesPerSecond, _settings.InBits);
        ManualUnitText.Text = _settings.InBits ? "Mbit/s" : "MB/s";
        ManualScaleMessage.Visibility = Visibility.Collapsed;
        _updating = updating;
    }

    private void SaveSettings()
    {
        if (!_verification || _settingsPath is not null) _settings.Save(_settingsPath);
    }

    private void Adapter_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updating || AdapterBox.SelectedItem is null) return;
        // The "Automático" entry is a string, not an AdapterChoice, so it stores a null id, which
        // means automatic choice.
        _settings.AdapterId = (AdapterBox.SelectedItem as AdapterChoice)?.Id;
        SaveSettings();
        // Counters from another adapter must not be combined with the previous ones, so continuity
        // is broken just as when a reading fails.
        _accumulator.BreakContinuity();
    }

    private void Range_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updating || RangeBox.SelectedIndex < 0) return;
        _settings.RangeIndex = RangeBox.SelectedIndex;
        SaveSettings();
        Redraw();
    }

    private void Units_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updating || UnitsBox.SelectedIndex < 0) return;
        _settings.InBits = UnitsBox.SelectedIndex == 0;
        SaveSettings();
        ShowScaleOptions();
        Redraw();
    }

    private void Scale_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updating || ScaleBox.SelectedIndex < 0) return;
        _settings.ScaleSelection = TrafficScale.Options[ScaleBox.SelectedIndex].Key;
        SaveSettings();
        ShowScaleOptions();
        Redraw();
    }

    private void ManualScale_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) ApplyManualScale();
    }

    private void ManualScale_LostFocus(object sender, RoutedEventArgs e) => ApplyManualScale();

    // Un texto no válido no cambia la escala: se avisa y vuelve a mostrarse el último valor válido.
    private void ApplyManualScale()
    {
        if (TrafficScale.TryParseManual(ManualScaleText.Text, _settings.InBits, out var bytesPerSecond))
        {
            _settings.ManualScaleBytesPerSecond = bytesPerSecond;
            SaveSettings();
            ManualScaleMessage.Visibility = Visibility.Collapsed;
        }
        else
        {
            ManualScaleMessage.Text = $"Escribe una velocidad mayor que cero en {ManualUnitText.Text}, por ejemplo 100 o 2,5.";
            ManualScaleMessage.Visibility = Visibility.Visible;
        }
        // The text is rewritten from the stored value in both branches, so a valid entry is also
        // shown in its normal format.
        ManualScaleText.Text = TrafficScale.ManualText(_settings.ManualScaleBytesPerSecond, _settings.InBits);
        Redraw();
    }

    private void Opacity_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_updating) return;
        // The slider value is rounded to a whole percent. The miniature takes it as a 0–1 opacity.
        _settings.MiniOpacityPercent = (int)Math.Round(OpacitySlider.Value);
        OpacityValue.Text = _settings.MiniOpacityPercent + " %";
        _mini.Opacity = _settings.MiniOpacityPercent / 100.0;
        SaveSettings();
    }

    private void Startup_Click(object sender, RoutedEventArgs e) => App.SetStartupEnabled(StartupCheck.IsChecked == true);

    internal void SetStartupPreference(bool enabled)
    {
        _settings.StartWithWindows = enabled;
        SaveSettings();
        StartupCheck.IsChecked = enabled;
    }

    private void History_Click(object sender, RoutedEventArgs e) => ShowApplicationHistory();

    private void BlockedPrograms_Click(object sender, RoutedEventArgs e) => ShowBlockedPrograms();

    private void Mini_Click(object sender, RoutedEventArgs e) => HideMonitor();

    private void Reset_Click(object sender, RoutedEventArgs e) => ResetSession();

    internal void ResetSession()
    {
        _accumulator.Reset();
        _history.Clear();
        _lastSample = default;
        Redraw();
    }

    internal void ShowMonitor()
    {
        App.CancelarClicIcono();
        Show();
        // A minimized window is restored first, because Activate alone would leave it minimized.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        _mini.Hide();
        SetView(ViewMode.Window);
    }

    internal void HideMonitor()
    {
        App.CancelarClicIcono();
        Hide();
        _mini.Show();
        SetView(ViewMode.Mini);
    }

    internal void ShowTrayOnly()
    {
        App.CancelarClicIcono();
        Hide();
        _mini.Hide();
        SetView(ViewMode.Tray);
    }

    internal void AlternarMiniatura()
    {
        // From the miniature, this goes to icon only. From the window or icon-only view, it goes
        // to the miniature.
        if (_settings.LastView == ViewMode.Mini) ShowTrayOnly();
        else HideMonitor();
    }

    internal void RestoreView()
    {
        switch (_settings.LastView)
        {
            case ViewMode.Mini: HideMonitor(); break;
            case ViewMode.Tray: ShowTrayOnly(); break;
            default: ShowMonitor(); break;
        }
    }

    private void SetView(ViewMode view)
    {
        // An unchanged view is not saved again.
        if (_settings.LastView == view) return;
        _settings.LastView = view;
        SaveSettings();
    }

    internal void ShowApplicationHistory() =>
        ShowSingle(ref _historyWindow, () => new HistoryWindow(_client), () => _historyWindow = null);

    internal void ShowBlockedPrograms() =>
        ShowSingle(ref _blockedProgramsWindow, () => new BlockedProgramsWindow(_client, _verification), () => _blockedProgramsWindow = null);

    // Una sola ventana de cada clase; pertenece a la principal sólo si ésta ya se ha mostrado alguna vez.
    private void ShowSingle<T>(ref T? window, Func<T> create, Action closed) where T : Window
    {
        if (window is not null)
        {
            if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
            window.Activate();
            return;
        }

        var created = create();
        // WPF refuses an Owner that has never been shown, so a window opened while the main one is
        // still hidden gets no owner.
        if (new WindowInteropHelper(this).Handle != IntPtr.Zero) created.Owner = this;
        // Clearing the field on close lets the next call create a new window instead of activating
        // a closed one.
        created.Closed += (_, _) => closed();
        window = created;
        created.Show();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Unless Stop has set AllowClose, closing only hides to the tray.
        if (!AllowClose)
        {
            e.Cancel = true;
            ShowTrayOnly();
        }
        base.OnClosing(e);
    }

    internal void Stop()
    {
        _timer.Stop();
        // The field is cleared before Dispose so that a ServiceChanged still waiting on the
        // dispatcher sees null and returns.
        var client = _client;
        _client = null;
        client?.Dispose();
        SaveSettings();
        AllowClose = true;
        _mini.CloseForGood();
    }

    // Comprobación de ValriRel.exe --verify: iconos, gestos del icono, ventanas secundarias y capturas de las dos vistas.
    internal async Task VerifyAsync(string output)
    {
        Directory.CreateDirectory(output);
        App.VerifyIcons(output);
        await App.VerificarGestosIcono(CheckView);
        if (string.IsNullOrWhiteSpace(App.TrayText))
            throw new InvalidOperationException("El icono junto al reloj no tiene texto.");
        await HistoryWindow.VerifyRender(output);
        await BlockedProgramsWindow.VerifyRender(output);

        ShowMonitor();
        // These delays give the view time to lay out and draw before its capture.
        await Task.Delay(1500);
        SavePng(this, Path.Combine(output, "main.png"));
        HideMonitor();
        await Task.Delay(300);
        SavePng(_mini, Path.Combine(output, "mini.png"));
        ShowMonitor();
    }

    // Comprobación de --verify-restore: la vista guardada se restaura sin mostrar antes la ventana principal.
    internal async Task VerifyRestoredAsync(string output, Func<int> visibleTransitions)
    {
        await Task.Delay(500);
        CheckView(_settings.LastView);
        // Only the Window view may show the main window, and exactly once. Mini and Tray must not
        // show it at all.
        var expected = _settings.LastView == ViewMode.Window ? 1 : 0;
        if (visibleTransitions() != expected)
            throw new InvalidOperationException(
                $"La ventana principal se ha mostrado {visibleTransitions()} veces al restaurar la vista {_settings.LastView}.");
    }

    private void CheckView(ViewMode expected)
    {
        var visible = expected switch
        {
            ViewMode.Window => IsVisible,
            ViewMode.Mini => _mini.IsVisible && !IsVisible,
            _ => !_mini.IsVisible && !IsVisible
        };
        if (!visible || !App.TrayVisible)
            throw new InvalidOperationException(
                $"Se esperaba la vista {expected}: ventana {IsVisible}, miniatura {_mini.IsVisible}, icono {App.TrayVisible}.");
    }

    private static void SavePng(Window window, string path)
    {
        window.UpdateLayout();
        // The size is truncated to whole pixels and rendered at 96 DPI.
        var bitmap = new RenderTargetBitmap((int)window.ActualWidth, (int)window.ActualHeight, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(window);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(path);
        encoder.Save(stream);
    }
}
