/*
 * Immutable records and enums describe tunable settings, queued changes, observed rows, adapters
 * and backups. SettingDefinition derives restart and guidance text from its scope and risk level.
 * PendingChange ties a definition to an adapter key, target name and value, and builds an
 * identifying key from them. Several records override ToString to return display text.
 */
using System;

namespace PrilaRen;

internal sealed record SettingDefinition(
    string Name,
    SettingScope Scope,
    string DefaultValue,
    RiskLevel Risk,
    string Notes,
    long MinimumValue,
    long MaximumValue,
    params SuggestedValue[] Suggestions
)
{
    /// <summary>
    /// Interface and AdapterDriver give adapter-restart text; SystemProfile, TcpGlobal and Help
    /// give Windows-restart text; every other scope gets the generic message.
    /// </summary>
    public string RestartRequirement => Scope switch
    {
        SettingScope.Interface or SettingScope.AdapterDriver => "Usually requires an adapter restart, app reconnect, or Windows restart.",
        SettingScope.SystemProfile or SettingScope.TcpGlobal or SettingScope.Help => "Usually requires a Windows restart.",
        _ => "May require a Windows restart or reconnect before the change is fully active."
    };

    /// <summary>
    /// Expert, like any value not listed, falls to the default arm, which has the most cautious
    /// wording.
    /// </summary>
    public string WhenToUse => Risk switch
    {
        RiskLevel.Moderate => "Use when you have a specific compatibility or performance reason and can test the result.",
        RiskLevel.Advanced => "Use for targeted troubleshooting or known workload tuning, one change at a time.",
        _ => "Use only when you understand the workload and can quickly restore the previous value."
    };

    public string WhenToAvoid => Risk switch
    {
        RiskLevel.Moderate => "Avoid changing it just because a tweak guide recommends it without explaining your scenario.",
        RiskLevel.Advanced => "Avoid on production machines unless you have a backup and a rollback plan.",
        _ => "Avoid broad use on customer or daily-driver systems unless the setting is being tested deliberately."
    };
}

internal sealed record SuggestedValue(string Label, long? Value, bool IsCustom = false, string Explanation = "")
{
    public override string ToString() => Label;
}

internal sealed record PendingChange(
    SettingDefinition Definition,
    string AdapterKey,
    string TargetName,
    long? Value
)
{
    /// <summary>
    /// Changes with the same scope, name and adapter key share a key; for example, Interface, "X"
    /// and "0001" give "Interface|X|0001".
    /// </summary>
    public string Key => $"{Definition.Scope}|{Definition.Name}|{AdapterKey}";
    /// <summary>
    /// N0 uses current-culture grouping with no decimals, so 65535 shows as "65,535" under en-US.
    /// </summary>
    public string ValueLabel => Value is null ? "Windows managed" : Value.Value.ToString("N0");
    public override string ToString() => $"{Definition.Name}  ->  {ValueLabel}  |  {TargetName}";
}

internal sealed record SettingRow(SettingDefinition Definition, string Current, SettingState State)
{
    /// <summary>
    /// Only the Default state counts as not configured.
    /// </summary>
    public bool IsConfigured => State is SettingState.Optimized or SettingState.Custom;
}

internal sealed record AdapterOption(string KeyName, string DisplayName, string Status, bool IsRecommended)
{
    public override string ToString() => DisplayName;
}

internal sealed record BackupOption(string Path, DateTime Created, string Machine, int EntryCount)
{
    /// <summary>
    /// "g" is the current culture's short date and time.
    /// </summary>
    public override string ToString() => $"{Created:g}  |  {Machine}  |  {EntryCount} values";
}

internal enum SettingScope
{
    Global,
    Interface,
    AdapterDriver,
    Afd,
    Help,
    LanmanServer,
    MemoryManagement,
    QoS,
    ServiceProvider,
    SystemProfile,
    TcpGlobal
}

internal enum RiskLevel
{
    Moderate,
    Advanced,
    Expert
}

internal enum SettingState
{
    Default,
    Optimized,
    Custom
}

internal enum HealthSeverity
{
    Optimal,
    Advisory,
    Warning
}
