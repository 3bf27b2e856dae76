/*
 * Tests the private static methods of the installer assembly through reflection, using Mono's
 * file-based registry and a fresh temporary folder for each test. Each test's constructor first
 * runs Dispose, which clears the Word and Office 16.0 keys and the folder, then creates the
 * folder. Dispose runs again after the test. The tests set registry values that drive the Word
 * version lookup and the startup folder lookup. They then check what InstallTemplate writes,
 * refuses or leaves behind.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

public class InstallWordThaiDigitsTests : IDisposable
{
    const string CurVer = @"HKEY_CLASSES_ROOT\Word.Application\CurVer";
    const string AppPaths = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\WINWORD.EXE";
    const string PolicyKey = @"HKEY_CURRENT_USER\Software\Policies\Microsoft\Office\16.0\Word\Options";
    const string UserKey = @"HKEY_CURRENT_USER\Software\Microsoft\Office\16.0\Word\Options";
    const string Name = "WordThaiDigitConverter.dotm";
    /// <summary>
    /// Passing true makes loading fail at once if the installer assembly or type cannot be resolved
    /// by this assembly-qualified name.
    /// </summary>
    static readonly Type Installer = Type.GetType("InstallWordThaiDigits, InstallWordThaiDigits", true);
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own folder name.
    /// </summary>
    readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

    static InstallWordThaiDigitsTests()
    {
        // Mono reads this at the first registry access: HKEY_CLASSES_ROOT and HKEY_LOCAL_MACHINE
        // then live in a folder of their own. HKEY_CURRENT_USER stays in ~/.mono, so Dispose
        // removes what the tests write there.
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
    }

    public InstallWordThaiDigitsTests()
    {
        // HKEY_CURRENT_USER persists between runs, so keys left by an earlier aborted run are
        // cleared before the test starts.
        Dispose();
        Directory.CreateDirectory(folder);
    }

    public void Dispose()
    {
        // Passing false means a key that is already missing is not an error, so Dispose can run
        // any number of times.
        Registry.ClassesRoot.DeleteSubKeyTree("Word.Application", false);
        Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\WINWORD.EXE", false);
        // Deleting the whole 16.0 trees removes both PolicyKey and UserKey.
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Policies\Microsoft\Office\16.0", false);
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Office\16.0", false);
        if (Directory.Exists(folder))
            Directory.Delete(folder, true);
    }

    static object Call(string method, params object[] arguments)
    {
        try
        {
            // Invoke takes a null target because the methods are static.
            return Installer.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, arguments);
        }
        catch (TargetInvocationException error)
        {
            // Rethrowing the inner exception lets Assert.Throws see the installer's own
            // IOException instead of the reflection wrapper.
            throw error.InnerException;
        }
    }

    static byte[] EmbeddedTemplate()
    {
        // The bytes of the template resource embedded in the installer assembly are what an
        // install must reproduce exactly.
        using (var source = Installer.Assembly.GetManifestResourceStream(Name))
        using (var copy = new MemoryStream())
        {
            source.CopyTo(copy);
            return copy.ToArray();
        }
    }

    [Fact]
    public void InstallsIntoWordsStartupFolderAndReinstallLeavesTheFile()
    {
        // An empty value name sets the key's default value.
        Registry.SetValue(CurVer, "", "Word.Application.16");
        Registry.SetValue(UserKey, "STARTUP-PATH", folder);

        // Main's order.
        Call("InstallTemplate", Call("FindStartupFolder", Call("FindWordMajorVersion")));

        var installed = Path.Combine(folder, Name);
        Assert.Equal(EmbeddedTemplate(), File.ReadAllBytes(installed));
        var marked = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // An old timestamp reveals any rewrite: if reinstalling identical contents touched the
        // file, its time would change.
        File.SetLastWriteTimeUtc(installed, marked);
        Call("InstallTemplate", folder);
        Assert.Equal(marked, File.GetLastWriteTimeUtc(installed));
        // A single file shows that no temporary copy was left behind.
        Assert.Single(Directory.GetFiles(folder));
    }

    [Fact]
    public void WordOlderThan2013OrMissingIsNotFound()
    {
        // With every key cleared by the constructor, no version is found.
        Assert.Null(Call("FindWordMajorVersion"));

        // An older CurVer falls back to the version of the executable under App Paths.
        Registry.SetValue(CurVer, "", "Word.Application.14");
        var executable = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Microsoft.VisualStudio.TestPlatform.ObjectModel.dll");
        var major = FileVersionInfo.GetVersionInfo(executable).FileMajorPart;
        // The DLL from the test output folder works as the executable only if its file major
        // version is at least 15.
        Assert.True(major >= 15);
        // The quotes around the path must be stripped before the version is read. For a major part
        // of 17, the lookup returns "17.0".
        Registry.SetValue(AppPaths, "", "\"" + executable + "\"");
        Assert.Equal(major + ".0", Call("FindWordMajorVersion"));

        // An App Paths entry that names a nonexistent file also yields null.
        Registry.SetValue(AppPaths, "", Path.Combine(folder, "WINWORD.EXE"));
        Assert.Null(Call("FindWordMajorVersion"));
    }

    [Fact]
    public void PolicyFolderBeatsUserFolderAndUnusableValuesAreSkipped()
    {
        // The quoted value with %HOME% must be unquoted and expanded, and it outranks the user
        // value.
        Registry.SetValue(PolicyKey, "STARTUP-PATH", "\"%HOME%/policy\"");
        Registry.SetValue(UserKey, "STARTUP-PATH", "/user");
        Assert.Equal(Environment.GetEnvironmentVariable("HOME") + "/policy", Call("FindStartupFolder", "16.0"));

        // A value of only whitespace is skipped, so the lookup falls through to the user key.
        Registry.SetValue(PolicyKey, "STARTUP-PATH", " ");
        Assert.Equal("/user", Call("FindStartupFolder", "16.0"));

        // A relative path is skipped too, which leaves Word's default STARTUP folder under
        // ApplicationData.
        Registry.SetValue(UserKey, "STARTUP-PATH", "relative");
        var standard = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Word", "STARTUP");
        Assert.Equal(standard, Call("FindStartupFolder", "16.0"));
    }

    [Fact]
    public void ForeignFileOfTheSameNameIsLeftAlone()
    {
        var destination = Path.Combine(folder, Name);
        File.WriteAllBytes(destination, new byte[] { 1, 2, 3 });

        // A file with different bytes at the destination is reported with its path and left
        // unchanged.
        var error = Assert.Throws<IOException>(() => Call("InstallTemplate", folder));

        Assert.Contains(destination, error.Message);
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(destination));
    }

    [Fact]
    public void UnwritableDestinationAsksToCloseWordAndLeavesNoTemporaryFile()
    {
        // A folder under the template's name can't be replaced, as a file that Word holds open.
        Directory.CreateDirectory(Path.Combine(folder, Name));

        var error = Assert.Throws<IOException>(() => Call("InstallTemplate", folder));

        Assert.StartsWith("ปิด Word แล้วลองติดตั้งอีกครั้ง", error.Message);
        // The directory does not count as a file, so an empty result shows that no temporary file
        // remains.
        Assert.Empty(Directory.GetFiles(folder));
    }
}
