/*
 * Firewall store contract: read the rule list and policy, add a rule, remove one by name.
 */
using System.Collections.Generic;

namespace ValriRel.Firewall;

internal interface IFirewallBackend
{
    IReadOnlyList<FirewallRule> GetRules();
    FirewallPolicy GetPolicy();
    void Add(FirewallRule rule);
    void Remove(string name);
}
