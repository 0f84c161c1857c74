/*
 * Covers the desktop services that can run without Windows APIs. UserSettings is saved to and
 * loaded from JSON files in a temporary folder, with clamping and fallbacks. WindowsStartup writes
 * its command through InMemoryStartupRegistration and gets the temporary folder as the shortcut
 * folder. InternetNotificationQueue is driven with claim and show delegates plus a short delay,
 * and ContenidoNotificacionInternet is checked for toast XML and activation arguments.
 */
using System.Xml.Linq;
using ValriRel.History;
using ValriRel.Services;
using ValriRel.Stubs;

namespace ValriRel.Tests;

public class DesktopTests : IDisposable
{
    private readonly TempFolder _folder = new();

    public void Dispose() => _folder.Dispose();

    /// <summary>
    /// Every field set here, including the manual scale and opacity, must survive a save and load
    /// unchanged.
    /// </summary>
    [Fact]
    public void SavedSettingsComeBack()
    {
        var path = _folder.File("settings.json");
        new UserSettings
        {
            AdapterId = "{A1}", RangeIndex = 2, LastView = ViewMode.Tray, StartWithWindows = true, InBits = false,
            ScaleSelection = "Manual", ManualScaleBytesPerSecond = 300_000, MiniOpacityPercent = 80
        }.Save(path);

        var loaded = UserSettings.Load(path);
        Assert.Equal(("{A1}", 2, ViewMode.Tray, true, false), (loaded.AdapterId, loaded.RangeIndex, loaded.LastView, loaded.StartWithWindows, loaded.InBits));
        Assert.Equal(("Manual", 300_000.0, 80), (loaded.ScaleSelection, loaded.ManualScaleBytesPerSecond, loaded.MiniOpacityPercent));
    }

    /// <summary>
    /// Out-of-range values are clamped or reset independently: RangeIndex 9 → 2 and −1 → 0, opacity
    /// 5 → 20 and 400 → 100, the unknown scale "7M" → "Auto", a manual scale of 0 → 12,500,000 and
    /// LastView 7 → Window.
    /// </summary>
    [Fact]
    public void OutOfRangeSettingsFallBackOrAreClamped()
    {
        var path = _folder.File("settings.json");
        File.WriteAllText(path, """{"RangeIndex":9,"MiniOpacityPercent":5,"ScaleSelection":"7M","ManualScaleBytesPerSecond":0,"LastView":7}""");
        var loaded = UserSettings.Load(path);
        Assert.Equal((2, 20, "Auto", 12_500_000.0, ViewMode.Window),
            (loaded.RangeIndex, loaded.MiniOpacityPercent, loaded.ScaleSelection, loaded.ManualScaleBytesPerSecond, loaded.LastView));

        File.WriteAllText(path, """{"RangeIndex":-1,"MiniOpacityPercent":400}""");
        loaded = UserSettings.Load(path);
        Assert.Equal((0, 100), (loaded.RangeIndex, loaded.MiniOpacityPercent));
    }

    /// <summary>
    /// The legacy file is read only when the new file is missing. A damaged new file gives plain
    /// defaults (RangeIndex 0, not the legacy 1), even though the legacy file still exists.
    /// </summary>
    [Fact]
    public void LegacyFileIsReadWhenThereIsNoNewOneAndDamagedFileGivesDefaults()
    {
        var path = _folder.File("settings.json");
        var legacy = _folder.File("legacy.json");
        File.WriteAllText(legacy, """{"RangeIndex":1}""");
        Assert.Equal(1, UserSettings.Load(path, legacy).RangeIndex);

        File.WriteAllText(path, "{ dañado");
        var loaded = UserSettings.Load(path, legacy);
        Assert.Equal((0, true, "Auto", 50), (loaded.RangeIndex, loaded.InBits, loaded.ScaleSelection, loaded.MiniOpacityPercent));
    }

    /// <summary>
    /// The stored command is the executable path in double quotes followed by "--startup".
    /// IsEnabled accepts only that exact form for the same executable, so another path or the
    /// unquoted command counts as disabled, and disabling clears the stored value to null.
    /// </summary>
    [Fact]
    public void StartupIsEnabledOnlyForThisExecutablesQuotedCommand()
    {
        var executable = _folder.File("ValriRel.exe");
        File.WriteAllText(executable, "");
        var registration = new InMemoryStartupRegistration();

        WindowsStartup.SetEnabled(true, executable, registration, _folder.Path);
        Assert.Equal('"' + executable + "\" --startup", registration.Command);
        Assert.True(WindowsStartup.IsEnabled(executable, registration));
        Assert.False(WindowsStartup.IsEnabled(_folder.File("Otro.exe"), registration));
        registration.Command = executable + " --startup";
        Assert.False(WindowsStartup.IsEnabled(executable, registration));

        WindowsStartup.SetEnabled(false, executable, registration, _folder.Path);
        Assert.Null(registration.Command);
        Assert.False(WindowsStartup.IsEnabled(executable, registration));
    }

    /// <summary>
    /// Enabling startup for a missing file, a file that is not an .exe, or dotnet.exe throws
    /// IOException before anything is written.
    /// </summary>
    [Theory]
    [InlineData("Falta.exe", false)]
    [InlineData("ValriRel.dll", true)]
    [InlineData("dotnet.exe", true)]
    public void StartupRefusesAMissingFileANonExeAndDotnet(string name, bool create)
    {
        var executable = _folder.File(name);
        if (create) File.WriteAllText(executable, "");
        var registration = new InMemoryStartupRegistration();
        Assert.Throws<IOException>(() => WindowsStartup.SetEnabled(true, executable, registration, _folder.Path));
        Assert.Null(registration.Command);
    }

