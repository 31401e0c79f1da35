/*
 * Command-line entry point that checks it runs on Windows and received a non-blank password, then
 * saves a default config built from that password, returning 0 on success and 1 on any rejected
 * input.
 */
using System;
using AppGuard.Core.Config;

internal class Program
{
    private static int Main(string[] args)
    {
        if (!OperatingSystem.IsWindows())
        {
            Console.Error.WriteLine("AppGuard.Setup requires Windows.");
            return 1;
        }
        if (args.Length < 1)
        {
            Console.WriteLine("Usage: AppGuard.Setup.exe <parent-password>");
            Console.WriteLine("Creates C:\\ProgramData\\AppGuard\\config.json with the given password.");
            return 1;
        }

        var password = args[0];
        // An argument of only spaces passes the length check above, so it is rejected here.
        if (string.IsNullOrWhiteSpace(password))
        {
            Console.Error.WriteLine("Password cannot be empty.");
            return 1;
        }

        // The directory is created before saving so the config has a folder to be written into.
        ConfigStore.EnsureConfigDirectory();
        ConfigStore.Save(AppGuardConfig.CreateDefault(password), null);

        Console.WriteLine("Config created at " + AppGuardConfig.DefaultConfigPath);
        return 0;
    }
}
