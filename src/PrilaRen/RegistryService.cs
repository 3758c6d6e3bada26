/*
 * Reads numeric TCP and network tuning values from HKEY_LOCAL_MACHINE and classifies a setting by
 * comparing its stored value with the setting's suggestions. KeyPath maps a setting's scope to a
 * registry path, and ToNumber turns DWORD and QWORD values into longs and drops any other type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace PrilaRen;

internal sealed class RegistryService
{
    private const string TcpipParameters = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters";

    public static Dictionary<string, long> ReadWindowsTcpValues()
    {
        var values = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        using var key = Registry.LocalMachine.OpenSubKey(TcpipParameters);
        // A missing key yields an empty name list, so the result is an empty dictionary.
        foreach (var name in key?.GetValueNames() ?? [])
        {
            if (ToNumber(key!.GetValue(name)) is long number)
            {
                values[name] = number;
            }
        }
        return values;
    }

    public SettingRow GetSettingRow(SettingDefinition definition, string? adapterKey = null)
    {
        using var key = Registry.LocalMachine.OpenSubKey(KeyPath(definition.Scope, adapterKey));
        // A missing key, a missing value or a non-numeric value all fall back to the definition's
        // default value, marked Default.
        if (ToNumber(key?.GetValue(definition.Name)) is not long number)
        {
            return new SettingRow(definition, definition.DefaultValue, SettingState.Default);
        }

        // A setting is Optimized only when the number equals some suggestion's value exactly; any
        // other stored number is Custom.
        var state = definition.Suggestions.Any(s => s.Value == number) ? SettingState.Optimized : SettingState.Custom;
        return new SettingRow(definition, number.ToString(), state);
    }

    private static string KeyPath(SettingScope scope, string? adapterKey) => scope switch
    {
        SettingScope.Interface => TcpipParameters + @"\Interfaces\" + adapterKey,
        SettingScope.Afd => @"SYSTEM\CurrentControlSet\Services\AFD\Parameters",
        SettingScope.SystemProfile => @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile",
        _ => TcpipParameters
    };

    // A REG_DWORD comes back as a signed int: read it unsigned, as Windows stores it.
    private static long? ToNumber(object? value) => value switch
    {
        int dword => (uint)dword,
        long qword => qword,
        _ => null
    };
}
