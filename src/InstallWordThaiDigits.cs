/*
 * Installs a macro-enabled Word template, embedded in the assembly as a manifest resource, into
 * Word's startup folder for the current user. Main finds Word's major version, then the startup
 * folder for that version, then writes the template there. The result is shown in a message box
 * and returned as exit code 0 or 1, and any exception becomes a failure message that includes its
 * Message text.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;

static class InstallWordThaiDigits
{
    const string Title = "ตัวแปลงเลขสำหรับ Word";

    [STAThread]
    static int Main()
    {
        try
        {
            // A null result means no Word of major version 15 or later was found, so setup stops
            // with exit code 1.
            string version = FindWordMajorVersion();
            if (version == null)
            {
                MessageBox.Show("ต้องติดตั้ง Microsoft Word 2013 หรือใหม่กว่าสำหรับ Windows ก่อน", Title, MessageBoxButtons.OK, MessageBoxIcon.Stop);
                return 1;
            }

            InstallTemplate(FindStartupFolder(version));
            MessageBox.Show("ติดตั้งมาโครเรียบร้อยแล้ว\n\nเปิด Word แล้วใช้ปุ่มแปลงเลขบนแท็บหน้าแรก (Home)\nหากเปิด Word อยู่ ให้บันทึกงานและเปิด Word ใหม่", Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 0;
        }
        catch (Exception error)
        {
            MessageBox.Show("ติดตั้งไม่สำเร็จ\n\n" + error.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Stop);
            return 1;
        }
    }

    static string FindWordMajorVersion()
    {
        // For example, a CurVer value of "Word.Application.16" yields "16.0". A suffix that
        // doesn't parse, or a version below 15, falls through to the executable check.
        var progId = Registry.GetValue(@"HKEY_CLASSES_ROOT\Word.Application\CurVer", "", "") as string;
        int version;
        if (progId != null
            && progId.StartsWith("Word.Application.", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(progId.Substring("Word.Application.".Length), out version)
            && version >= 15)
            return version + ".0";

        // The App Paths value may be quoted, so quotes are trimmed before the existence check and
        // the version read.
        var executable = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\WINWORD.EXE", "", "") as string;
        if (string.IsNullOrWhiteSpace(executable) || !File.Exists(executable.Trim('"')))
            return null;

        version = System.Diagnostics.FileVersionInfo.GetVersionInfo(executable.Trim('"')).FileMajorPart;
        return version >= 15 ? version + ".0" : null;
    }

    static string FindStartupFolder(string version)
    {
        // The policy key is listed first, so its STARTUP-PATH takes precedence over the user's own
        // option.
        var policyPath = @"HKEY_CURRENT_USER\Software\Policies\Microsoft\Office\" + version + @"\Word\Options";
        var userPath = @"HKEY_CURRENT_USER\Software\Microsoft\Office\" + version + @"\Word\Options";
        foreach (var key in new[] { policyPath, userPath })
        {
            var startupPath = Registry.GetValue(key, "STARTUP-PATH", "") as string;
            if (string.IsNullOrWhiteSpace(startupPath))
                continue;

            // Whitespace and quotes are stripped and environment variables expanded. A value that
            // is still relative is skipped and the next key is tried.
            var folder = Environment.ExpandEnvironmentVariables(startupPath.Trim().Trim('"'));
            if (Path.IsPathRooted(folder))
                return folder;
        }

        // Neither key gave a rooted path, so the per-user startup folder under roaming AppData is
        // used.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Word", "STARTUP");
    }

    static void InstallTemplate(string folder)
    {
        byte[] template;
        // The embedded template is held in memory so it can be compared byte for byte and written
        // in a single call.
        using (var source = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("WordThaiDigitConverter.dotm"))
        using (var copy = new MemoryStream())
        {
            if (source == null)
                throw new InvalidDataException("ไม่พบเทมเพลตมาโครในตัวติดตั้ง");
            source.CopyTo(copy);
            template = copy.ToArray();
        }

        Directory.CreateDirectory(folder);
        var destination = Path.Combine(folder, "WordThaiDigitConverter.dotm");
        var current = File.Exists(destination) ? File.ReadAllBytes(destination) : null;

        if (current != null)
        {
            // An identical installed copy means there is nothing to do.
            if (current.SequenceEqual(template))
                return;

            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                // A different file with the same name is overwritten only if its SHA-256, as
                // uppercase hex without dashes, matches one of the three listed hashes. Any other
                // content aborts the install.
                var currentHash = BitConverter.ToString(sha.ComputeHash(current)).Replace("-", "");
                const string version10Hash = "CBFC95065A503A238832F3FA22DDE58D40EDBA7CF2314CA602F00BF14C177231";
                const string version11Hash = "C2C6EF9C543B3B88E8B7B884CEB702F3B5F44F9A84C8C6DB4C44E4805FDC1585";
                const string version12Hash = "A48660BA3D518B07E003FA4B1B2143565B4EB66E6CBFFB4D7530C4203921B5F2";
                if (currentHash != version10Hash && currentHash != version11Hash && currentHash != version12Hash)
                    throw new IOException("พบเทมเพลตชื่อเดียวกันในโฟลเดอร์ Startup ของ Word\n" + destination);
            }
        }

        // Writing to a uniquely named file in the same folder first means the destination is
        // swapped only after the full content exists.
        var temporary = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            File.WriteAllBytes(temporary, template);
            try
            {
                // File.Replace needs an existing destination, so a fresh install uses Move.
                if (current == null)
                    File.Move(temporary, destination);
                else
                    File.Replace(temporary, destination, null);
            }
            catch (IOException)
            {
                // An IOException, for example when the file is locked, is tolerated only if the
                // destination already holds exactly the new bytes.
                if (!File.Exists(destination) || !File.ReadAllBytes(destination).SequenceEqual(template))
                    throw new IOException("ปิด Word แล้วลองติดตั้งอีกครั้ง\n" + destination);
            }
        }
        finally
        {
            // Removes the temporary file when the move or replace didn't consume it.
            if (File.Exists(temporary))
                File.Delete(temporary);
        }
    }
}
