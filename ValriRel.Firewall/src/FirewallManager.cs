using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace ValriRel.Firewall;

public sealed partial class FirewallManager
{
    /// <summary>
    /// Grouping, Description prefix and derived names together mark a rule as owned.
    /// </summary>
    internal const string RuleGroup = "ValriRel";
    private const string Marker = "ValriRel.Firewall.v1:";
    /// <summary>
    /// A Global mutex serializes changes across processes and sessions.
    /// </summary>
    private const string MutationMutex = "Global\\ValriRel.Firewall.Mutations.v1";

    private readonly IFirewallBackend _backend;
    private readonly bool _serializeMutations;

    public FirewallManager() : this(new ComFirewallBackend(), true) { }

    /// <summary>
    /// This backend runs without the machine-wide mutex.
    /// </summary>
    internal FirewallManager(IFirewallBackend backend) : this(backend, false) { }

    private FirewallManager(IFirewallBackend backend, bool serializeMutations)
    {
        _backend = backend ?? throw new ArgumentNullException(nameof(backend));
        _serializeMutations = serializeMutations;
    }

    public FirewallListing List()
    {
        var rules = _backend.GetRules();
        var globalWarning = GetPolicyWarning(_backend.GetPolicy());

        var owned = new List<(FirewallRule Rule, string Path, int Direction)>();
        foreach (var rule in rules)
        {
            if (TryGetOwnership(rule, out var path, out var direction))
                owned.Add((rule, path, direction));
        }

        var programs = new List<FirewallProgram>();
        foreach (var group in owned.GroupBy(x => x.Path, StringComparer.OrdinalIgnoreCase))
        {
            var path = group.First().Path;
            var pair = group.ToArray();
            var problems = new List<string>();

            // A program needs exactly one inbound (1) and one outbound (2) rule.
            if (pair.Count(x => x.Direction == 1) != 1 || pair.Count(x => x.Direction == 2) != 1)
                problems.Add("faltan reglas o hay reglas duplicadas");
            if (pair.Any(x => !x.Rule.Enabled))
                problems.Add("hay reglas desactivadas");
            // Enabled is ignored here because it is reported separately above.
            if (pair.Any(x => !IsCanonical(x.Rule, x.Direction, false)))
                problems.Add("hay reglas modificadas");
            // A foreign rule sharing an owned rule's name, compared case-insensitively, is a
            // conflict.
            if (pair.Any(x => rules.Any(other =>
                SameName(other.Name, x.Rule.Name) &&
                !TryGetOwnership(other, out _, out _))))
                problems.Add("hay un conflicto con otra regla");

            // Complete only with no rule problems and no policy warning.
            var complete = problems.Count == 0 && globalWarning.Length == 0;
            var status = problems.Count != 0
                ? "Bloqueo incompleto: " + string.Join("; ", problems) + "."
                : complete
                    ? "Bloqueado: Internet y red local."
                    : "Reglas creadas; bloqueo no confirmado.";

            if (globalWarning.Length != 0)
                status += " " + globalWarning;

            programs.Add(new FirewallProgram(
                path,
                Path.GetFileName(path),
                status,
                complete));
        }

        var overall = globalWarning.Length != 0
            ? globalWarning
            : programs.Count == 0
                ? "No hay programas bloqueados por ¡ValriRel!."
                : "Los bloqueos afectan a Internet y a la red local, para todos los usuarios del equipo.";

        return new FirewallListing(programs
            .OrderBy(p => p.Executable, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(p => p.AppPath, StringComparer.OrdinalIgnoreCase)
            .ToArray(), overall);
    }

    public void Block(string path)
    {
        path = NormalizeProgramPath(path);
        using var lease = AcquireMutation();

        var desired = new[] { CreateRule(path, 1), CreateRule(path, 2) };
        var existing = _backend.GetRules();
        // Checks both rules before adding either, so a conflict throws with nothing changed.
        foreach (var rule in desired)
            CheckExisting(existing, rule);

        var added = new List<FirewallRule>();
        try
        {
            foreach (var rule in desired)
            {
                // Re-reads the rules each time; an existing canonical rule is skipped, so blocking
                // twice changes nothing.
                if (CheckExisting(_backend.GetRules(), rule))
                    continue;

                added.Add(rule);
                try
                {
                    _backend.Add(rule);
                }
                catch (FirewallRuleNameCollisionException)
                {
                    // On a name collision nothing was added and the name may belong to another
                    // rule, so it is not rolled back.
                    added.RemoveAt(added.Count - 1);
                    throw;
                }
            }
        }
        catch (Exception exception)
        {
            var cleanupErrors = new List<string>();
            // Removes the added rules in reverse order, collecting failures so every rule is
            // tried.
            foreach (var rule in added.AsEnumerable().Reverse())
            {
                try { RemoveOwnedName(rule.Name); }
                catch (Exception cleanup) { cleanupErrors.Add(cleanup.Message); }
            }

            var cleanupMessage = cleanupErrors.Count == 0
                ? "Se han retirado las reglas nuevas que llegaron a crearse."
                : "No se pudieron retirar todas las reglas nuevas: " + string.Join(" ", cleanupErrors);
            throw new InvalidOperationException(
                "No se pudo completar el bloqueo. " + exception.Message + " " + cleanupMessage,
                exception);
        }
    }

    public void Unblock(string path)
    {
        path = NormalizeProgramPath(path);
        using var lease = AcquireMutation();

        var names = _backend.GetRules()
            .Where(rule => TryGetOwnership(rule, out var owned, out _) &&
                           string.Equals(path, owned, StringComparison.OrdinalIgnoreCase))
            .Select(rule => rule.Name)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        RemoveNames(names);
    }

    public void RemoveAll()
    {
        using var lease = AcquireMutation();
        var names = _backend.GetRules()
            .Where(rule => TryGetOwnership(rule, out _, out _))
            .Select(rule => rule.Name)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        RemoveNames(names);
    }

    private void RemoveNames(IEnumerable<string> names)
    {
        var errors = new List<Exception>();
        foreach (var name in names)
        {
            try { RemoveOwnedName(name); }
            catch (Exception exception) { errors.Add(exception); }
        }

        if (errors.Count > 0)
        {
            throw new InvalidOperationException(
                "No se pudieron retirar todas las reglas de ¡ValriRel!. " +
                errors[0].Message + "\nActualiza la lista para ver las que siguen presentes.",
                errors.Count == 1 ? errors[0] : new AggregateException(errors));
        }
    }

    private void RemoveOwnedName(string name)
    {
        // Remove by name may drop only one of several duplicates. Up to 64 rounds are tried, and a
        // round that removes nothing throws.
        for (var attempt = 0; attempt < 64; attempt++)
        {
            var matches = _backend.GetRules()
                .Where(rule => SameName(rule.Name, name))
                .ToArray();
            if (matches.Length == 0) return;

            if (matches.Any(rule => !TryGetOwnership(rule, out _, out _)))
                throw new InvalidOperationException("Existe una regla ajena con el mismo nombre. No se ha retirado para proteger la configuración del equipo.");

            _backend.Remove(name);
            var remaining = _backend.GetRules().Count(rule => SameName(rule.Name, name));
            if (remaining == 0) return;
            if (remaining >= matches.Length)
                throw new InvalidOperationException("Windows no ha retirado la regla de bloqueo.");
        }

        throw new InvalidOperationException("Hay demasiadas reglas duplicadas; no se ha podido completar la operación.");
    }

    private static bool CheckExisting(IReadOnlyList<FirewallRule> rules, FirewallRule expected)
    {
        var matches = rules.Where(rule => SameName(rule.Name, expected.Name)).ToArray();
        if (matches.Length == 0) return false;

        if (matches.Any(rule =>
                !TryGetOwnership(rule, out var owner, out _) ||
                !string.Equals(owner, expected.ApplicationName, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException("Otra regla del equipo utiliza el mismo nombre. No se ha cambiado esa regla.");
        }

        // Exactly one canonical rule may exist per name. A disabled or changed rule blocks a new
        // block.
        if (matches.Length != 1 || !IsCanonical(matches[0], expected.Direction))
        {
            throw new InvalidOperationException(
                "Las reglas de este programa se han modificado o desactivado. Desbloquéalo antes de volver a bloquearlo.");
        }

        return true;
    }

    internal static bool TryGetOwnership(FirewallRule rule, out string path, out int direction)
    {
        path = "";
        direction = 0;
        // A rule is owned only if Grouping matches exactly, ApplicationName normalizes,
        // Description is Marker plus the hash of that path, and Name is one of the two derived
        // names.
        if (!string.Equals(rule.Grouping, RuleGroup, StringComparison.Ordinal))
            return false;

        try { path = NormalizeProgramPath(rule.ApplicationName); }
        catch (ArgumentException) { return false; }

        var hash = PathHash(path);
        if (!string.Equals(rule.Description, Marker + hash, StringComparison.Ordinal))
            return false;

        if (string.Equals(rule.Name, RuleName(path, hash, 1), StringComparison.Ordinal))
            direction = 1;
        else if (string.Equals(rule.Name, RuleName(path, hash, 2), StringComparison.Ordinal))
            direction = 2;

        return direction != 0;
    }

    private static FirewallRule CreateRule(string path, int direction)
    {
        var hash = PathHash(path);
        return new FirewallRule(
            RuleName(path, hash, direction),
            Marker + hash,
            RuleGroup,
            path,
            direction,
            0,
            256,
            int.MaxValue,
            true,
            "*",
            "*",
            "All",
            "",
            "",
            "",
            "",
            false,
            null,
            "",
            "",
            "",
            "",
            "",
            0,
            0);
    }

    /// <summary>
    /// For example, C:\Tools\app.exe inbound gives "ValriRel - APP.EXE - " plus 64 hex characters
    /// plus " - IN". The file name is cut to 64 characters.
    /// </summary>
    private static string RuleName(string path, string hash, int direction)
    {
        var executable = Path.GetFileName(path).ToUpperInvariant();
        if (executable.Length > 64) executable = executable[..64];
        return "ValriRel - " + executable + " - " + hash + (direction == 1 ? " - IN" : " - OUT");
    }

    private static string PathHash(string path)
    {
        // The hash is taken over the uppercased path, so paths differing only in case share a hash
        // and rule names.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(path.ToUpperInvariant()));
        return Convert.ToHexString(bytes);
    }

    private static bool SameName(string first, string second) =>
        string.Equals(first, second, StringComparison.OrdinalIgnoreCase);

    private static bool EmptyOrAny(string value) =>
        string.IsNullOrEmpty(value) || value == "*";

    /// <summary>
    /// checkEnabled is false when listing, because disabled rules are reported on their own.
    /// </summary>
    private static bool IsCanonical(FirewallRule rule, int expectedDirection, bool checkEnabled = true) =>
        rule.Direction == expectedDirection &&
        rule.Action == 0 &&
        rule.Protocol == 256 &&
        rule.Profiles == int.MaxValue &&
        (!checkEnabled || rule.Enabled) &&
        rule.LocalAddresses == "*" &&
        rule.RemoteAddresses == "*" &&
        string.Equals(rule.InterfaceTypes, "All", StringComparison.OrdinalIgnoreCase) &&
        (rule.Interfaces == null || rule.Interfaces.Length == 0) &&
        string.IsNullOrEmpty(rule.ServiceName) &&
        EmptyOrAny(rule.LocalPorts) &&
        EmptyOrAny(rule.RemotePorts) &&
        EmptyOrAny(rule.IcmpTypesAndCodes) &&
        !rule.EdgeTraversal &&
        rule.EdgeTraversalOptions == 0 &&
        rule.SecureFlags == 0 &&
        string.IsNullOrEmpty(rule.LocalUserAuthorizedList) &&
        string.IsNullOrEmpty(rule.RemoteUserAuthorizedList) &&
        string.IsNullOrEmpty(rule.RemoteMachineAuthorizedList) &&
        string.IsNullOrEmpty(rule.LocalAppPackageId) &&
        string.IsNullOrEmpty(rule.LocalUserOwner);

    private static string GetPolicyWarning(FirewallPolicy policy)
    {
        var warnings = new List<string>();

        // Only bits 1, 2 and 4 are known profiles. Zero or any other bit means the active profile
        // is unknown.
        const int reservedProfiles = ~0b00111;
        if (policy.CurrentProfiles == 0 || (policy.CurrentProfiles & reservedProfiles) != 0)
        {
            warnings.Add("No se puede confirmar el perfil de red activo.");
        }
        else if ((policy.EnabledProfiles & policy.CurrentProfiles) != policy.CurrentProfiles)
        {
            warnings.Add("El firewall está desactivado en algún perfil de red activo.");
        }

        // Values 1 and 2 have their own messages; any value other than 0 also warns.
        switch (policy.LocalPolicyModifyState)
        {
            case 1:
                warnings.Add("Una directiva del equipo impide aplicar las reglas locales.");
                break;
            case 2:
                warnings.Add("La directiva de entrada del equipo impide confirmar este bloqueo.");
                break;
            case 0:
                break;
            default:
                warnings.Add("No se puede confirmar que la directiva del equipo admita este bloqueo.");
                break;
        }

        return string.Join(" ", warnings);
    }

    private IDisposable? AcquireMutation()
    {
        // Returns null when mutations are not serialized. The caller's using accepts null.
        if (!_serializeMutations) return null;
        var mutex = new Mutex(false, MutationMutex);
        try
        {
            bool acquired;
            try { acquired = mutex.WaitOne(TimeSpan.FromSeconds(15)); }
            catch (AbandonedMutexException) { acquired = true; }

            if (!acquired)
                throw new InvalidOperationException("Hay otra operación de bloqueo en curso. Vuelve a intentarlo.");
            return new MutexLease(mutex);
        }
        catch
        {
            mutex.Dispose();
            throw;
        }
    }

    private sealed class MutexLease : IDisposable
    {
        private readonly Mutex _mutex;
        public MutexLease(Mutex mutex) => _mutex = mutex;
        public void Dispose()
        {
            try { _mutex.ReleaseMutex(); }
            finally { _mutex.Dispose(); }
        }
    }

    /// <summary>
    /// Devuelve la ruta de Windows del programa en una sola forma: unidad local, separadores «\» sin repetir y
    /// archivo .exe. Se aplican las reglas de Windows en cualquier sistema, sin depender de Path.GetFullPath.
    /// </summary>
    public static string NormalizeProgramPath(string path)
    {
        // Requires a drive letter, a colon and at least two more characters.
        if (string.IsNullOrWhiteSpace(path) || path.Length < 4 || !char.IsAsciiLetter(path[0]) || path[1] != ':')
            throw InvalidProgramPath();

        var rest = path[2..].Replace('/', '\\');
        // A colon after the drive, wildcards and control characters are rejected.
        if (rest[0] != '\\' || rest.IndexOfAny(['*', '?', ':', '<', '>', '"', '|']) >= 0 || rest.Any(char.IsControl))
            throw InvalidProgramPath();

        var segments = rest.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        // A bare ".exe" file name is rejected because its length is 4.
        if (segments.Length == 0 || segments.Any(segment => segment is "." or "..") ||
            !segments[^1].EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || segments[^1].Length == 4)
            throw InvalidProgramPath();

        // Keeps the drive and the case of the original, joining segments with single "\". For
        // example, c:/Tools//app.EXE becomes c:\Tools\app.EXE.
        return path[..2] + "\\" + string.Join('\\', segments);
    }

    internal static ArgumentException InvalidProgramPath() =>
        new("Selecciona la ruta absoluta de un archivo .exe local, sin comodines ni segmentos relativos.", "path");
}

public sealed record FirewallProgram(
    string AppPath,
    string Executable,
    string Status,
    bool Complete);

public sealed record FirewallListing(FirewallProgram[] Programs, string Status);

internal sealed record FirewallPolicy(
    int CurrentProfiles,
    int EnabledProfiles,
    int LocalPolicyModifyState);
