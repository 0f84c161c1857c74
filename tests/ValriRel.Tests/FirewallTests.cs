/*
 * Drives FirewallManager against an InMemoryFirewallBackend whose rule list and policy each test
 * edits directly. Blocking a program creates two rules, one with Direction 1 and one with
 * Direction 2, and listing reads them back into a per-program status plus an overall status that
 * also reflects the firewall policy. The tests check that unblocking and removal touch only the
 * manager's own rules, that a rule created elsewhere with a clashing name stops every operation,
 * that a failed add is rolled back, and which program paths normalization accepts.
 */
using ValriRel.Firewall;
using ValriRel.Stubs;

namespace ValriRel.Tests;

public class FirewallTests
{
    private const string App = @"C:\Program Files\Juego\juego.exe";
    private readonly InMemoryFirewallBackend _firewall = new();
    private readonly FirewallManager _manager;

    public FirewallTests() => _manager = new FirewallManager(_firewall);

    /// <summary>
    /// A rule for App built directly with fixed values, not through the manager, so the manager
    /// must treat it as a rule it did not create.
    /// </summary>
    private static FirewallRule Foreign(string name) => new(name, "", "Otra", App, 2, 0, 256, int.MaxValue, true,
        "*", "*", "All", "", "", "", "", false);

    /// <summary>
    /// Blocking the same path again in upper case finds the existing rules, so the count stays at
    /// two.
    /// </summary>
    [Fact]
    public void BlockThenListShowsTheProgramCompletelyBlocked()
    {
        _manager.Block(App);

        var listing = _manager.List();
        var program = Assert.Single(listing.Programs);
        Assert.Equal((App, "Bloqueado: Internet y red local.", true), (program.AppPath, program.Status, program.Complete));
        Assert.Equal("Los bloqueos afectan a Internet y a la red local, para todos los usuarios del equipo.", listing.Status);
        Assert.Equal([1, 2], _firewall.Rules.Select(r => r.Direction).Order());
        _manager.Block(App.ToUpperInvariant());
        Assert.Equal(2, _firewall.Rules.Count);
    }

    /// <summary>
    /// Unblock matches the path regardless of case and removes only App's rules; RemoveAll then
    /// leaves the foreign rule exactly as it was.
    /// </summary>
    [Fact]
    public void UnblockAndRemoveAllRemoveOnlyValriRelRules()
    {
        var other = Foreign("Regla ajena");
        _firewall.Rules.Add(other);
        _manager.Block(App);
        _manager.Block(@"D:\otro.exe");

        _manager.Unblock(App.ToUpperInvariant());
        Assert.Equal([@"D:\otro.exe"], _manager.List().Programs.Select(p => p.AppPath));
        _manager.RemoveAll();
        Assert.Equal([other], _firewall.Rules);
        Assert.Equal("No hay programas bloqueados por ¡ValriRel!.", _manager.List().Status);
    }

    /// <summary>
    /// A foreign rule that takes the name of one of the manager's rules marks the program as in
    /// conflict and makes Unblock and RemoveAll throw without removing it. With only the foreign
    /// rule present, Block throws and adds nothing.
    /// </summary>
    [Fact]
    public void ForeignRuleWithTheSameNameIsNeverTouched()
    {
        _manager.Block(App);
        var foreign = Foreign(_firewall.Rules[1].Name);
        _firewall.Rules.Add(foreign);

        Assert.Contains("conflicto con otra regla", Assert.Single(_manager.List().Programs).Status);
        Assert.Throws<InvalidOperationException>(() => _manager.Unblock(App));
        Assert.Throws<InvalidOperationException>(() => _manager.RemoveAll());
        Assert.Contains(foreign, _firewall.Rules);

        _firewall.Rules.Clear();
        _firewall.Rules.Add(foreign);
        var error = Assert.Throws<InvalidOperationException>(() => _manager.Block(App));
        Assert.StartsWith("Otra regla del equipo", error.Message);
        Assert.Equal([foreign], _firewall.Rules);
    }

    /// <summary>
    /// Changing either rule (disabling it or narrowing RemotePorts) makes the block incomplete, and
    /// Block then refuses to repeat over the inconsistent rules; removing one rule switches the
    /// status to missing rules.
    /// </summary>
    [Theory]
    [InlineData(false, "Bloqueo incompleto: hay reglas desactivadas.")]
    [InlineData(true, "Bloqueo incompleto: hay reglas modificadas.")]
    public void DisabledOrModifiedRuleMakesTheBlockIncomplete(bool modify, string status)
    {
        _manager.Block(App);
        _firewall.Rules[0] = modify ? _firewall.Rules[0] with { RemotePorts = "443" } : _firewall.Rules[0] with { Enabled = false };

        var program = Assert.Single(_manager.List().Programs);
        Assert.Equal(status, program.Status);
        Assert.False(program.Complete);
        Assert.Throws<InvalidOperationException>(() => _manager.Block(App));
        _firewall.Rules.RemoveAt(1);
        Assert.StartsWith("Bloqueo incompleto: faltan reglas", Assert.Single(_manager.List().Programs).Status);
    }

