/*
 * Supplies the binary-import options the bridge tests use: the Python interpreter, the bridge
 * script and the bridge's hash. It finds the repository by walking up from the test binaries to
 * WelviTor.sln. It lazily creates one virtual environment per process that sees the system
 * packages and, through a .pth file, the repository's stubs/python. The first call to Options
 * triggers that setup.
 */
using System.Diagnostics;
using WelviTor.Data;

namespace WelviTor.Tests.Data;

/// <summary>
/// The bridge in tools/ run by a venv of Debian's python3 whose .pth file names stubs/python, as the README sets it up.
/// </summary>
internal static class ImportReader
{
    /// <summary>
    /// Static initialisers run in textual order, so Repository is set before Bridge uses it.
    /// </summary>
    public static readonly string Repository = FindRepository();
    public static readonly string Bridge = Path.Combine(Repository, "tools", "import_binary_bridge.py");
    /// <summary>
    /// Lazy ensures the environment is created only once, on first use.
    /// </summary>
    private static readonly Lazy<string> Python = new(CreateVenv);

    /// <summary>
    /// The hash is recomputed from the bridge file on every call.
    /// </summary>
    public static BinaryImportOptions Options() => new(Python.Value, Bridge, BinaryImport.FileHash(Bridge));

    private static string FindRepository()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory.FullName, "WelviTor.sln"))) directory = directory.Parent!;
        return directory.FullName;
    }

    private static string CreateVenv()
    {
        var venv = Directory.CreateTempSubdirectory("welvitor-reader-").FullName;
        // The environment reuses the system site packages and is created without pip.
        Run("/usr/bin/python3", "-m", "venv", "--system-site-packages", "--without-pip", venv);
        var python = Path.Combine(venv, "bin", "python3");
        // Asks the environment's own interpreter where its purelib directory is.
        var sitePackages = Run(python, "-c", "import sysconfig; print(sysconfig.get_paths()['purelib'])").Trim();
        // A .pth file there adds the stubs directory to sys.path for that environment.
        File.WriteAllText(Path.Combine(sitePackages, "welvitor-stubs.pth"), Path.Combine(Repository, "stubs", "python") + "\n");
        return python;
    }

    private static string Run(string file, params string[] arguments)
    {
        var start = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        // Stdout is read asynchronously while stderr is read synchronously, so neither pipe can
        // fill and stall the child; a nonzero exit throws with stderr as the message.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0) throw new InvalidOperationException(error);
        return output.Result;
    }
}