    /// <summary>
    /// Disabling deletes the two shortcuts with the program's known names from the given folder and
    /// leaves any other shortcut in place.
    /// </summary>
    [Fact]
    public void LegacyStartupShortcutsAreRemoved()
    {
        File.WriteAllText(_folder.File("ValriRel.lnk"), "");
        File.WriteAllText(_folder.File("Pulso de Red.lnk"), "");
        File.WriteAllText(_folder.File("Otro.lnk"), "");
        WindowsStartup.SetEnabled(false, _folder.File("ValriRel.exe"), new InMemoryStartupRegistration(), _folder.Path);
        Assert.Equal(["Otro.lnk"], Directory.GetFiles(_folder.Path).Select(Path.GetFileName));
    }

    /// <summary>
    /// Builds a notice whose name and path both come from the id, so duplicates by id are easy to
    /// spot.
    /// </summary>
    private static InternetNotice Notice(long id) => new(id, "App " + id, @"C:\app" + id + ".exe", 100);

    /// <summary>
    /// The claim delegate refuses id 2, so 2 is claimed but not shown. The repeated 1 in the same
    /// batch is claimed only once, id 0 is never claimed, and notices are shown in order. Enqueuing
    /// 1 again later shows it a second time.
    /// </summary>
    [Fact]
    public async Task ClaimedNoticesAreShownOneAfterAnotherAndUnclaimedAreNot()
    {
        var claims = new List<long>();
        var shown = new List<long>();
        var queue = new InternetNotificationQueue(id => { claims.Add(id); return Task.FromResult(id != 2); },
            notice => { shown.Add(notice.Id); return Task.CompletedTask; }, TimeSpan.FromMilliseconds(1));

        queue.Enqueue([Notice(1), Notice(2), Notice(1), Notice(3), Notice(0)]);
        await queue.WhenIdle;
        Assert.Equal([1, 2, 3], claims);
        Assert.Equal([1, 3], shown);

        queue.Enqueue([Notice(1)]);
        await queue.WhenIdle;
        Assert.Equal([1, 3, 1], shown);
    }

    /// <summary>
    /// A claim that throws ends the current run, so notice 2 is neither claimed nor shown. In the
    /// second queue a five-minute delay separates the notices.
    /// </summary>
    [Fact]
    public async Task FailingClaimEndsTheQueueAndDisposeStopsIt()
    {
        var shown = new List<long>();
        var failing = new InternetNotificationQueue(id => id == 1 ? throw new IOException("Sin servicio.") : Task.FromResult(true),
            notice => { shown.Add(notice.Id); return Task.CompletedTask; }, TimeSpan.FromMilliseconds(1));
        failing.Enqueue([Notice(1), Notice(2)]);
        await failing.WhenIdle;
        Assert.Empty(shown);

        var queue = new InternetNotificationQueue(_ => Task.FromResult(true),
            notice => { shown.Add(notice.Id); return Task.CompletedTask; }, TimeSpan.FromMinutes(5));
        queue.Enqueue([Notice(1), Notice(2)]);
        while (shown.Count == 0) await Task.Delay(10);
        // Disposing during that delay ends the wait; notice 2 is never shown, and later Enqueue
        // calls show nothing.
        queue.Dispose();
        await queue.WhenIdle;
        queue.Enqueue([Notice(3)]);
        await queue.WhenIdle;
        Assert.Equal([1], shown);
    }

    /// <summary>
    /// The application name and path contain XML special characters, yet the toast still parses and
    /// its text nodes carry them unchanged. The launch attribute and every action's arguments count
    /// as a history activation, and the tag stays between 1 and 64 characters even for
    /// long.MaxValue and differs between ids.
    /// </summary>
    [Fact]
    public void ToastNamesTheApplicationAndItsPathAndOpensTheHistory()
    {
        var notice = new InternetNotice(7, "Juego <Beta> & \"Co\"", @"C:\Juegos\a&b.exe", 100);
        var toast = XElement.Parse(ContenidoNotificacionInternet.CrearXml(notice));

        Assert.Equal("ToastGeneric", toast.Element("visual")!.Element("binding")!.Attribute("template")!.Value);
        var texts = toast.Descendants("text").Select(text => text.Value).ToArray();
        Assert.Contains(texts, text => text.Contains(notice.Application));
        Assert.Contains(notice.AppPath, texts);
        var launch = toast.Attribute("launch")!.Value.Split(' ');
        Assert.True(ContenidoNotificacionInternet.EsActivacionHistorial(launch));
        Assert.All(toast.Descendants("action"), action =>
            Assert.True(ContenidoNotificacionInternet.EsActivacionHistorial(action.Attribute("arguments")!.Value.Split(' '))));
        Assert.InRange(ContenidoNotificacionInternet.CrearEtiqueta(long.MaxValue).Length, 1, 64);
        Assert.NotEqual(ContenidoNotificacionInternet.CrearEtiqueta(1), ContenidoNotificacionInternet.CrearEtiqueta(2));
    }

    /// <summary>
    /// No arguments, "--startup", "--historial" followed by an extra argument, and an upper-case
    /// "--HISTORIAL" must all be rejected, since only the exact arguments the toast produces open
    /// the history.
    /// </summary>
    [Theory]
    [InlineData]
    [InlineData("--startup")]
    [InlineData("--historial", "--startup")]
    [InlineData("--HISTORIAL")]
    public void OnlyTheToastActivationOpensTheHistory(params string[] args) =>
        Assert.False(ContenidoNotificacionInternet.EsActivacionHistorial(args));
}
