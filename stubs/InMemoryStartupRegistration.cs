// Stand-in for the HKCU Run key (the value "ValriRel" under Software\Microsoft\Windows\CurrentVersion\Run) that
// WindowsStartup reads and writes on Windows; the registry does not exist on other systems. It keeps the command in memory.
using ValriRel.Services;

namespace ValriRel.Stubs;

internal sealed class InMemoryStartupRegistration : IStartupRegistration
{
    public string? Command { get; set; }

    public string? Read() => Command;

    public void Write(string? command) => Command = command;
}
