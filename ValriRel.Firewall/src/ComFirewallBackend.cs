using System.Globalization;
using System.Runtime.InteropServices;

namespace ValriRel.Firewall;

/// <summary>
/// Reads and changes Windows Firewall rules through its COM objects. Every COM object taken is
/// released in a finally block.
/// </summary>
internal sealed class ComFirewallBackend : IFirewallBackend
{
    public IReadOnlyList<FirewallRule> GetRules()
    {
        return WithRules(ReadRules);
    }

    public FirewallPolicy GetPolicy()
    {
        object settings = Create("HNetCfg.FwPolicy2");
        try
        {
            dynamic policy = settings;
            var supported = (int)policy.CurrentProfileTypes;
            int enabled = 0;
            // FirewallEnabled is indexed by profile (1 domain, 2 private, 4 public), so it is read
            // through InvokeMember with that argument.
            foreach (int profile in new[] { 1, 2, 4 })
            {
                if (Convert.ToBoolean(settings.GetType().InvokeMember(
                        "FirewallEnabled",
                        System.Reflection.BindingFlags.GetProperty,
                        null,
                        settings,
                        [profile],
                        CultureInfo.InvariantCulture), CultureInfo.InvariantCulture))
                {
                    // Builds a bit mask of the enabled profiles. For example, domain and public
                    // enabled give 5.
                    enabled |= profile;
                }
            }
            return new FirewallPolicy(supported, enabled, (int)policy.LocalPolicyModifyState);
        }
        finally
        {
            Release(settings);
        }
    }

    public void Add(FirewallRule rule)
    {
        WithRules(rules =>
        {
            object item = Create("HNetCfg.FWRule");
            try
            {
                dynamic entry = item;
                entry.Name = rule.Name;
                entry.Description = rule.Description;
                entry.Grouping = rule.Grouping;
                entry.ApplicationName = rule.ApplicationName;
                entry.Protocol = rule.Protocol;
                entry.Direction = rule.Direction;
                entry.Action = rule.Action;
                entry.Profiles = rule.Profiles;
                entry.LocalAddresses = rule.LocalAddresses;
                entry.RemoteAddresses = rule.RemoteAddresses;
                entry.InterfaceTypes = rule.InterfaceTypes;
                if (rule.Interfaces is { Length: > 0 })
                {
                    entry.Interfaces = rule.Interfaces.Cast<object>().ToArray();
                }
                if (rule.ServiceName.Length != 0)
                {
                    entry.ServiceName = rule.ServiceName;
                }
                if (rule.LocalPorts.Length != 0)
                {
                    entry.LocalPorts = rule.LocalPorts;
                }
                if (rule.RemotePorts.Length != 0)
                {
                    entry.RemotePorts = rule.RemotePorts;
                }
                if (rule.IcmpTypesAndCodes.Length != 0)
                {
                    entry.IcmpTypesAndCodes = rule.IcmpTypesAndCodes;
                }
                entry.EdgeTraversal = rule.EdgeTraversal;
                entry.Enabled = rule.Enabled;

                // The name is checked just before adding, on the same rules collection. A
                // collision throws its own exception type, so the caller knows this rule was not
                // added.
                if (ReadRules(rules).Any(existing =>
                        string.Equals(existing.Name, rule.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new FirewallRuleNameCollisionException(
                        "El nombre de la regla ya está ocupado. Actualiza la lista y vuelve a intentarlo.");
                }

                ((dynamic)rules).Add(item);
                return true;
            }
            finally
            {
                Release(item);
            }
        });
    }

    public void Remove(string name)
    {
        WithRules(rules =>
        {
            var existing = ReadRules(rules)
                .Where(rule => string.Equals(rule.Name, name, StringComparison.OrdinalIgnoreCase))
                .ToArray();
            // No rule with this name counts as success.
            if (existing.Length == 0)
            {
                return true;
            }

            // Remove works by name, so it is refused if any rule with the name is not owned.
            var foreignMatch = existing.Any(rule =>
                !FirewallManager.TryGetOwnership(rule, out _, out _));
            if (foreignMatch)
            {
                throw new InvalidOperationException(
                    "No se ha retirado una regla ajena que comparte este nombre.");
            }

            ((dynamic)rules).Remove(name);
            return true;
        });
    }

    private static T WithRules<T>(Func<object, T> operation)
    {
        object settings = Create("HNetCfg.FwPolicy2");
        object? rulesObject = null;
        try
        {
            rulesObject = ((dynamic)settings).Rules;
            return operation(rulesObject);
        }
        finally
        {
            Release(rulesObject);
            Release(settings);
        }
    }

    private static IReadOnlyList<FirewallRule> ReadRules(object rules)
    {
        var values = new List<FirewallRule>();
        // The enumerator is a COM object too and is released after use.
        var enumerator = ((System.Collections.IEnumerable)rules).GetEnumerator();
        try
        {
            while (enumerator.MoveNext())
            {
                var item = enumerator.Current;
                try
                {
                    values.Add(ReadRule(item));
                }
                finally
                {
                    Release(item);
                }
            }
        }
        finally
        {
            (enumerator as IDisposable)?.Dispose();
            Release(enumerator);
        }
        return values;
    }

    private static FirewallRule ReadRule(object rule)
    {
        dynamic r = rule;
        // Reads only the four fields ownership depends on. A rule that is not owned is returned
        // with zero and empty values for the rest, which must not be taken as its real settings.
        var header = new FirewallRule(
            Text(r.Name),
            Text(r.Description),
            Text(r.Grouping),
            Text(r.ApplicationName),
            0,
            0,
            0,
            0,
            false,
            "",
            "",
            "",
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
        if (!FirewallManager.TryGetOwnership(header, out _, out _))
        {
            return header;
        }

        // Owned rules are read in full, for the canonical checks.
        return new FirewallRule(
            header.Name,
            header.Description,
            header.Grouping,
            header.ApplicationName,
            (int)r.Direction,
            (int)r.Action,
            (int)r.Protocol,
            (int)r.Profiles,
            (bool)r.Enabled,
            Text(r.LocalAddresses),
            Text(r.RemoteAddresses),
            Text(r.InterfaceTypes),
            Text(r.ServiceName),
            Text(r.LocalPorts),
            Text(r.RemotePorts),
            Text(r.IcmpTypesAndCodes),
            (bool)r.EdgeTraversal,
            Interfaces(r.Interfaces),
            Text(r.LocalUserAuthorizedList),
            Text(r.RemoteUserAuthorizedList),
            Text(r.RemoteMachineAuthorizedList),
            Text(r.LocalAppPackageId),
            Text(r.LocalUserOwner),
            (int)r.SecureFlags,
            (int)r.EdgeTraversalOptions);
    }

    private static string[]? Interfaces(object? value)
    {
        if (value is null)
        {
            return null;
        }

        if (value is Array array)
        {
            // Interfaces may come as an array or as a single value.
            return array.Cast<object?>().Select(Text).ToArray();
        }

        return new[] { Text(value) };
    }

    private static string Text(object? value)
    {
        return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
    }

    private static object Create(string progId)
    {
        return Activator.CreateInstance(Type.GetTypeFromProgID(progId, throwOnError: true)!)
            ?? throw new InvalidOperationException("No se puede acceder al firewall de Windows.");
    }

    private static void Release(object? value)
    {
        if (value is not null && Marshal.IsComObject(value))
        {
            // Drops every runtime reference, so the object must not be used afterwards.
            Marshal.FinalReleaseComObject(value);
        }
    }
}
