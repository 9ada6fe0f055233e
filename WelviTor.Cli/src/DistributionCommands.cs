/*
 * Adds default command-line options for an installed build, and runs the licence and update
 * subcommands. WithInstalledDefaults fills in options only when a "toolchain" folder sits beside
 * the executable. Run sends "license" actions to the online activation client and sends any other
 * first word to the installed-update flow. It reports results as exit codes 0, 1 or 2.
 */
using System.Text;
using WelviTor.Activation;
using WelviTor.Distribution;

namespace WelviTor.Cli;

internal static class DistributionCommands
{
    internal static string[] WithInstalledDefaults(string[] args)
    {
        string toolchain = Path.Combine(AppContext.BaseDirectory, "toolchain");
        // With no arguments or no bundled toolchain, the same array is returned unchanged.
        if (args.Length == 0 || !Directory.Exists(toolchain)) return args;
        List<string> result = args.ToList();
        // Append checks the caller's original args, so options the caller gave always win: "run
        // --workspace X" keeps X and gains only --dotnet and --worker.
        Append("workspace", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "WelviTorer", "Studio"));
        if (args[0] is "compile" or "run")
            Append("dotnet", Path.Combine(toolchain, OperatingSystem.IsWindows() ? "dotnet.exe" : "dotnet"));
        if (args[0] == "compile")
        {
            Append("compiler", Path.Combine(toolchain, "sdk", "10.0.113", "Roslyn", "bincore", "csc.dll"));
            Append("references", Path.Combine(toolchain, "packs", "Microsoft.NETCore.App.Ref", "10.0.13", "ref", "net10.0"));
            Append("sdk-version", "10.0.113");
        }
        if (args[0] == "run")
            Append("worker", Path.Combine(AppContext.BaseDirectory, "worker", "WelviTor.StrategyWorker.dll"));
        return result.ToArray();
        void Append(string name, string value)
        {
            // An option counts as given only as the exact ordinal token "--name". Each added
            // option is followed by its value as the next element.
            if (!args.Contains("--" + name, StringComparer.Ordinal)) { result.Add("--" + name); result.Add(value); }
        }
    }

    internal static async Task<int> Run(string[] args)
    {
        // Exactly two arguments are required; anything else prints usage and exits with 2.
        if (args.Length != 2) { Console.Error.WriteLine("Use: qr-studio license trial|activate|status|key|deactivate OR qr-studio update check|install"); return 2; }
        try
        {
            if (args[0] == "license")
            {
                OnlineActivationClient client = OnlineActivationClient.Default ?? throw new ActivationException("This preview has no production activation service configured.");
                switch (args[1])
                {
                    case "trial": await client.StartTrialAsync(); break;
                    case "key":
                        // The key is shown only when neither input nor output is redirected. Any
                        // answer other than exactly "YES" exits with 2 without printing it.
                        if (Console.IsOutputRedirected || Console.IsInputRedirected) throw new ActivationException("Display the key only in an interactive terminal.");
                        Console.Write("Display your secret licence key for official checkout or PC transfer? Type YES: ");
                        if (Console.ReadLine() != "YES") return 2;
                        Console.WriteLine(client.SavedLicenseKey); return 0;
                    // ReadSecret reads the key without echoing it to the terminal.
                    case "activate": Console.Write("Licence key (hidden): "); await client.ActivateAsync(ReadSecret()); break;
                    case "status": await client.RefreshAsync(); break;
                    case "deactivate":
                        ActivationReply deactivation = await client.DeactivateAsync();
                        Console.WriteLine(client.Status.Message);
                        // Deactivation exits with 0 only when the reply status is "deactivated",
                        // and with 1 otherwise.
                        return deactivation.Status is "deactivated" ? 0 : 1;
                    default: throw new ArgumentException("Use trial, activate, status, key or deactivate.");
                }
                Console.WriteLine(client.Status.Message);
                // For trial, activate and status, the exit code is 0 only when the refreshed
                // status is licensed, so a status check on an unlicensed copy exits with 1.
                return args[1] == "deactivate" || client.Status.IsLicensed ? 0 : 1;
            }
            if (args[1] is not ("check" or "install")) throw new ArgumentException("Use update check or update install.");
            UpdatePolicy policy = ProductionUpdateConfiguration.Value ?? throw new InvalidOperationException("This preview has no production update feed configured.");
            using InstalledUpdates updates = new(policy);
            if (!updates.IsInstalled) throw new InvalidOperationException("Run the installed AppImage to use online updates.");
            // When CheckAsync returns false, no update is available, and both check and install
            // exit with 0.
            if (!await updates.CheckAsync()) { Console.WriteLine("You're up to date."); return 0; }
            Console.WriteLine("Update available: " + updates.AvailableVersion);
            if (args[1] == "check") return 0;
            // Download progress reports are discarded; the install only continues after the
            // download completes.
            await updates.DownloadAsync(_ => { });
            updates.ApplyAfterShutdown(false);
            Console.WriteLine("Verified update will install when this command exits. Your workspace and activation are preserved.");
            return 0;
        }
        catch
        {
            // Every exception lands here, including an unknown action word, so all failures print
            // this same message and exit with 1.
            Console.Error.WriteLine("The operation could not be confirmed. Check your connection and activation status, then retry. Your current installation and saved key are retained.");
            return 1;
        }
    }

    private static string ReadSecret()
    {
        // Redirected input is read as one trimmed line, and end of input yields an empty string.
        if (Console.IsInputRedirected) return Console.ReadLine()?.Trim() ?? "";
        StringBuilder value = new();
        while (true)
        {
            ConsoleKeyInfo key = Console.ReadKey(true);
            // Enter finishes the key and Backspace drops the last character. Control characters
            // are ignored, and input stops growing at 64 characters.
            if (key.Key == ConsoleKey.Enter) { Console.WriteLine(); return value.ToString().Trim(); }
            if (key.Key == ConsoleKey.Backspace) { if (value.Length > 0) value.Length--; }
            else if (!char.IsControl(key.KeyChar) && value.Length < 64) value.Append(key.KeyChar);
        }
    }
}