    /// <summary>
    /// Each combination of current, enabled and modifyState gives its own warning; the rules are
    /// still created, but the program's status becomes unconfirmed and incomplete, and the listing
    /// status is the bare warning.
    /// </summary>
    [Theory]
    [InlineData(1, 6, 0, "El firewall está desactivado en algún perfil de red activo.")]
    [InlineData(2, 7, 1, "Una directiva del equipo impide aplicar las reglas locales.")]
    [InlineData(0, 7, 0, "No se puede confirmar el perfil de red activo.")]
    public void DisabledFirewallOrBlockingPolicyLeavesTheBlockUnconfirmed(int current, int enabled, int modifyState, string warning)
    {
        _firewall.Policy = new FirewallPolicy(current, enabled, modifyState);
        _manager.Block(App);

        var listing = _manager.List();
        var program = Assert.Single(listing.Programs);
        Assert.Equal("Reglas creadas; bloqueo no confirmado. " + warning, program.Status);
        Assert.False(program.Complete);
        Assert.Equal(warning, listing.Status);
    }

    /// <summary>
    /// The first Add succeeds and the second throws, so the manager removes the rule it had already
    /// added and reports that in the message, leaving the backend empty.
    /// </summary>
    [Fact]
    public void FailedAddRollsBackTheRulesAlreadyAdded()
    {
        var manager = new FirewallManager(new FailingSecondAdd(_firewall));

        var error = Assert.Throws<InvalidOperationException>(() => manager.Block(App));
        Assert.Contains("Se han retirado las reglas nuevas", error.Message);
        Assert.Empty(_firewall.Rules);
    }

    /// <summary>
    /// Forward slashes become backslashes and doubled separators collapse to one, while the letter
    /// case of the path is kept.
    /// </summary>
    [Theory]
    [InlineData(@"C:\Juegos\juego.exe", @"C:\Juegos\juego.exe")]
    [InlineData(@"d:/Juegos//Sub\Juego.EXE", @"d:\Juegos\Sub\Juego.EXE")]
    public void NormalizeProgramPathKeepsALocalExePathInOneForm(string path, string expected) =>
        Assert.Equal(expected, FirewallManager.NormalizeProgramPath(path));

    /// <summary>
    /// Refused forms include empty, relative, drive-relative, UNC and device paths, other
    /// extensions, a bare ".exe", wildcards, "." or ".." segments, and an alternate data stream
    /// suffix; all of them raise the same message.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData(@"juego.exe")]
    [InlineData(@"Juegos\juego.exe")]
    [InlineData(@"C:juego.exe")]
    [InlineData(@"\\servidor\compartido\juego.exe")]
    [InlineData(@"\\?\C:\juego.exe")]
    [InlineData(@"\\.\C:\juego.exe")]
    [InlineData(@"C:\Juegos\juego.dll")]
    [InlineData(@"C:\.exe")]
    [InlineData(@"C:\Juegos\*.exe")]
    [InlineData(@"C:\Juegos\jue?o.exe")]
    [InlineData(@"C:\Juegos\..\juego.exe")]
    [InlineData(@"C:\.\juego.exe")]
    [InlineData(@"C:\Juegos\juego.exe:flujo.exe")]
    public void NormalizeProgramPathRefusesEveryOtherKindOfPath(string path)
    {
        var error = Assert.Throws<ArgumentException>(() => FirewallManager.NormalizeProgramPath(path));
        Assert.Contains("ruta absoluta de un archivo .exe local", error.Message);
    }

    /// <summary>
    /// Passes every call through to the inner backend except Add, which throws once the inner list
    /// holds any rule, so exactly one add succeeds.
    /// </summary>
    private sealed class FailingSecondAdd(InMemoryFirewallBackend inner) : IFirewallBackend
    {
        public IReadOnlyList<FirewallRule> GetRules() => inner.GetRules();
        public FirewallPolicy GetPolicy() => inner.GetPolicy();
        public void Remove(string name) => inner.Remove(name);

        public void Add(FirewallRule rule)
        {
            if (inner.Rules.Count > 0) throw new InvalidOperationException("Windows ha rechazado la regla.");
            inner.Add(rule);
        }
    }
}
