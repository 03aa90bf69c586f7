/*
 * Runs the built setup program as a child Mono process and checks what it leaves on disk. Each
 * test gets a fresh temporary folder, which is the working directory and the root of LOCALAPPDATA
 * and APPDATA. Start launches setup, Finish reads its output and waits for the exit code and error
 * text, and Run does both for runs that need no input. Update tests first start a copied native
 * sleep program with a marker file, pass its process id to setup, and kill it afterwards. Dialog
 * tests find windows with xdotool and send keys while setup runs, then call Finish.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

// Each test runs the built RDownload.Setup.exe under Mono as a user does, with its own LOCALAPPDATA and
// APPDATA. On Mono an install stops at the shortcut step (no COM), after the version folder is in place.
public class SetupTests
{
    static readonly string[] Required = { "RDownload.exe", "runtime/node.exe", "apps/web/dist/index.html", "apps/web/release-plugins.mjs", "apps/web/desktop-service.mjs" };
    /// <summary>
    /// The pattern only matches the end of a path, so a folder such as ".../app-1.2.3-" followed by
    /// 32 lowercase hex digits passes.
    /// </summary>
    const string Unconfirmed = "无法确认原版的安装目录。", VersionFolder = @"/app-\d+\.\d+\.\d+-[0-9a-f]{32}$";

    static string NewUser() => Directory.CreateTempSubdirectory("rdownload-setup-").FullName;

    static string DefaultHome(string user) => Path.Combine(user, "local", "Programs", "RDownload");

    /// <summary>
    /// Leaves out the app-old folder that the update tests create, and gives an empty array when
    /// setup never created the home folder, so Assert.Empty still holds.
    /// </summary>
    static string[] Versions(string home) => Directory.Exists(home) ? Directory.GetDirectories(home).Where(d => Path.GetFileName(d) != "app-old").ToArray() : new string[0];

    static Process Start(string user, params string[] args)
    {
        // Both streams are redirected, so Finish must read both; otherwise a full pipe could block
        // the child.
        var info = new ProcessStartInfo("mono") { WorkingDirectory = user, RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "RDownload.Setup.exe"));
        foreach (string arg in args) info.ArgumentList.Add(arg);
        info.Environment["MONO_IOMAP"] = "all";
        info.Environment["LOCALAPPDATA"] = Path.Combine(user, "local");
        info.Environment["APPDATA"] = Path.Combine(user, "roaming");
        return Process.Start(info);
    }

    static (int Code, string Error) Finish(Process setup)
    {
        // Reading starts before the wait so that output is consumed while setup runs; the error
        // text is only read from Result once setup has exited.
        var error = setup.StandardError.ReadToEndAsync();
        setup.StandardOutput.ReadToEndAsync();
        if (!setup.WaitForExit(60000)) { setup.Kill(); throw new TimeoutException("setup did not exit"); }
        return (setup.ExitCode, error.Result);
    }

    static (int Code, string Error) Run(string user, params string[] args)
    {
        using (Process setup = Start(user, args)) return Finish(setup);
    }

    // The old version: a native program named like the app, in its own folder with a marker.
    static Process OldVersion(string folder, string marker, string name = "RDownload.exe")
    {
        Directory.CreateDirectory(folder);
        // The copied sleep is started with "60", so it runs for about a minute under the app's
        // name, long enough for setup to inspect it by process id.
        File.Copy("/bin/sleep", Path.Combine(folder, name));
        File.WriteAllText(Path.Combine(folder, ".rdownload-installed"), marker);
        return Process.Start(Path.Combine(folder, name), "60");
    }

    static string Xdo(params string[] args)
    {
        var info = new ProcessStartInfo("xdotool") { RedirectStandardOutput = true };
        foreach (string arg in args) info.ArgumentList.Add(arg);
        using (Process xdo = Process.Start(info))
        {
            var output = xdo.StandardOutput.ReadToEndAsync();
            if (!xdo.WaitForExit(30000)) { xdo.Kill(); throw new TimeoutException("no window"); }
            return output.Result.Trim();
        }
    }

    // Waits for a visible window with this exact title, then gives it the keys.
    static void Keys(string title, params string[] keys)
    {
        for (int tries = 0; ; tries++)
        {
            // search --sync waits for any visible window whose name contains RDownload; the
            // exact-title check then picks one, because both the setup and failure titles contain
            // that text.
            string window = Xdo("search", "--sync", "--onlyvisible", "--name", "RDownload").Split('\n').FirstOrDefault(id => Xdo("getwindowname", id) == title);
            // xdotool runs the given keys as a chained command after the focus completes.
            if (window != null) { Xdo(new[] { "windowfocus", "--sync", window }.Concat(keys).ToArray()); return; }
            // Gives up after 50 tries, about ten seconds of sleeps plus the xdotool calls.
            Assert.True(tries < 50, "no window titled " + title);
            Thread.Sleep(200);
        }
    }

    [Fact]
    public void QuietInstallsCompleteVersionFolder()
    {
        string user = NewUser();
        Run(user, "--quiet");
        string version = Assert.Single(Directory.GetDirectories(DefaultHome(user)));
        Assert.Matches(VersionFolder, version);
        foreach (string file in Required) Assert.True(File.Exists(Path.Combine(version, file)), file);
        // Setup must record the folder's own path as the marker; backslashes become slashes before
        // the paths are compared.
        Assert.Equal(version, File.ReadAllText(Path.Combine(version, ".rdownload-installed")).Replace('\\', '/'));
    }

    [Fact]
    public void UpdateInstallsBesideRunningVersion()
    {
        string user = NewUser(), home = Path.Combine(user, "home"), folder = Path.Combine(home, "app-old");
        using (Process old = OldVersion(folder, folder))
        {
            Run(user, "--update", old.Id.ToString());
            old.Kill();
        }
        string version = Assert.Single(Versions(home));
        Assert.Matches(VersionFolder, version);
        Assert.True(File.Exists(Path.Combine(version, "RDownload.exe")));
    }

    [Fact]
    public void UpdateRefusesUnconfirmedOldVersion()
    {
        // Three refusals are tested: a marker that names another folder, a marker that is not a
        // path, and a running program named sleep instead of RDownload.exe.
        foreach (var (marker, name) in new[] { ("app-other", "RDownload.exe"), ("1", "RDownload.exe"), ("app-old", "sleep") })
        {
            string user = NewUser(), home = Path.Combine(user, "home"), folder = Path.Combine(home, "app-old");
            using (Process old = OldVersion(folder, marker == "1" ? marker : Path.Combine(home, marker), name))
            {
                var (code, error) = Run(user, "--update", old.Id.ToString());
                old.Kill();
                Assert.Equal((1, Unconfirmed), (code, error.Trim()));
            }
            Assert.Empty(Versions(home));
        }
        string other = NewUser();
        // A process id that is not a number must fail before anything is created under
        // LOCALAPPDATA.
        var (badCode, badError) = Run(other, "--update", "abc");
        Assert.Equal(1, badCode);
        Assert.NotEmpty(badError.Trim());
        Assert.False(Directory.Exists(Path.Combine(other, "local")));
    }

    [Fact]
    public void DialogCancelsAndRefusesRelativeDirectory()
    {
        string user = NewUser();
        using (Process setup = Start(user))
        {
            Keys("安装 RDownload", "key", "Escape");
            Assert.Equal(0, Finish(setup).Code);
        }
        using (Process setup = Start(user))
        {
            // The text goes to whichever control has focus in the setup window, giving a relative
            // directory that setup must refuse.
            Keys("安装 RDownload", "type", "relative");
            Keys("安装 RDownload", "key", "Return");
            Keys("RDownload 安装失败", "key", "Return");
            Assert.Equal(1, Finish(setup).Code);
        }
        // Neither the cancelled run nor the failed run may create any file or folder in the user
        // folder.
        Assert.Empty(Directory.GetFileSystemEntries(user));
    }
}
