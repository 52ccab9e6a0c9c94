/*
 * Lets one test at a time own the shared settings folder. It gives the test a known appsettings
 * file and no key file, then restores what was there on Dispose. The field initializers take their
 * snapshot before the constructor overwrites anything. Run loads a program by assembly name and
 * calls its entry point in-process with the console redirected.
 */
using System.Reflection;
using lorviNia.Security;

namespace Tests;

// Tests that write the shared settings folder run one at a time and put back what was there.
[CollectionDefinition("SharedSettings", DisableParallelization = true)]
public class SharedSettingsCollection { }

public sealed class SharedSettings : IDisposable
{
    /// <summary>
    /// Remembered so Dispose deletes the folder only if this instance created it.
    /// </summary>
    private readonly bool _folderExisted = Directory.Exists(AppDataHelper.SharedSettingsFolder);
    /// <summary>
    /// null marks a file that was absent, and Dispose deletes such a file rather than restoring it.
    /// </summary>
    private readonly Dictionary<string, byte[]?> _saved = new[] { AppDataHelper.AppSettings, AppDataHelper.EncryptionKeysPath }
        .ToDictionary(p => p, p => File.Exists(p) ? File.ReadAllBytes(p) : null);

    public SharedSettings(string appSettings = "{}")
    {
        Directory.CreateDirectory(AppDataHelper.SharedSettingsFolder!);
        File.WriteAllText(AppDataHelper.AppSettings, appSettings);
        // Every test starts with no key file.
        File.Delete(AppDataHelper.EncryptionKeysPath);
    }

    public static string Run(string assembly, string input, params string[] args)
    {
        var output = new StringWriter();
        var (stdin, stdout) = (Console.In, Console.Out);
        Console.SetIn(new StringReader(input));
        Console.SetOut(output);
        // Only Console.Out is captured. The original streams come back even if the program throws.
        try { Assembly.Load(assembly).EntryPoint!.Invoke(null, new object[] { args }); }
        finally { Console.SetIn(stdin); Console.SetOut(stdout); }
        return output.ToString();
    }

    public void Dispose()
    {
        foreach (var (path, content) in _saved)
            if (content == null) File.Delete(path); else File.WriteAllBytes(path, content);
        // The delete is not recursive, which works because the files above were just removed when
        // they had not existed before.
        if (!_folderExisted) Directory.Delete(AppDataHelper.SharedSettingsFolder!);
    }
}
