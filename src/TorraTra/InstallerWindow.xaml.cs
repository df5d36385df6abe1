/*
 * Installs and uninstalls a desktop application from one wizard window, with command-line flags
 * choosing the mode. Button handlers switch screens on the UI thread and hand the work to a
 * background task. On install, that task checks for the WebView2 runtime, stops running copies,
 * extracts the packaged zip, creates shortcuts, copies this executable in as Uninstall.exe and
 * registers it per user. That copy later runs with --uninstall, reads the install folder back from
 * the registry and deletes only the files named in the list written during extraction.
 * _installPath is shared by every step, so it must be settled before the background work starts.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace TorraTra
{
    public partial class InstallerWindow : Window
    {
        /// <summary>
        /// Set by CheckArguments; InitializeWizard and FinishButton_Click branch on it.
        /// </summary>
        private bool _isUninstallMode = false;
        private bool _isAutoInstallMode = false;
        /// <summary>
        /// Read and written from both the UI thread and the background task; the worker only runs
        /// after the UI thread has finished setting it.
        /// </summary>
        private string _installPath = "";
        /// <summary>
        /// Used both for the default path and to make sure a browsed folder ends in this name.
        /// </summary>
        private readonly string _defaultFolderName = "AldeLix";
        /// <summary>
        /// Written beside the installed files during extraction and read back at uninstall time, so
        /// both sides must use the same name.
        /// </summary>
        private const string InstalledFilesListName = "installed-files.txt";
        private static readonly Uri WebView2BootstrapperUri = new Uri("https://go.microsoft.com/fwlink/p/?LinkId=2124703");

        public InstallerWindow()
        {
            InitializeComponent();
            
            // Parse command-line arguments
            CheckArguments();
            // Must follow CheckArguments, because it reads the mode flags to pick the first
            // screen.
            InitializeWizard();
        }

        private void CheckArguments()
        {
            var args = Environment.GetCommandLineArgs();
            // The first argument is the executable path itself, which never equals either flag.
            foreach (var arg in args)
            {
                if (arg.Equals("--uninstall", StringComparison.OrdinalIgnoreCase))
                {
                    _isUninstallMode = true;
                    // Stops scanning, so an --auto-install that comes after --uninstall is not
                    // seen, while one that comes before it still sets its flag.
                    break;
                }
                if (arg.Equals("--auto-install", StringComparison.OrdinalIgnoreCase))
                {
                    _isAutoInstallMode = true;
                }
            }
        }

        private void InitializeWizard()
        {
            string appDataDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Default target is a per-user folder under local application data, e.g.
            // "...\AppData\Local\Programs\AldeLix", so no machine-wide path is involved.
            _installPath = System.IO.Path.Combine(appDataDir, "Programs", _defaultFolderName);
            InstallPathTxt.Text = _installPath;

            if (_isUninstallMode)
            {
                // Switch to Uninstallation Screens
                WelcomeScreen.Visibility = Visibility.Collapsed;
                UninstallConfirmScreen.Visibility = Visibility.Visible;
                
                TitleBarText.Text = "AldeLix Uninstaller";
                this.Title = "AldeLix Uninstaller";
            }

            if (_isAutoInstallMode)
            {
                // Automatically start the installation flow in background
                this.Loaded += async (s, e) => 
                {
                    await Task.Delay(500); // Small delay for UI rendering
                    // Calls the same handler as the Install button, so the path comes from the
                    // default text box value.
                    InstallButton_Click(this, new RoutedEventArgs());
                };
            }
        }

        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Select Installation Folder",
                SelectedPath = _installPath,
                ShowNewFolderButton = true
            };

            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                _installPath = dialog.SelectedPath;
                // If user selects a folder, guide them to installation directory
                if (!System.IO.Path.GetFileName(_installPath).Equals(_defaultFolderName, StringComparison.OrdinalIgnoreCase))
                {
                    _installPath = System.IO.Path.Combine(_installPath, _defaultFolderName);
                }
                InstallPathTxt.Text = _installPath;
            }
        }

        private async void InstallButton_Click(object sender, RoutedEventArgs e)
        {
            // The text box wins over any earlier Browse result, so a path typed by hand is
            // honoured.
            _installPath = InstallPathTxt.Text.Trim();
            if (string.IsNullOrEmpty(_installPath))
            {
                MessageBox.Show("Please specify a valid installation path.", "Invalid Path", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Show installation progress
            WelcomeScreen.Visibility = Visibility.Collapsed;
            InstallingScreen.Visibility = Visibility.Visible;
            // The worker's first UpdateProgress sets the bar to 5, so it briefly drops back from
            // this 10.
            InstallProgressBar.Value = 10;

            try
            {
                // The install runs off the UI thread; any exception it throws resurfaces at this
                // await and lands in the catch below.
                await Task.Run(() => PerformInstallation());

                InstallingScreen.Visibility = Visibility.Collapsed;
                CompleteScreen.Visibility = Visibility.Visible;

                if (_isAutoInstallMode)
                {
                    // Automatically finish and launch
                    FinishButton_Click(this, new RoutedEventArgs());
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Installation failed: {ex.Message}", "Installation Error", MessageBoxButton.OK, MessageBoxImage.Error);
                // Returns to the welcome screen so the user can change the path and try again.
                WelcomeScreen.Visibility = Visibility.Visible;
                InstallingScreen.Visibility = Visibility.Collapsed;
            }
        }

        private static bool IsWebView2RuntimeInstalled()
        {
            try
            {
                // Both the native and the 32-bit registry views are checked, and each under the
                // machine hive and then the user hive, giving up to four lookups.
                string[] clientSubKeys = {
                    @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3C4BEC5-1343-42E0-AD7A-5090E7D905A5}",
                    @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3C4BEC5-1343-42E0-AD7A-5090E7D905A5}"
                };

                foreach (var subKey in clientSubKeys)
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(subKey))
                    {
                        if (key is not null)
                        {
                            string installedVersion = key.GetValue("pv") as string;
                            if (!string.IsNullOrEmpty(installedVersion) && installedVersion != "0.0.0.0")
                                return true;
                        }
                    }

                    using (RegistryKey userKey = Registry.CurrentUser.OpenSubKey(subKey))
                    {
                        if (userKey is not null)
                        {
                            string installedVersion = userKey.GetValue("pv") as string;
                            if (!string.IsNullOrEmpty(installedVersion) && installedVersion != "0.0.0.0")
                                return true;
                        }
                    }
                }

                return false;
            }
            catch
            {
                // Any registry error is treated as not installed, which leads to a download
                // attempt rather than a failed install.
                return false;
            }
        }

        private void EnsureWebView2Runtime()
        {
            if (IsWebView2RuntimeInstalled())
            {
                return;
            }

            UpdateProgress("Downloading required component (Microsoft Edge WebView2 Runtime)...", 12);
            try
            {
                // A fresh GUID in the name keeps parallel or leftover downloads from colliding.
                string tempSetup = Path.Combine(Path.GetTempPath(), $"MicrosoftEdgeWebview2Setup_{Guid.NewGuid():N}.exe");
                using (var httpClient = new System.Net.Http.HttpClient())
                {
                    httpClient.Timeout = TimeSpan.FromMinutes(3);
                    // Blocks this worker thread for up to the 3-minute timeout; this is acceptable
                    // only because PerformInstallation runs inside Task.Run.
                    var data = httpClient.GetByteArrayAsync(WebView2BootstrapperUri).GetAwaiter().GetResult();
                    File.WriteAllBytes(tempSetup, data);
                }

                UpdateProgress("Installing required component (Microsoft Edge WebView2 Runtime)...", 16);
                using (var setup = Process.Start(new ProcessStartInfo
                {
                    FileName = tempSetup,
                    Arguments = "/silent /install",
                    UseShellExecute = false,
                    CreateNoWindow = true
                }))
                {
                    // If the setup is still running after 2 minutes the wait just ends, and the
                    // delete below may then fail and be ignored.
                    setup?.WaitForExit(120000); // Max 2 minutes for the runtime setup

                    try { File.Delete(tempSetup); } catch { }
                }
            }
            catch (Exception)
            {
                // If the runtime bootstrap fails, continue installing anyway
            }
        }

        /// <summary>
        /// Runs on a background thread, so every UI access goes through Dispatcher. The progress
        /// values run 5, 12, 16, 10, 20, 40, 70, 90, 100, with the middle two set only when the
        /// runtime is downloaded.
        /// </summary>
        private void PerformInstallation()
        {
            UpdateProgress("Checking required components...", 5);
            EnsureWebView2Runtime();

            UpdateProgress("Stopping running application instances...", 10);
            // Stopping running copies before extraction frees files that would otherwise be locked
            // when they are overwritten.
            KillRunningProcesses();

            UpdateProgress("Creating directories...", 20);
            if (!Directory.Exists(_installPath))
            {
                Directory.CreateDirectory(_installPath);
            }

            UpdateProgress("Extracting application package files...", 40);
            ExtractEmbeddedFiles();

            UpdateProgress("Creating desktop and start menu shortcuts...", 70);
            
            // Get checkbox states on UI thread
            bool createDesktopShortcut = false;
            bool createStartMenuShortcut = false;
            // WPF controls can only be read on their owning thread, so the checkbox states are
            // copied out through a blocking Invoke.
            Dispatcher.Invoke(() => 
            {
                createDesktopShortcut = DesktopShortcutCheck.IsChecked == true;
                createStartMenuShortcut = StartMenuShortcutCheck.IsChecked == true;
            });

            string exePath = System.IO.Path.Combine(_installPath, "AldeLix.exe");
            if (createDesktopShortcut)
            {
                string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                string shortcutPath = System.IO.Path.Combine(desktopPath, "AldeLix.lnk");
                CreateShortcut(shortcutPath, exePath, "Stream Live TV, Movies, and TV Series");
            }

            if (createStartMenuShortcut)
            {
                string startMenuPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs");
                string shortcutPath = System.IO.Path.Combine(startMenuPath, "AldeLix.lnk");
                CreateShortcut(shortcutPath, exePath, "Stream Live TV, Movies, and TV Series");
            }

            UpdateProgress("Registering uninstaller...", 90);
            // Self-copy installer as Uninstall.exe
            string currentExePath = Environment.ProcessPath;
            string uninstallExePath = System.IO.Path.Combine(_installPath, "Uninstall.exe");
            // Overwrites any earlier Uninstall.exe, so an update keeps the uninstaller current.
            // The registry entry below points at this copy.
            File.Copy(currentExePath, uninstallExePath, true);

            RegisterInAddRemovePrograms(uninstallExePath);
            UpdateProgress("Installation completed successfully!", 100);
        }

        private void ExtractEmbeddedFiles()
        {
            // Get compressed resource zip file or root payload
            var assembly = Assembly.GetExecutingAssembly();
            const string resourceName = "TorraTra.app_files.zip";
            
            // The embedded resource is tried first. A zip named app_files.zip beside the
            // executable is used only when the resource is absent.
            using (var stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream is null)
                {
                    // Fallback backup path lookup in root directory
                    string currentDir = AppDomain.CurrentDomain.BaseDirectory;
                    string rootZip = System.IO.Path.Combine(currentDir, "app_files.zip");
                    if (File.Exists(rootZip))
                    {
                        ExtractZipWithRetries(rootZip, _installPath);
                        return;
                    }

                    // This exception reaches InstallButton_Click, which shows the message and
                    // returns to the welcome screen.
                    throw new FileNotFoundException("Embedded application resource 'app_files.zip' was not found. Please run the build script.");
                }

                // Extract from resource stream
                string tempZip = System.IO.Path.Combine(Path.GetTempPath(), $"MelreVan_{Guid.NewGuid():N}.zip");
                // The resource is copied to a temporary file because ExtractZipWithRetries takes a
                // path, not a stream.
                using (var fileStream = File.Create(tempZip))
                {
                    stream.CopyTo(fileStream);
                }

                try
                {
                    ExtractZipWithRetries(tempZip, _installPath);
                }
                finally
                {
                    // The finally block removes the temporary zip whether or not extraction
                    // succeeded.
                    if (File.Exists(tempZip))
                    {
                        File.Delete(tempZip);
                    }
                }
            }
        }

        private void CreateShortcut(string shortcutPath, string targetPath, string description)
        {
            try
            {
                // Use WScript.Shell via Dynamic COM Activation to avoid static reference compilation requirements
                Type? shellType = Type.GetTypeFromProgID("WScript.Shell");
                if (shellType is null) return;

                dynamic? shell = Activator.CreateInstance(shellType);

                dynamic shortcut = shell.CreateShortcut(shortcutPath);
                shortcut.TargetPath = targetPath;
                shortcut.WorkingDirectory = System.IO.Path.GetDirectoryName(targetPath);
                shortcut.Description = description;
                // ",0" selects the first icon resource inside the target executable.
                shortcut.IconLocation = targetPath + ",0";
                shortcut.Save();
            }
            catch (Exception)
            {
                // Shortcut creation failed, continue anyway
            }
        }

        private void RegisterInAddRemovePrograms(string uninstallExePath)
        {
            try
            {
                string uninstallKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\AldeLix";
                // Writes under the current user's hive, so no elevation is needed. CreateSubKey
                // opens the key if it already exists, so a reinstall just overwrites the values.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(uninstallKeyPath))
                {
                    key.SetValue("DisplayName", "AldeLix");
                    key.SetValue("DisplayVersion", "1.1.7");
                    key.SetValue("Publisher", "AldeLix Team");
                    key.SetValue("DisplayIcon", System.IO.Path.Combine(_installPath, "AldeLix.exe"));
                    key.SetValue("InstallLocation", _installPath);
                    // The quoted path plus --uninstall is what starts this same program in
                    // uninstall mode through CheckArguments.
                    key.SetValue("UninstallString", $"\"{uninstallExePath}\" --uninstall");
                    // Tells the Windows programs list to offer removal only, with no modify or
                    // repair.
                    key.SetValue("NoModify", 1);
                    key.SetValue("NoRepair", 1);
                }
            }
            catch (Exception)
            {
                // Registry registration failed, continue anyway
            }
        }

        private async void UninstallConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            UninstallConfirmScreen.Visibility = Visibility.Collapsed;
            UninstallingScreen.Visibility = Visibility.Visible;
            UninstallProgressBar.Value = 10;

            try
            {
                // Exceptions only reach here from the worker itself, since most of its steps
                // swallow their own errors.
                await Task.Run(() => PerformUninstallation());
                
                UninstallingScreen.Visibility = Visibility.Collapsed;
                UninstallCompleteScreen.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Uninstallation failed: {ex.Message}", "Uninstallation Error", MessageBoxButton.OK, MessageBoxImage.Error);
                Close();
            }
        }

        private void PerformUninstallation()
        {
            // Must run first: the node-process filter in KillRunningProcesses and the file
            // deletion both depend on _installPath.
            ResolveInstallPathFromRegistry();

            UpdateUninstallProgress("Stopping running application instances...", 20);
            KillRunningProcesses();

            UpdateUninstallProgress("Removing shortcuts...", 40);
            RemoveShortcuts();

            UpdateUninstallProgress("Removing registry uninstaller registration...", 60);
            RemoveRegistryKeys();

            UpdateUninstallProgress("Removing files...", 85);
            DeleteApplicationFiles();

            UpdateUninstallProgress("Uninstallation complete!", 100);
        }

        /// <summary>
        /// If the key is missing or its folder no longer exists, _installPath keeps the default set
        /// by InitializeWizard. The folder of the running executable is used only when the registry
        /// read throws.
        /// </summary>
        private void ResolveInstallPathFromRegistry()
        {
            try
            {
                string uninstallKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\AldeLix";
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(uninstallKeyPath))
                {
                    if (key is not null)
                    {
                        string? installLoc = key.GetValue("InstallLocation") as string;
                        if (!string.IsNullOrEmpty(installLoc) && Directory.Exists(installLoc))
                        {
                            _installPath = installLoc;
                        }
                    }
                }
            }
            catch
            {
                // Fallback to current directory of this process
                string currentExePath = Environment.ProcessPath;
                _installPath = System.IO.Path.GetDirectoryName(currentExePath) ?? _installPath;
            }
        }

        private void KillRunningProcesses()
        {
            try
            {
                int currentProcessId = Environment.ProcessId;
                string currentProcessPath = Environment.ProcessPath ?? "";

                // Kill AldeLix main window instances
                var appProcesses = Process.GetProcessesByName("AldeLix");
                foreach (var proc in appProcesses)
                {
                    try
                    {
                        // The installer itself could carry the same process name, so it is skipped
                        // by process id and, below, by matching executable path.
                        if (proc.Id == currentProcessId) continue; // don't kill ourselves
                        
                        // Reading MainModule can throw for processes of other users or elevation
                        // levels; the per-process catch skips those.
                        string procPath = proc.MainModule?.FileName ?? "";
                        if (!string.IsNullOrEmpty(currentProcessPath) && procPath.Equals(currentProcessPath, StringComparison.OrdinalIgnoreCase)) continue;

                        // Kill(true) also ends the process's child processes.
                        proc.Kill(true);
                    }
                    catch { }
                }

                // Kill Node.js backend running under installation folder
                var nodeProcesses = Process.GetProcessesByName("node");
                foreach (var proc in nodeProcesses)
                {
                    try
                    {
                        string procPath = proc.MainModule?.FileName ?? "";
                        // Only node processes whose executable lies inside the install folder are
                        // stopped. A separator is appended before the prefix test, so for install
                        // path "C:\P\App", "C:\P\App\node\node.exe" matches but
                        // "C:\P\AppOld\node.exe" does not. When _installPath is empty no node
                        // process is stopped.
                        if (!string.IsNullOrEmpty(procPath) && !string.IsNullOrEmpty(_installPath) && procPath.StartsWith(System.IO.Path.TrimEndingDirectorySeparator(_installPath) + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        {
                            proc.Kill(true);
                        }
                    }
                    catch { }
                }

                // Give Windows time to release file locks
                System.Threading.Thread.Sleep(800);
            }
            catch { }
        }

        private void RemoveShortcuts()
        {
            try
            {
                string desktopShortcut = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "AldeLix.lnk");
                if (File.Exists(desktopShortcut)) File.Delete(desktopShortcut);

                string startMenuShortcut = System.IO.Path.Combine(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs"), "AldeLix.lnk");
                if (File.Exists(startMenuShortcut)) File.Delete(startMenuShortcut);
            }
            catch (Exception)
            {
                // Failed to delete shortcut, continue
            }
        }

        private void RemoveRegistryKeys()
        {
            try
            {
                string uninstallKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
                using (RegistryKey uninstallKey = Registry.CurrentUser.OpenSubKey(uninstallKeyPath, true))
                {
                    if (uninstallKey is not null)
                    {
                        uninstallKey.DeleteSubKeyTree("AldeLix", false);
                    }
                }
            }
            catch (Exception)
            {
                // Failed to delete registry keys, continue
            }
        }

        private void DeleteApplicationFiles()
        {
            if (string.IsNullOrEmpty(_installPath) || !Directory.Exists(_installPath)) return;

            try
            {
                var currentExeName = System.IO.Path.GetFileName(Environment.ProcessPath);
                // Only the files that the install extracted: the folder may hold files of the user's own
                string installedFilesList = System.IO.Path.Combine(_installPath, InstalledFilesListName);
                // A missing list gives an empty set, so nothing is deleted. The HashSet also folds
                // duplicate lines that build up when several installs append to the same list.
                var installedFiles = new HashSet<string>(File.Exists(installedFilesList) ? File.ReadAllLines(installedFilesList) : Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
                // Delete those files except the running Uninstall.exe process file
                foreach (var installed in installedFiles)
                {
                    string file = System.IO.Path.Combine(_installPath, installed);
                    string fileName = System.IO.Path.GetFileName(file);
                    // The running executable and Uninstall.exe are left alone because they are
                    // still in use; the cmd loop below removes Uninstall.exe later.
                    if (!fileName.Equals(currentExeName, StringComparison.OrdinalIgnoreCase) &&
                        !fileName.Equals("Uninstall.exe", StringComparison.OrdinalIgnoreCase))
                    {
                        try { File.Delete(file); } catch { }
                    }
                }

                try { File.Delete(installedFilesList); } catch { }

                // Delete the sub directories that held installed files once they are empty, deepest first
                var dirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var installed in installedFiles)
                {
                    // Collects each ancestor of every listed file's relative path. For
                    // "web\js\app.js" it adds "web\js" and then "web"; files at the root add
                    // nothing.
                    for (string? dir = System.IO.Path.GetDirectoryName(installed); !string.IsNullOrEmpty(dir); dir = System.IO.Path.GetDirectoryName(dir))
                    {
                        dirs.Add(dir);
                    }
                }
                // Longest paths first, so "web\js" is tried before "web". A non-recursive
                // Directory.Delete fails on folders still holding user files, and that error is
                // ignored, so such folders remain.
                foreach (var dir in dirs.OrderByDescending(dir => dir.Length))
                {
                    try { Directory.Delete(System.IO.Path.Combine(_installPath, dir), false); } catch { }
                }

                // Trigger cmd block to self-delete Uninstall.exe and the emptied folder once this process has exited
                int processId = Environment.ProcessId;
                string uninstallExePath = System.IO.Path.Combine(_installPath, "Uninstall.exe");
                // The zero-step for /l loops without end. Each pass, tasklist and find look for
                // this PID; once find fails the || branch deletes Uninstall.exe, removes the
                // install folder only if it is now empty, and exits. Otherwise choice waits one
                // second before the next check.
                string cmdArgs = $"/c for /l %i in (0,0,1) do (tasklist /fi \"PID eq {processId}\" /nh | find \"{processId}\" > nul || (del /f /q \"{uninstallExePath}\" & rmdir \"{_installPath}\" & exit) & choice /t 1 /d y /n > nul)";
                Process.Start(new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = cmdArgs,
                    CreateNoWindow = true,
                    UseShellExecute = false
                });
            }
            catch { }
        }

        private void UpdateProgress(string status, double value)
        {
            // Blocking Invoke from the worker thread, so each status is shown before the next step
            // starts.
            Dispatcher.Invoke(() =>
            {
                ProgressStatusText.Text = status;
                InstallProgressBar.Value = value;
            });
        }

        private void UpdateUninstallProgress(string status, double value)
        {
            Dispatcher.Invoke(() =>
            {
                UninstallStatusText.Text = status;
                UninstallProgressBar.Value = value;
            });
        }

        private void FinishButton_Click(object sender, RoutedEventArgs e)
        {
            // In uninstall mode the button only closes the window.
            if (!_isUninstallMode)
            {
                if (LaunchAppCheck.IsChecked == true)
                {
                    string exePath = System.IO.Path.Combine(_installPath, "AldeLix.exe");
                    // The launch is skipped quietly when the main executable was not extracted.
                    if (File.Exists(exePath))
                    {
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = exePath,
                            WorkingDirectory = _installPath,
                            UseShellExecute = true
                        });
                    }
                }
            }
            Close();
        }

        private void ExtractZipWithRetries(string zipPath, string extractPath)
        {
            // Only files actually written are recorded. Directory entries are not recorded, and
            // the list is written only after every entry succeeds, so an exception partway leaves
            // it unchanged.
            var extractedFiles = new List<string>();
            using (ZipArchive archive = ZipFile.OpenRead(zipPath))
            {
                foreach (var entry in archive.Entries)
                {
                    // GetFullPath resolves ".." segments in entry names; an entry whose result
                    // does not start with the resolved target path is skipped rather than written.
                    string destinationPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(extractPath, entry.FullName));
                    if (!destinationPath.StartsWith(System.IO.Path.GetFullPath(extractPath), StringComparison.OrdinalIgnoreCase))
                        continue;

                    // An empty Name marks a directory entry in the archive, which only needs its
                    // folder created.
                    if (string.IsNullOrEmpty(entry.Name))
                    {
                        Directory.CreateDirectory(destinationPath);
                    }
                    else
                    {
                        string? directory = System.IO.Path.GetDirectoryName(destinationPath);
                        if (directory is not null)
                        {
                            Directory.CreateDirectory(directory);
                        }

                        // Up to 10 attempts with 500 ms between them, so a file still locked by a
                        // closing process gets about 4.5 seconds before the last IOException is
                        // rethrown.
                        int retries = 10;
                        bool extracted = false;
                        while (!extracted && retries > 0)
                        {
                            try
                            {
                                entry.ExtractToFile(destinationPath, true);
                                extracted = true;
                                // Stored relative to the install root, e.g. "web\js\app.js", which
                                // is the form DeleteApplicationFiles combines back with
                                // _installPath.
                                extractedFiles.Add(System.IO.Path.GetRelativePath(extractPath, destinationPath));
                            }
                            catch (IOException)
                            {
                                retries--;
                                if (retries <= 0) throw;
                                System.Threading.Thread.Sleep(500);
                            }
                        }
                    }
                }
            }

            // The uninstaller deletes only the files listed here (an update adds its own to the list)
            File.AppendAllLines(System.IO.Path.Combine(extractPath, InstalledFilesListName), extractedFiles);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
