namespace RalbeTec.Models;

/// <summary>
/// One school from the provisioner's public list. Stored as JSON with the session settings and in
/// each offline profile.
/// </summary>
public sealed record TenantInfo(string Name, string Domain);
