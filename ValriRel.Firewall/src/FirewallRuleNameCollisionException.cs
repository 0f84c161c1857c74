/*
 * An InvalidOperationException subtype carrying only a message, which it passes unchanged to the
 * base.
 */
using System;

namespace ValriRel.Firewall;

internal sealed class FirewallRuleNameCollisionException : InvalidOperationException
{
    public FirewallRuleNameCollisionException(string message) : base(message) { }
}
