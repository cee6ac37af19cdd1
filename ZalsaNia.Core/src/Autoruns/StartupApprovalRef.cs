using ZalsaNia.Core.Abstractions;

namespace ZalsaNia.Core.Autoruns;

/// <summary>
/// Points at the StartupApproved value that records whether the Startup tab of Task Manager left an autorun entry switched on.
/// </summary>
/// <param name="Hive">The hive that holds the StartupApproved key.</param>
/// <param name="KeyPath">The StartupApproved key the value is in.</param>
/// <param name="ValueName">The value's name, the same name as the autorun value or Startup folder file.</param>
public sealed record StartupApprovalRef(RegistryHive Hive, string KeyPath, string ValueName);
