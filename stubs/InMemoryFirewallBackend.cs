// Stand-in for Windows Firewall (the COM object HNetCfg.FwPolicy2 that ComFirewallBackend drives), which does not
// exist outside Windows. It keeps the rules and the policy in memory so that FirewallManager runs on any system.
using ValriRel.Firewall;

namespace ValriRel.Stubs;

internal sealed class InMemoryFirewallBackend : IFirewallBackend
{
    public List<FirewallRule> Rules { get; } = [];

    public FirewallPolicy Policy { get; set; } = new(1, 7, 0);

    public IReadOnlyList<FirewallRule> GetRules() => Rules.ToArray();

    public FirewallPolicy GetPolicy() => Policy;

    public void Add(FirewallRule rule)
    {
        if (Rules.Any(existing => string.Equals(existing.Name, rule.Name, StringComparison.OrdinalIgnoreCase)))
            throw new FirewallRuleNameCollisionException("El nombre de la regla ya está ocupado.");
        Rules.Add(rule);
    }

    public void Remove(string name)
    {
        var index = Rules.FindIndex(rule => string.Equals(rule.Name, name, StringComparison.OrdinalIgnoreCase));
        if (index >= 0)
            Rules.RemoveAt(index);
    }
}
