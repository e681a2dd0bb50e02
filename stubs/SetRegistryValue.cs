// Helper for the README's steps, not part of the product: sets a string value in Mono's registry
// (Mono keeps it in files). Build: mcs -out:stubs/SetRegistryValue.exe stubs/SetRegistryValue.cs
// Use: mono stubs/SetRegistryValue.exe 'HKLM\KEY\PATH\VALUE_NAME' VALUE
using System;
using Microsoft.Win32;

internal static class SetRegistryValue
{
    internal static int Main(string[] args)
    {
        const string Hive = @"HKLM\";
        int nameStart = args.Length == 2 ? args[0].LastIndexOf('\\') : -1;
        if (nameStart < Hive.Length || !args[0].StartsWith(Hive, StringComparison.OrdinalIgnoreCase))
        {
            Console.Error.WriteLine(@"Use: SetRegistryValue.exe 'HKLM\KEY\PATH\VALUE_NAME' VALUE");
            return 2;
        }
        using (var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
        using (var key = hive.CreateSubKey(args[0].Substring(Hive.Length, nameStart - Hive.Length)))
            key.SetValue(args[0].Substring(nameStart + 1), args[1]);
        return 0;
    }
}
