/*
 * Installs RDownload from a zip carried as the manifest resource "payload.zip". Main picks a mode
 * from its arguments: no arguments shows a folder dialog, "--quiet" installs into the default
 * per-user folder, and "--update <pid>" reinstalls beside a running copy whose marker file
 * confirms its home. In every mode the payload is extracted into a staging folder inside home and
 * checked for required files. A marker is then written, the tree is moved into a uniquely named
 * app folder, and the Start-menu shortcut is pointed at it. Failures become exit code 1, reported
 * on stderr or in a message box.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
 
internal static class WindowsSetup
{
    static string LongPath(string path)
    {
        // Adds the \\?\ prefix so Windows file APIs accept paths longer than MAX_PATH, e.g. C:\a
        // becomes \\?\C:\a and \\srv\share\a becomes \\?\UNC\srv\share\a; the input must already
        // be a full path.
        return path.StartsWith(@"\\") ? @"\\?\UNC\" + path.Substring(2) : @"\\?\" + path;
    }

    static string UserFolder(string variable)
    {
        string value = Environment.GetEnvironmentVariable(variable);
        // Rejects unset or relative values so later Path.Combine results never resolve against the
        // current directory.
        if (string.IsNullOrEmpty(value) || !Path.IsPathRooted(value)) throw new IOException("无法定位用户目录。");
        return Path.GetFullPath(value);
    }

    static string ChooseDirectory(string initial)
    {
        Application.EnableVisualStyles();
        using (var dialog = new Form { Text = "安装 RDownload", FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterScreen, MinimizeBox = false, MaximizeBox = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(12) })
        using (var folders = new FolderBrowserDialog { Description = "选择 RDownload 的安装目录" })
        {
            var layout = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, RowCount = 3 };
            var label = new Label { Text = "安装目录", AutoSize = true };
            var location = new TextBox { Text = initial, Width = 360, AccessibleName = label.Text };
            var browse = new Button { Text = "浏览…", AutoSize = true };
            // The picker starts at the typed path only if that folder exists; a confirmed pick
            // replaces the text.
            browse.Click += (_, __) => { if (Directory.Exists(location.Text)) folders.SelectedPath = location.Text; if (folders.ShowDialog(dialog) == DialogResult.OK) location.Text = folders.SelectedPath; };
            var ok = new Button { Text = "安装", DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel };
            var buttons = new FlowLayoutPanel { AutoSize = true, Anchor = AnchorStyles.Right }; buttons.Controls.Add(ok); buttons.Controls.Add(cancel);
            layout.Controls.Add(label, 0, 0); layout.Controls.Add(location, 0, 1); layout.Controls.Add(browse, 1, 1); layout.Controls.Add(buttons, 0, 2); layout.SetColumnSpan(buttons, 2);
            dialog.Controls.Add(layout); dialog.AcceptButton = ok; dialog.CancelButton = cancel;
            // Returns the trimmed text on Install and null on Cancel, which Main turns into exit
            // code 0; validation happens in InstallDirectory.
            return dialog.ShowDialog() == DialogResult.OK ? location.Text.Trim() : null;
        }
    }

    static string InstallDirectory(string selected)
    {
        string root = Path.GetPathRoot(selected);
        // A root shorter than three characters means a relative or drive-relative path such as
        // "foo" (""), "C:foo" ("C:") or "\foo" ("\"); device-namespace paths are refused as well.
        if (string.IsNullOrEmpty(root) || root.Length < 3 || selected.StartsWith(@"\\?\") || selected.StartsWith(@"\\.\")) throw new IOException("请选择完整的安装目录。");
        string full = Path.GetFullPath(selected).TrimEnd(Path.DirectorySeparatorChar);
        // Both sides lose their trailing separator, so "D:\" becomes "D:" on each side and a bare
        // drive root is refused.
        if (string.Equals(full, root.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)) throw new IOException("请选择驱动器中的安装文件夹。");
        return full;
    }

    static string UpdateDirectory(Process old, string defaultHome)
    {
        // Expects the old exe at home\<version folder>\RDownload.exe, so home is two levels above
        // the exe.
        string exe = old.MainModule.FileName, version = Path.GetDirectoryName(exe), home = Path.GetDirectoryName(version), marker = Path.Combine(version, ".rdownload-installed");
        string recorded = Path.GetFileName(exe).Equals("RDownload.exe", StringComparison.OrdinalIgnoreCase) && home != null && File.Exists(marker) ? File.ReadAllText(marker) : null;
        // The marker must name its own folder exactly, as Main writes it, or be the literal "1"
        // when home is the default per-user folder.
        if (recorded != null && (string.Equals(recorded, version, StringComparison.OrdinalIgnoreCase) || (recorded == "1" && string.Equals(home, defaultHome, StringComparison.OrdinalIgnoreCase)))) return home;
        throw new IOException("无法确认原版的安装目录。");
    }

    static string Extract(string stage)
    {
        // The trailing separator keeps a sibling such as "<stage>x" from passing the prefix check
        // below.
        string boundary = Path.GetFullPath(stage) + Path.DirectorySeparatorChar;
        using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
        using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read))
        {
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                string name = entry.FullName;
                // Entries must lie under "RDownload/" and use only forward slashes, with no drive
                // colon.
                if (!name.StartsWith("RDownload/", StringComparison.Ordinal) || name.Contains(":") || name.Contains("\\")) throw new InvalidDataException("安装包的目录无效。");
                string destination = Path.GetFullPath(Path.Combine(stage, name));
                // GetFullPath has already resolved any ".." segments, so this confirms the entry
                // really lands inside the stage.
                if (!destination.StartsWith(boundary, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("安装路径无效。");
                // Zip directory entries end with "/" and carry no data.
                if (name.EndsWith("/"))
                {
                    Directory.CreateDirectory(LongPath(destination));
                    continue;
                }
                Directory.CreateDirectory(LongPath(Path.GetDirectoryName(destination)));
                using (Stream input = entry.Open())
                using (FileStream output = new FileStream(LongPath(destination), FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    input.CopyTo(output);
            }
        }
        string root = Path.Combine(stage, "RDownload");
        string[] required = new string[] { "RDownload.exe", @"runtime\node.exe", @"apps\web\dist\index.html", @"apps\web\release-plugins.mjs", @"apps\web\desktop-service.mjs" };
        // Any missing key file aborts the install before anything is moved into place.
        foreach (string path in required) if (!File.Exists(Path.Combine(root, path))) throw new InvalidDataException("安装包缺少程序文件。");
        return root;
    }

    static void Shortcut(string target)
    {
        string directory = Path.Combine(UserFolder("APPDATA"), @"Microsoft\Windows\Start Menu\Programs");
        Directory.CreateDirectory(directory);
        string link = Path.Combine(directory, "RDownload.lnk");
        // Saving under a unique temporary name and then swapping it in replaces an existing
        // RDownload.lnk in one step.
        string temporary = Path.Combine(directory, "RDownload-" + Guid.NewGuid().ToString("N") + ".lnk");
        // Uses the WScript.Shell COM object through late binding to create the .lnk file.
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true));
        dynamic shortcut = shell.CreateShortcut(temporary);
        shortcut.TargetPath = target;
        shortcut.WorkingDirectory = Path.GetDirectoryName(target);
        shortcut.IconLocation = target + ",0";
        shortcut.Save();
        if (File.Exists(link)) File.Replace(temporary, link, null); else File.Move(temporary, link);
    }

    [STAThread]
    static int Main(string[] args)
    {
        // These switches enable long-path handling on .NET Framework; they are set first because
        // path APIs read them on first use.
        AppContext.SetSwitch("Switch.System.IO.UseLegacyPathHandling", false);
        AppContext.SetSwitch("Switch.System.IO.BlockLongPaths", false);
        // Only the exact forms "--update <pid>" and "--quiet" count as modes.
        bool update = args.Length == 2 && args[0] == "--update", quiet = args.Length == 1 && args[0] == "--quiet";
        try
        {
            if (!update && !quiet && args.Length != 0) throw new ArgumentException("安装参数无效。");
            // In update mode args[1] must be the old process id; a bad number or a missing process
            // throws and ends with code 1.
            using (Process old = update ? Process.GetProcessById(int.Parse(args[1])) : null)
            {
                string defaultHome = Path.Combine(UserFolder("LOCALAPPDATA"), @"Programs\RDownload");
                string home = update ? UpdateDirectory(old, defaultHome) : defaultHome;
                if (!update && !quiet)
                {
                    EventWaitHandle running;
                    // The named event exists while RDownload runs, so an interactive install
                    // refuses to continue.
                    if (EventWaitHandle.TryOpenExisting("Local\\ReVideoDownloader.Show.v1", out running))
                    {
                        running.Dispose();
                        throw new IOException("请先等待下载和素材库操作结束，从托盘完全退出 RDownload，再运行安装程序。");
                    }
                    string selected = ChooseDirectory(home);
                    if (selected == null) return 0;
                    home = InstallDirectory(selected);
                }
                Directory.CreateDirectory(home);
                // Staging sits inside home so the later Directory.Move stays on one volume.
                string stage = Path.Combine(home, ".install-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(stage);
                // The version and a GUID make every install a fresh folder, e.g. version 1.2.3
                // gives app-1.2.3-<32 hex digits>, so files of the running copy are never
                // overwritten.
                string destination = Path.Combine(home, "app-" + Assembly.GetExecutingAssembly().GetName().Version.ToString(3) + "-" + Guid.NewGuid().ToString("N"));
                try
                {
                    string source = Extract(stage);
                    // The marker stores the final folder path before the move; UpdateDirectory
                    // later compares it with the folder it sits in.
                    File.WriteAllText(Path.Combine(source, ".rdownload-installed"), destination);
                    Directory.Move(source, destination);
                }
                finally { if (Directory.Exists(stage)) Directory.Delete(LongPath(stage), true); }
                string shortcutTarget = Path.Combine(destination, "RDownload.exe");
                Shortcut(shortcutTarget);
                // Quiet mode ends after the shortcut without launching anything.
                if (quiet) return 0;
                if (update)
                {
                    // Signals on stdout that the new build is ready, then waits up to 120 seconds
                    // for the old process to exit before launching.
                    Console.WriteLine("RE_SETUP_READY");
                    Console.Out.Flush();
                    if (!old.WaitForExit(120000)) throw new IOException("旧版尚未退出，请稍后从开始菜单启动新版。");
                }
                Process.Start(new ProcessStartInfo(shortcutTarget) { WorkingDirectory = destination });
            }
            return 0;
        }
        catch (Exception error)
        {
            // Non-interactive modes write the message to stderr instead of showing a dialog.
            if (update || quiet) Console.Error.WriteLine(error.Message);
            else MessageBox.Show(error.Message, "RDownload 安装失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
}
