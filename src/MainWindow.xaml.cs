/*
 * Launcher window that, after it first renders, cleans up its command-line or rik: URI arguments,
 * repairs per-user registry entries for the URI handler and the uninstall listing, and hands off
 * to a newly downloaded copy of itself when one is waiting. It then runs the update on a
 * BackgroundWorker. The update compares a remote version number with Programs\version and diffs a
 * remote "path;md5;sizeKB" list against a local list built by hashing the install folder. It
 * downloads each differing file (exe and dll files as zips), re-hashes them, and only then records
 * the new version. Background code changes the status text and spinner through Dispatcher.Invoke,
 * and most finishing paths go through playGame, which starts RIK.exe and then ends every DaldaRen
 * process.
 */
using System;
using System.IO;
using System.Net;
using System.Windows;
using System.Diagnostics;
using System.Windows.Media;
using System.Reflection;
using System.Linq;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.IO.Compression;
using System.Windows.Media.Animation;
using System.ComponentModel;
using System.Windows.Input;
using Microsoft.Win32;


namespace DaldaRen
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Original fill and opacity of the close corner, captured on first render so
        /// cornerThing_MouseLeave can undo the red hover look.
        /// </summary>
        Brush color_cornerThing = null;
        double opacity_cornerThing = 0;

        /* Update Files */
        private string remote_updatelist_url = "";
        /// <summary>
        /// Prefix that each listed path is appended to when downloading. It is set from the third
        /// field of the remote info string; remote_updatelist_url comes from the second.
        /// </summary>
        private string remote_gameDir = "";
        /// <summary>
        /// These paths are relative, so they resolve against the current directory, which
        /// mw_ContentRendered sets to cwd before any file work.
        /// </summary>
        private static string updatefile_directory = "Programs\\";
        /// <summary>
        /// Holds one integer on its first line; a missing or empty file counts as version 0, which
        /// forces an update.
        /// </summary>
        private static string updatefile_version = "Programs\\version";
        /// <summary>
        /// Local list of installed files, one "path;md5;sizeKB" line each, in the same format as
        /// the remote list so the two can be diffed line by line.
        /// </summary>
        private static string updatefile_local = "Programs\\local";
        /// <summary>
        /// Copy of the last downloaded remote list. After a fully successful update it replaces the
        /// local list, so the next run need not re-hash the folder.
        /// </summary>
        private static string updatefile_remote = "Programs\\remote";
        /// <summary>
        /// Rough download speed from webProgChanged, in KB/s, or in MB/s when above 1024 KB/s.
        /// </summary>
        private int dlSpeed = 0;
        private Brush colorRed = (Brush)new BrushConverter().ConvertFrom("#FF0000");

        /// <summary>
        /// Baseline for webProgChanged: the time and byte count of the previous progress report.
        /// lastBytes of 0 means no baseline yet.
        /// </summary>
        private DateTime lastUpdate;
        private long lastBytes = 0;
        /// <summary>
        /// Incremented by DownloadFileCallback.
        /// </summary>
        private int finishedDownloads = 0;
        /// <summary>
        /// Folder holding the running executable; relative paths and the registry install location
        /// are all based on it.
        /// </summary>
        public string cwd = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
        /// <summary>
        /// Set by getRemoteUpdateInfo and stays 0 until then.
        /// </summary>
        private int remote_version = 0;
        /// <summary>
        /// Set when the fourth remote field is 1; makes runUpdateStuff rebuild the local list even
        /// if one exists.
        /// </summary>
        private bool force_rebuild = false;
        /// <summary>
        /// Shared writer that rebuildLocalUpdateList opens and closes around the recursive
        /// buildFileUpdateList calls, which all append to it.
        /// </summary>
        private StreamWriter updateFile;
        private string[] args = { };
        private string argsToString = "";
        /// <summary>
        /// Unix time in seconds when file comparison began; runUpdateStuff uses it to decide
        /// whether to ask before launching.
        /// </summary>
        private int updateStartTime = 0;
        /// <summary>
        /// Running count of failed downloads and post-download hash mismatches; any nonzero value
        /// makes updateFiles report failure.
        /// </summary>
        private int errors = 0;
        /// <summary>
        /// 1 when the user chose to launch anyway after a failure, 2 when they chose to close.
        /// </summary>
        private int failed = 0;
        /// <summary>
        /// Guards mw_ContentRendered so its startup work runs just once, even if ContentRendered
        /// fires again.
        /// </summary>
        private bool hasRendered = false;

        /// <summary>
        /// Repairs the per-user rik: URI handler and the uninstall entry when they are missing or
        /// point at another folder. It first compares InstallLocation in the uninstall key with cwd
        /// and, only if that matches, compares the folder of the exe in the open command. Any
        /// mismatch deletes both key trees, rewrites them from cwd, and shows the last message
        /// explaining why.
        /// </summary>
        private void keepRegistryUpToDate()
        {
            // A launch with arguments, such as through a rik: URI, skips the check and goes
            // straight on.
            if (!string.IsNullOrWhiteSpace(argsToString))
            {
                Console.WriteLine("We got arguments, so we're ignoring registry checks.");
                return;
            }

            // check if we're in a valid installation folder
            if (File.Exists("RIK.exe") && File.Exists("Programs\\RIK.ico") && File.Exists("Data\\default.cfg"))
            {
                Console.WriteLine("We are in a valid installation folder!");
                RegistryKey key;
                bool updateValues = false;
                string msg = "";

                // check if the uninstall values are installed properly
                key = Registry.CurrentUser
                      .OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\ProjectRIK");
                if (key == null)
                {
                    Console.WriteLine("Missing registry values");
                    msg = "Couldn't find the registry values needed to start\nRIK directly from the internet so they were re-created.";
                    updateValues = true;
                }
                else
                {
                    // GetValue returns the "" default when the value is absent, so a missing
                    // InstallLocation shows up as a mismatch with cwd rather than as null.
                    object o = key.GetValue("InstallLocation", "");
                    key.Close();
                    if (o == null)
                    {
                        updateValues = true;
                    }
                    string currentDir = this.cwd;
                    // Cuts the path after the last forward slash, if there is one; a path with
                    // only backslashes is left as it is.
                    int lastIndex = currentDir.LastIndexOf('/');
                    currentDir = lastIndex > -1 ? currentDir.Substring(0, lastIndex) : currentDir;

                    Console.WriteLine("Old dir:" + o);
                    Console.WriteLine("New dir:" + currentDir);

                    // Compared without case, since Windows paths are case-insensitive;
                    // "C:\Games\RIK" and "c:\games\rik" count as the same folder.
                    if (o == null || !string.Equals(o.ToString(), currentDir, StringComparison.OrdinalIgnoreCase))
                    {
                        Console.WriteLine("Directory mismatch ");
                        msg = $"It seems like you've moved your RIK install location manually.\nThe registry values were updated accordingly!\nOld directory: {o}\nNew Directory: {currentDir}";
                        updateValues = true;
                    }
                }

                // The command key is checked only when the uninstall entry already matched,
                // because a mismatch there rewrites both anyway.
                if (!updateValues)
                {
                    key = Registry.CurrentUser
                          .OpenSubKey(@"Software\Classes\RIK\shell\open\command");
                    if (key == null)
                    {
                        Console.WriteLine("Missing registry values2");
                        msg = "Couldn't find the registry values needed to start (2)\nRIK directly from the internet so they were re-created.";
                        updateValues = true;
                    }
                    else
                    {
                        object o = key.GetValue(null, "");
                        key.Close();
                        if (o == null)
                        {
                            updateValues = true;
                        }
                        else
                        {
                            string currentDir = this.cwd;
                            int lastIndex = currentDir.LastIndexOf('/');
                            currentDir = lastIndex > -1 ? currentDir.Substring(0, lastIndex) : currentDir;
                            string registryDir = o.ToString();
                            // The command is stored as "<exe>" "%1". Removing the placeholder and
                            // the quotes leaves the bare exe path, whose folder is then compared:
                            // "\"C:\RIK\DaldaRen.exe\" \"%1\"" becomes C:\RIK\DaldaRen.exe, then
                            // C:\RIK.
                            registryDir = registryDir.Replace(" \"%1\"", "");
                            registryDir = registryDir.Replace("\"", "");
                            registryDir = Path.GetDirectoryName(registryDir);
                            lastIndex = registryDir.LastIndexOf('/');
                            registryDir = lastIndex > -1 ? registryDir.Substring(0, lastIndex) : registryDir;

                            Console.WriteLine("Old dir2:" + registryDir);
                            Console.WriteLine("New dir2:" + currentDir);

                            if (registryDir == null || !string.Equals(registryDir, currentDir, StringComparison.OrdinalIgnoreCase))
                            {
                                Console.WriteLine("Directory mismatch2 ");
                                msg = $"It seems like you've moved your RIK install location manually(2).\nThe registry values were updated accordingly!\nOld directory: {registryDir}\nNew Directory: {currentDir}";
                                updateValues = true;
                            }
                        }
                    }
                }

                if (!updateValues)
                {
                    return;
                }

                // update the registry values!
                Console.WriteLine("Going to update registry values");

                // Each delete is wrapped on its own because DeleteSubKeyTree throws when the key
                // is absent. Once the parent RIK tree is gone, the child deletes that follow throw
                // and are ignored, and the uninstall delete still runs.
                try
                {
                    Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\RIK");
                }
                catch (Exception)
                {

                }
                try
                {
                    Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\RIK\DefaultIcon");
                }
                catch (Exception)
                {

                }
                try
                {
                    Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\RIK\Shell");
                }
                catch (Exception)
                {

                }
                try
                {
                    Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\RIK\shell\open\command");
                }
                catch (Exception)
                {

                }
                try
                {
                    Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\ProjectRIK");
                }
                catch (Exception)
                {

                }


                string ico = Path.Combine(this.cwd, "Programs\\RIK.ico");
                string exe = Path.Combine(this.cwd, "DaldaRen.exe");

                // A key under Software\Classes with an empty "URL Protocol" value registers rik:
                // as a URI scheme for this user; the shell\open\command below makes Windows start
                // DaldaRen.exe with the whole URI as its argument.
                key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\RIK");
                key.SetValue(null, "ProjectRIK URI");
                key.SetValue("URL Protocol", "");
                key.SetValue("Content Type", "application/exe");
                key.Close();

                key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\RIK\DefaultIcon");
                key.SetValue(null, ico);
                key.Close();

                key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\RIK\Shell");
                key.SetValue(null, "open");
                key.Close();

                key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\RIK\shell\open\command");
                // Quoting both the exe and %1 keeps paths and URIs that contain spaces as one
                // argument each.
                key.SetValue(null, "\"" + exe + "\" \"%1\"");
                key.Close();


                string uninstall = Path.Combine(this.cwd, "Uninstall.exe");
                // InstallDate is eight digits: year, month, day.
                string timeStamp = DateTime.Now.ToString("yyyyMMdd");

                key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\ProjectRIK");
                key.SetValue("DisplayIcon", ico);
                key.SetValue("DisplayName", "ProjectRIK");
                // At startup this runs before getRemoteUpdateInfo, so remote_version is still 0
                // and the text reads "0 or higher".
                key.SetValue("DisplayVersion", string.Format("{0} or higher", remote_version));
                key.SetValue("Version", string.Format("{0} or higher", remote_version));
                key.SetValue("InstallDate", timeStamp);
                key.SetValue("InstallLocation", this.cwd);
                key.SetValue("NoModify", "1");
                key.SetValue("NoRepair", "1");
                key.SetValue("Publisher", "Game Studio");
                key.SetValue("UninstallString", uninstall);
                key.SetValue("URLInfoAbout", "https://gameportal.example");
                key.Close();

                System.Console.Write("Updated all the registry values successfully! :)");

                MessageBox.Show(msg, "RIK Notification", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }


        /// <summary>
        /// Only builds the XAML content; all startup work waits for mw_ContentRendered.
        /// </summary>
        public MainWindow()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Starts RIK.exe in cwd with the cleaned-up arguments and does not wait for it. If the
        /// start fails it shows the error, then ends the launcher either way.
        /// </summary>
        private void playGame()
        {
            try
            {
                this.run("RIK.exe", this.argsToString, this.cwd);
            }
            catch (Exception e)
            {
                MessageBox.Show(String.Format("Failed to start RIK: {0}", e.Message));
            }

            // Kills every process named DaldaRen, which includes this one when it runs as
            // DaldaRen.exe, so the calls after it may not be reached.
            killOffDaldaRen();

            Application.Current.Shutdown();
            Environment.Exit(0);
        }

        private void killOffDaldaRen()
        {
            // Process names are matched without the .exe extension; each match is killed without
            // waiting for it to exit.
            var processes = Process.GetProcessesByName("DaldaRen");

            if (processes.Length > 0)
            {
                foreach (var proc in processes)
                {
                    proc.Kill();
                }
            }
        }

        private void mwLoaded(object sender, RoutedEventArgs e)
        {
        }

        private void mw_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove works only while the left button is down, hence the check; pressing
            // anywhere on the window and dragging moves it.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }

        private void cornerThing_MouseEnter(object sender, MouseEventArgs e)
        {
            // Hovering shows the corner red at 0.7 opacity as a close hint; the saved original
            // look comes back on leave.
            this.cornerThing.Fill = this.colorRed;
            this.cornerThing.Opacity = 0.7;
        }

        private void cornerThing_MouseLeave(object sender, MouseEventArgs e)
        {
            this.cornerThing.Fill = this.color_cornerThing;
            this.cornerThing.Opacity = this.opacity_cornerThing;
        }

        private void cornerThing_mouseDown(object sender, MouseButtonEventArgs e)
        {
            // Clicking the corner ends the program at once, even in the middle of an update.
            this.closeProg();
        }

        private void closeProg()
        {
            // Shutdown asks WPF to close; Environment.Exit then ends the process right away,
            // including the BackgroundWorker thread.
            Application.Current.Shutdown();
            Environment.Exit(0);
        }

        private void runUpdateStuff()
        {
            // Runs on the BackgroundWorker thread. needUpdates fetches the remote info, and when
            // no update is needed the game starts at once. Otherwise the remote list is downloaded
            // and the local list is read, after a rebuild if needed. The two are diffed by path
            // and MD5, the remote list is saved, and updateFiles downloads the differences.
            if (!this.needUpdates())
            {
                System.Console.WriteLine("We are up to date!");


                // UI elements belong to the dispatcher thread, so background code changes them
                // only through Dispatcher.Invoke, which waits until the change is made.
                this.Dispatcher.Invoke(() =>
                {
                    this.r.Visibility = System.Windows.Visibility.Hidden;
                    this.status.Text = "Up to date!";
                });
                this.playGame();
                Application.Current.Shutdown();
                return;
            }

            WebClient wc = new WebClient();
            string remote_files = "";

            try
            {
                remote_files = wc.DownloadString(remote_updatelist_url);
            }
            catch (Exception e)
            {
                // Failed_LaunchRikOrClose either launches the game or closes. If it returns,
                // remote_files stays "", and the line-count check below stops the update.
                Failed_LaunchRikOrClose("Failed to download file list from gameportal.example");
            }

            string[] update_lines = remote_files.Split('\n');

            // A list of under 10 lines, including the empty result of a failed download, is
            // treated as broken rather than as "nothing to update".
            if (update_lines.Length < 10)
            {
                Console.WriteLine("Failed to check local files");

                this.Dispatcher.Invoke(() =>
                {
                    this.r.Visibility = System.Windows.Visibility.Hidden;
                    this.status.Text = "Failed to check for updates";
                });

                Failed_LaunchRikOrClose("Failed to get list of files from gameportal.example");
                return;
            }

            // The local list is rebuilt when the remote info forces it, when it is missing, or
            // when it is under 100 bytes. A genuine list of 10 lines, each with a 32-digit
            // checksum, is well above 100 bytes.
            if (this.force_rebuild ||
                !File.Exists(updatefile_local) ||
                getFileSize(updatefile_local) < 100)
            {
                Console.WriteLine("Rebuilding update list");
                this.rebuildLocalUpdateList();
            }

            string[] our_files = File.ReadAllLines(updatefile_local);

            // Same 10-line floor as for the remote list; here the user is asked directly whether
            // to launch anyway.
            if (our_files.Length < 10)
            {
                Console.WriteLine("Failed to check local files");

                this.Dispatcher.Invoke(() =>
                {
                    this.r.Visibility = System.Windows.Visibility.Hidden;
                    this.status.Text = "Failed to check local files";
                });

                MessageBoxResult result = MessageBox.Show("There were problems during the update, try to start RIK anyways?", "Update failed", MessageBoxButton.YesNo, MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    this.playGame();
                    Application.Current.Shutdown();
                }
                else
                {
                    this.Dispatcher.Invoke(() => this.closeProg());
                }

                return;
            }
            else
            {
                // Seconds since the Unix epoch; compared later with the end time to see whether
                // the update took long enough to ask before launching.
                this.updateStartTime = (int)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
            }

            int i;
            // save our local updated information
            int countLocal = our_files.Length;
            int countRemote = update_lines.Length;

            // Maps each local path to its line index, so a remote path finds its local MD5 in one
            // lookup; a path listed twice keeps its last index.
            OrderedDictionary localFiles = new OrderedDictionary();
            string[] file_paths_local = new string[countLocal];
            string[] md5_local = new string[countLocal];
            for (i = 0; i < countLocal; i++)
            {
                // Lines of 3 characters or fewer, such as blank ones, are skipped and leave null
                // slots in the arrays. Each kept line needs at least two ';' fields.
                if (our_files[i].Length > 3)
                {
                    string[] line = our_files[i].Split(';');
                    localFiles[line[0]] = i;

                    file_paths_local[i] = line[0];
                    md5_local[i] = line[1];
                }
            }

            string[] file_paths_remote = new string[countRemote];
            string[] md5_remote = new string[countRemote];
            string[] size_remote_KB = new string[countRemote];
            for (i = 0; i < countRemote; i++)
            {
                // The remote text is split on '\n' alone, so a trailing newline yields an empty
                // last element. Short lines are skipped, leaving null slots that the diff loop
                // passes over; each kept line needs three ';' fields.
                if (update_lines[i].Length > 3)
                {
                    string[] line = update_lines[i].Split(';');
                    file_paths_remote[i] = line[0];
                    md5_remote[i] = line[1];
                    size_remote_KB[i] = line[2];
                }
            }

            // find out the changed MD5 in local/remote
            List<string> downloadList = new List<string>();
            List<string> md5List = new List<string>();
            double totalData = 0;
            int newFiles = 0;
            // A remote file is queued when it is absent locally (counted as new) or when its MD5
            // differs, and its size in KB is added to the total. Local files missing from the
            // remote list are left alone. Remote "Data\a.pak;111;20" against local
            // "Data\a.pak;222;20" queues Data\a.pak and adds 20 to totalData.
            for (i = 0; i < file_paths_remote.Count(); i++)
            {
                if (file_paths_remote[i] != null && md5_remote[i] != null)
                {
                    string wantedFile = file_paths_remote[i];
                    string wantedMD5 = md5_remote[i];
                    int wantedFileSize = Convert.ToInt32(size_remote_KB[i]);

                    if (localFiles.Contains(wantedFile))
                    {
                        // The dictionary value is the line index stored above, held as object,
                        // hence the conversion.
                        int localKey = Convert.ToInt32(localFiles[wantedFile]);
                        if (md5_local[localKey] != wantedMD5)
                        {
                            downloadList.Add(wantedFile);
                            md5List.Add(wantedMD5);
                            totalData += wantedFileSize;
                        }
                    }
                    else
                    {
                        downloadList.Add(wantedFile);
                        md5List.Add(wantedMD5);
                        totalData += wantedFileSize;
                        newFiles++;
                    }
                }
            }

            // save last knowledge
            if (File.Exists(updatefile_remote))
            {
                File.Delete(updatefile_remote);
            }

            // The file was just deleted, so append mode starts it empty and it holds only this
            // list; WriteLine adds a newline after each split line.
            StreamWriter sw = new StreamWriter(updatefile_remote, true);
            foreach (string line in update_lines)
            {
                sw.WriteLine(line);
            }
            sw.Close();

            // download the changed files
            bool downloadCompleted = this.updateFiles(downloadList, md5List, newFiles, totalData);

            int updateEnd = (int)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;

            this.Dispatcher.Invoke(() =>
            {
                this.r.Visibility = System.Windows.Visibility.Hidden;
            });

            // On failure the user may still launch; answering No leaves the window open with the
            // problem count in the status text.
            if (downloadCompleted == false)
            {
                MessageBoxResult result = MessageBox.Show("There were problems during the update, try to start RIK anyways?", "Update failed", MessageBoxButton.YesNo, MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    this.playGame();
                }
            }
            else
            {
                // An update lasting over 5 seconds asks before launching and then ends the
                // launcher either way; a quick one launches straight away. A start of 1000 and an
                // end of 1004 gives 4, which launches without asking.
                if (updateEnd - this.updateStartTime > 5)
                {
                    MessageBoxResult result = MessageBox.Show("Start RIK now?", "Updated successfully!", MessageBoxButton.YesNo, MessageBoxImage.Question);

                    if (result == MessageBoxResult.Yes)
                    {
                        this.playGame();
                    }
                    this.killOffDaldaRen();
                }
                else
                {
                    this.playGame();
                }
            }
        }

        private void Failed_LaunchRikOrClose(string message)
        {
            // Yes records failed = 1 and starts the game; No records 2 and closes through the UI
            // thread.
            MessageBoxResult result = MessageBox.Show($"{message}, try to start RIK anyways?", "Update failed", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                this.failed = 1;
                this.playGame();
                Application.Current.Shutdown();
            }
            else
            {
                this.failed = 2;
                this.Dispatcher.Invoke(() => this.closeProg());
            }

            return;
        }

        /* Updating files */
        private void run(string file, string args = "", string workingDir = "", int waitTime = -1, bool hidden = false)
        {
            // With hidden set, the program runs without the shell, with no window and its output
            // redirected; otherwise the shell starts it. A waitTime of -1 returns at once, 0 waits
            // for exit, and any other value waits at most that many milliseconds.
            var proc = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = file,
                    Arguments = args,
                    UseShellExecute = !hidden,
                    RedirectStandardOutput = hidden,
                    RedirectStandardError = hidden,
                    CreateNoWindow = hidden
                }
            };

            // An empty workingDir keeps the default working directory.
            if (workingDir != "")
            {
                proc.StartInfo.WorkingDirectory = workingDir;
            }

            proc.Start();

            if (waitTime != -1)
            {
                if (waitTime == 0)
                    proc.WaitForExit();
                else
                    proc.WaitForExit(waitTime);
            }
        }

        private bool needUpdates()
        {
            // check OUR version
            int local_version = this.getLocalVersion();
            // The remote info is fetched even when the local version is 0, because
            // getRemoteUpdateInfo also sets the list URL, download prefix and force flag that
            // runUpdateStuff needs. Local 7 with remote 8 means an update; 8 with 8 means none.
            string[] remote_info = this.getRemoteUpdateInfo();

            if (local_version == 0)
            {
                Console.WriteLine("We need updates: Missing local update file");
                return true;
            }

            if (this.remote_version > local_version)
            {
                Console.WriteLine("We need updates: remote version is newer than local version");
                return true;
            }

            return false;
        }

        private string[] getRemoteUpdateInfo()
        {
            // Downloads a ';'-separated string from the updateURL setting: version, list URL,
            // download prefix and a force-rebuild flag. The parts are stored in fields and the
            // whole split is returned.
            WebClient wc = new WebClient();
            string tmp_remote = "";
            try
            {
                tmp_remote = wc.DownloadString(DaldaRen.Properties.Settings.Default.updateURL);
            }
            catch (Exception e)
            {
                Failed_LaunchRikOrClose("Failed to communicate with gameportal.example");
                // After the prompt the exception is rethrown, so it leaves runUpdateStuff and
                // reaches the BackgroundWorker's completion handler as ev.Error.
                throw;
            }

            // "12;listUrl;gameDir;1" gives remote_version 12 and force_rebuild true; fewer than
            // four fields throws an index error.
            string[] raw_tmp_remote = tmp_remote.Split(';');

            this.remote_version = Convert.ToInt32(raw_tmp_remote[0]);
            this.remote_updatelist_url = raw_tmp_remote[1];
            this.remote_gameDir = raw_tmp_remote[2];

            int forceInt = 0;
            // Only an exact 1 forces the rebuild; a non-number or any other value leaves
            // force_rebuild as it was.
            if (Int32.TryParse(raw_tmp_remote[3], out forceInt) && forceInt == 1)
            {
                this.force_rebuild = true;
            }

            return raw_tmp_remote;
        }

        private int getLocalVersion()
        {
            // A missing or empty version file gives 0, which needUpdates treats as needing an
            // update; otherwise the first line must be an integer.
            if (!File.Exists(updatefile_version))
            {
                return 0;
            }

            string[] local_version = File.ReadAllLines(updatefile_version);
            if (local_version.Length == 0)
            {
                return 0;
            }

            return Convert.ToInt32(local_version[0]);
        }

        private void rebuildLocalUpdateList()
        {
            // create folder
            if (!Directory.Exists(updatefile_directory))
            {
                // The folder is created first so that the StreamWriter can open the list file
                // inside it.
                Directory.CreateDirectory(updatefile_directory);
            }

            // write 'our' files to disk.
            if (File.Exists(updatefile_local))
            {
                File.Delete(updatefile_local);
            }

            // Root files are listed without descending into folders, then Data and Programs are
            // listed recursively. All three calls append to the shared updateFile, which must be
            // open before them and closed after.
            this.updateFile = new StreamWriter(updatefile_local, true);
            this.buildFileUpdateList(); // .
            this.buildFileUpdateList("Data\\", true);
            this.buildFileUpdateList("Programs\\", true);
            this.updateFile.Close();
        }

        private void buildFileUpdateList(string path = ".", bool recursive = false)
        {
            // Walks path and writes one "path;md5;sizeKB" line per readable file, going into
            // subfolders only when recursive is set. One MD5 instance is made per call and reused
            // for every file in it.
            bool startFolder = path == ".";
            MD5 md5 = MD5.Create();

            foreach (string entry in Directory.GetFileSystemEntries(path))
            {
                if (Directory.Exists(entry))
                {
                    if (recursive)
                    {
                        this.buildFileUpdateList(entry, true);
                    }
                }
                else
                {
                    string checksum = this.md5File(entry, md5);
                    string entrypath = entry;

                    if (startFolder)
                    {
                        // Entries under "." come back as ".\name", and dropping the first two
                        // characters stores "name" to match remote paths. Entries under Data\
                        // already start with the folder name and are kept whole.
                        entrypath = entry.Substring(2, entry.Length - 2);
                    }

                    // The integer division happens before Floor, so the size is cut to whole KB:
                    // 5000 bytes gives 4, and files under 1024 bytes give 0.
                    string sizeKB = Math.Floor((double)(this.getFileSize(entry) / 1024)).ToString();

                    // Files md5File could not open get a null checksum and are left out of the
                    // list.
                    if (checksum != null)
                    {
                        this.updateFile.Write("{0};{1};{2}\n", entrypath, checksum, sizeKB);
                    }
                }
            }
        }

        private long getFileSize(string file)
        {
            // Gives the length in bytes, or 0 when the file info can't be read.
            try
            {
                System.IO.FileInfo fi = new System.IO.FileInfo(file);
                return fi.Length;
            }
            catch (Exception e)
            {
            }

            return 0;
        }

        private string md5File(string f, MD5 md5)
        {
            // Returns 32 lowercase hex digits without dashes, the form used in both lists. Any
            // open or read error returns null, which never equals a listed checksum.
            try
            {
                FileStream fs = File.OpenRead(f);
                string md5sum = BitConverter.ToString(md5.ComputeHash(fs)).Replace("-", "").ToLower();
                fs.Close();
                return md5sum;
            }
            catch (Exception e)
            {
            }

            return null;
        }

        private bool updateFiles(List<string> list, List<string> md5, int newFiles, double totalData)
        {
            // Downloads each queued path from remote_gameDir into the same relative local path and
            // logs failures to Programs/UpdateLog.txt with the step reached. It then re-hashes
            // each file against its listed MD5. Only when errors stays 0 does it write the new
            // version and promote the saved remote list to the local one.
            bool DaldaRenExe = false;
            int size;

            string unit = "kb";
            // totalData is in KB and is shown in MB above 1024, so 3072 KB prints as 3mb; it is
            // used only for the log line below.
            if (totalData > 1024)
            {
                size = Convert.ToInt32(totalData / 1024);
                unit = "mb";
            }
            else
            {
                size = Convert.ToInt32(totalData);
            }

            // An empty list returns success at once, before the version file and the local list
            // are rewritten.
            if (list.Count == 0)
            {
                this.Dispatcher.Invoke(() =>
                {
                    this.r.Visibility = System.Windows.Visibility.Hidden;

                    this.status.Text = "Updated. Starting game..";
                });

                return true;
            }

            System.Console.WriteLine("Updating {0} files, {1} are new. In total {2}{3}", list.Count, list.Count - newFiles, size, unit);

            WebClient wc = new WebClient();
            // Progress and completion handlers are attached once to the client shared by every
            // download.
            wc.DownloadProgressChanged += (sender, e) => webProgChanged(e.BytesReceived);
            wc.DownloadFileCompleted += DownloadFileCallback;

            int downloadStep = 0;
            for (int i = 0; i < list.Count; i++)
            {
                string file = list[i];

                downloadStep = 0;

                // ignoreFiles is a ';'-delimited list, so a file matches only as ";path;", such as
                // ";Data\x.cfg;". Matching files are neither downloaded nor re-checked.
                if (!String.IsNullOrWhiteSpace(DaldaRen.Properties.Settings.Default.ignoreFiles) &&
                    DaldaRen.Properties.Settings.Default.ignoreFiles.Contains(String.Format(";{0};", file)))
                {
                    System.Console.WriteLine("Ignoring file: " + file);
                    continue;
                }

                System.Console.WriteLine("Now updating {0}/{1}: '{2}'", i + 1, list.Count, file);

                // Invoke blocks until the UI has updated, so the captured loop variable i still
                // holds this iteration's value.
                this.Dispatcher.Invoke(() =>
                {
                    this.status.Text = String.Format("Updating file {0} / {1}", (i + 1), list.Count);
                });

                // Remote and local sides use the same relative path; only the remote side gets the
                // prefix.
                string remoteDownloadPath = this.remote_gameDir + file;
                string localDownloadPath = "";

                if (file == "DaldaRen.exe")
                {
                    System.Console.WriteLine("We're updating DaldaRen now..");
                    DaldaRenExe = true;

                    localDownloadPath = file;
                }
                else
                {
                    localDownloadPath = file;
                    DaldaRenExe = false;
                }

                // downloadStep records how far each file got, and the catch writes it into the log
                // line: Error(6) means the zip download failed.
                downloadStep = 1;
                try
                {
                    // Resolving the full path means a listed path such as "..\other.exe" lands
                    // outside cwd and is refused before anything is deleted or written.
                    if (!this.isInsideInstallDir(localDownloadPath))
                    {
                        throw new IOException(String.Format("The path '{0}' is outside the install folder", localDownloadPath));
                    }

                    string localDirName = Path.GetDirectoryName(localDownloadPath);

                    downloadStep = 2;

                    // create the directory we're going to write to
                    // sometimes the directory doesn't exist, resulting in an 'could not find file..' error
                    if (localDirName != null && !Directory.Exists(localDirName) && localDirName.Length > 1 && !String.IsNullOrEmpty(localDirName))
                    {
                        System.Console.WriteLine("Creating directory: '{0}'", localDirName);
                        Directory.CreateDirectory(localDirName);
                    }

                    downloadStep = 3;

                    // The pattern matches ".exe" or ".dll" anywhere in the path; such files are
                    // fetched as a .zip beside their remote path.
                    var regex = Regex.Match(remoteDownloadPath, @"\.exe|\.dll");

                    if (regex.Success)
                    {
                        downloadStep = 4;
                        System.Console.WriteLine("{0} -> {1}", remoteDownloadPath + ".zip", localDownloadPath + ".zip");

                        // delete the local exe/dll we're going to update
                        try
                        {
                            // The old file is removed first because ZipFile.ExtractToDirectory
                            // throws when a target file already exists. A file that can't be
                            // deleted stays, and the extraction below may then fail into the
                            // catch.
                            if (File.Exists(localDownloadPath))
                            {
                                File.Delete(localDownloadPath);
                            }
                        }
                        catch (Exception e)
                        {
                        }


                        downloadStep = 5;
                        // delete the local .zip file we may have leftover
                        try
                        {
                            // A zip left from an earlier run is removed; if that fails, the
                            // download below overwrites it or fails.
                            if (File.Exists(localDownloadPath + ".zip"))
                            {
                                File.Delete(localDownloadPath + ".zip");
                            }
                        }
                        catch (Exception e)
                        {
                        }

                        downloadStep = 6;
                        // download the file
                        wc.DownloadFile(remoteDownloadPath + ".zip", localDownloadPath + ".zip");

                        downloadStep = 7;

                        // The running DaldaRen.exe can't be replaced in place, so the new one is
                        // unpacked into Programs and its zip is kept. The next start hands off to
                        // it and later removes both.
                        if (DaldaRenExe)
                        {
                            downloadStep = 8;
                            // extract the updated daldaren into the Programs folder
                            ZipFile.ExtractToDirectory("DaldaRen.exe.zip", "Programs");

                            downloadStep = 9;
                            // it gets copied into the root folder on the next start
                        }
                        else
                        {
                            downloadStep = 10;
                            System.Console.WriteLine("Would extract '{0}' to '{1}'..", localDownloadPath + ".zip", Path.GetDirectoryName(localDownloadPath));


                            downloadStep = 11;
                            // extract the file we downloaded
                            string directory = Path.GetDirectoryName(localDownloadPath);
                            // A root-level file gives "" here, so it is extracted into the current
                            // folder ".".
                            if (String.IsNullOrEmpty(directory) || String.IsNullOrWhiteSpace(directory) || directory.Length <= 1)
                            {
                                directory = ".";
                            }

                            downloadStep = 12;
                            ZipFile.ExtractToDirectory(localDownloadPath + ".zip", directory);

                            downloadStep = 13;
                            // delete the zip file
                            if (File.Exists(localDownloadPath + ".zip"))
                            {
                                File.Delete(localDownloadPath + ".zip");
                            }
                            downloadStep = 14;
                        }
                    }
                    else
                    {
                        // delete the file we're about to download.
                        if (File.Exists(localDownloadPath))
                        {
                            // Other files are fetched directly over the removed old copy.
                            File.Delete(localDownloadPath);
                        }

                        downloadStep = 15;
                        // download the file
                        wc.DownloadFile(remoteDownloadPath, localDownloadPath);
                        downloadStep = 16;
                    }
                }
                catch (Exception e)
                {
                    // A failure skips the rest of this file only; the loop goes on, and errors
                    // counts it.
                    System.Console.WriteLine("Error downloading file: {0}", e.Message);
                    System.IO.File.AppendAllText("Programs/UpdateLog.txt", String.Format("Error({2}) updating file '{0}': {1}\n", file, e.Message, downloadStep));
                    this.errors += 1;
                }
            }

            // check again if MD5 of file is valid..
            MD5 md5Check = MD5.Create();
            // md5[i] lines up with list[i] because both lists were filled together. DaldaRen.exe
            // is skipped because it was unpacked into Programs, not at its listed path.
            for (int i = 0; i < list.Count; i++)
            {
                string file = list[i];

                if (file == "DaldaRen.exe" ||
                    (!String.IsNullOrWhiteSpace(DaldaRen.Properties.Settings.Default.ignoreFiles) &&
                    DaldaRen.Properties.Settings.Default.ignoreFiles.Contains(String.Format(";{0};", file))))
                {
                    continue;
                }

                string localDownloadPath = file;
                string remoteMD5 = md5[i];

                string localMD5 = this.md5File(localDownloadPath, md5Check);

                // A file whose download failed is normally missing or unchanged, so it mismatches
                // here too and is counted a second time.
                if (remoteMD5 != localMD5)
                {
                    System.IO.File.AppendAllText("Programs/UpdateLog.txt", String.Format("Error: Update file failed, post update MD5 mismatch: {0} (local md5: {1} vs remote md5: {2})\n", localDownloadPath, localMD5, remoteMD5));
                    this.errors += 1;
                }

            }

            // Any error from downloading or checking fails the whole update; the version file
            // keeps its old number, so the next start tries again.
            if (this.errors > 0)
            {
                this.Dispatcher.Invoke(() =>
                {
                    this.status.Text = String.Format("{0} problem{1}", this.errors, (this.errors > 1 ? "s" : ""));
                });

                if (this.errors == 99)
                {
                    MessageBox.Show("But a bitch ain't one..", "99 Problems");
                }

                MessageBox.Show(String.Format("There {2} {0} problem{1}! See Programs/UpdateLog.txt for more details.", this.errors, (this.errors > 1 ? "s" : ""), (this.errors > 1 ? "were" : "was")), "Update", MessageBoxButton.OK, MessageBoxImage.Hand);
                return false;
            }

            // save version if everything went well!
            try
            {
                // The version is written only after every file checks out, so an interrupted
                // update keeps the old number and is retried on the next start.
                if (File.Exists(updatefile_version))
                {
                    File.Delete(updatefile_version);
                }
                // update version file to avoid extra updating
                using (StreamWriter newVersion = new StreamWriter(updatefile_version, false))
                {
                    System.Console.WriteLine("=> Wrote local version: {0}", this.remote_version);
                    newVersion.Write(this.remote_version);
                    newVersion.Flush();
                    newVersion.Close();
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(String.Format("Failed to update local version number! '{0}'", e.Message), "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                System.IO.File.AppendAllText("Programs/UpdateLog.txt", String.Format("Error: Failed to update local version number: {0}\n", e.Message));
                return false;
            }

            // The remote list saved earlier now describes the install, so it becomes the local
            // list and the next update can diff without re-hashing.
            if (File.Exists(updatefile_remote))
            {
                File.Copy(updatefile_remote, updatefile_local, true);
            }


            this.Dispatcher.Invoke(() =>
            {
                this.r.Visibility = System.Windows.Visibility.Hidden;
                this.status.Text = "Updated!";
            });

            return true;
        }

        private bool isInsideInstallDir(string path)
        {
            // Adding a separator to the base stops a sibling folder with the same prefix from
            // passing. With cwd C:\RIK, C:\RIK2\a.dll does not start with C:\RIK\ and is refused,
            // while Data\a.pak resolves to C:\RIK\Data\a.pak and passes.
            string baseDir = Path.GetFullPath(this.cwd).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(Path.Combine(baseDir, path));
            return fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
        }

        private void DownloadFileCallback(object sender, AsyncCompletedEventArgs e)
        {
            // Counts each completed download in finishedDownloads.
            System.Console.WriteLine("=> Finished a download!");
            this.finishedDownloads++;
        }

        private void webProgChanged(long bytes)
        {
            // The first report only records a baseline. Later ones divide the byte change by the
            // Seconds part of the elapsed time and reduce the result to KB/s, or to MB/s above
            // 1024 KB/s: 2,097,152 new bytes over 2 s gives 1024 KB/s, which stays in KB.
            if (this.lastBytes == 0L)
            {
                System.Console.Write("No dl progress?");
                this.lastUpdate = DateTime.Now;
                this.lastBytes = bytes;
                return;
            }

            DateTime now = DateTime.Now;
            TimeSpan t = now - this.lastUpdate;

            long bytesChanged = bytes - this.lastBytes;
            long speed = bytesChanged / t.Seconds;

            this.lastBytes = bytes;
            this.lastUpdate = now;

            long speedKB = speed / 1024;
            if (speedKB > 1024)
            {
                speedKB /= 1024;
            }

            // This prints the speed from the previous report, because the new value is stored only
            // on the next line.
            System.Console.WriteLine("DL Speed: {0}", dlSpeed);

            this.dlSpeed = Convert.ToInt32(Math.Ceiling((double)speedKB));
        }

        private void mw_ContentRendered(object sender, EventArgs e)
        {
            // Startup runs here once, after the window first renders, in this order: spinner,
            // argument cleanup, working directory, registry repair, self-update handoff, closing a
            // running game, and then the BackgroundWorker update.
            if (this.hasRendered == true)
            {
                return;
            }

            this.hasRendered = true;

            // Saved before any hover so MouseLeave has the designed look to restore.
            this.color_cornerThing = this.cornerThing.Fill;
            this.opacity_cornerThing = this.cornerThing.Opacity;


            // One turn every 1.75 seconds, repeated forever; it keeps spinning on the UI thread
            // while the update works in the background.
            DoubleAnimation rotateAnimation = new DoubleAnimation();
            rotateAnimation.From = 0;
            rotateAnimation.To = 360;
            rotateAnimation.Duration = new Duration(TimeSpan.FromMilliseconds(1750));
            rotateAnimation.RepeatBehavior = RepeatBehavior.Forever;

            // setup the transform, and animate it.
            RotateTransform rotation = new RotateTransform();
            this.r.RenderTransform = rotation;
            rotation.BeginAnimation(RotateTransform.AngleProperty, rotateAnimation);

            // setup variables to use globally
            this.args = Environment.GetCommandLineArgs();

            // Index 0 is the executable path, so only the real arguments are joined, each followed
            // by a space.
            for (var i = 1; i < this.args.Count(); i++)
            {
                this.argsToString += this.args[i] + " ";
            }

            var m = System.Text.RegularExpressions.Regex.Match(argsToString, @"rik:", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            if (m.Success)
            {
                argsToString = System.Text.RegularExpressions.Regex.Replace(argsToString, "\"rik://|rik://|/\"", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }

            // Only %20 is decoded and other escapes pass through unchanged; every backslash and
            // forward slash is then dropped.
            argsToString = System.Text.RegularExpressions.Regex.Replace(argsToString, @"\%20", " ", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            argsToString = System.Text.RegularExpressions.Regex.Replace(argsToString, @"\\", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            argsToString = System.Text.RegularExpressions.Regex.Replace(argsToString, @"/", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            Console.WriteLine("Args: " + argsToString);

            // change working directory
            Directory.SetCurrentDirectory(cwd);
            // From here on, relative paths such as Programs\version and RIK.exe resolve against
            // the launcher's folder, whatever folder it was started from.
            Environment.CurrentDirectory = cwd;

            // Update registry values if they're outdated!
            try
            {
                // A registry failure is only logged, so the update still runs.
                this.keepRegistryUpToDate();
            }
            catch(Exception ex)
            {
                Console.WriteLine("Registry up to date failed: " + ex.Message);
            }

            // close all DaldaRen instances
            var processes = Process.GetProcessesByName("daldaren");

            if (processes.Length > 0)
            {
                foreach (var proc in processes)
                {
                    // DaldaRen processes started from another path, such as the copy in Programs
                    // during a handoff, are killed; ones running from this same exe path are kept.
                    if (proc.Modules[0].FileName != Path.Combine(cwd, "DaldaRen.exe"))
                    {
                        proc.Kill();
                    }
                }
            }


            // The self-update handoff has three stages. A new copy in Programs without the marker
            // is started, and this instance exits. That copy, running in Programs, sees
            // ..\RIK.exe, copies itself to the root, writes the marker and starts the root copy,
            // which then finds both files and deletes them along with the zip.
            if (File.Exists("Programs\\DaldaRen.exe"))
            {
                // a new DaldaRen was extracted into Programs

                if (File.Exists("Programs\\DaldaRen_hasBeenCopied"))
                {
                    // it has been copied into the root dir already, clean up the leftovers
                    try
                    {
                        // Each cleanup delete is tried on its own so that one locked file doesn't
                        // stop the others.
                        File.Delete("Programs\\DaldaRen.exe");
                    }
                    catch (Exception ex1)
                    {
                    }
                    try
                    {
                        File.Delete("Programs\\DaldaRen_hasBeenCopied");
                    }
                    catch (Exception ex2)
                    {
                    }
                    try
                    {
                        File.Delete("DaldaRen.exe.zip");
                    }
                    catch (Exception ex3)
                    {
                    }
                }
                else
                {
                    // execute the new DaldaRen
                    Process.Start("Programs\\DaldaRen.exe", argsToString);

                    // close ourselves
                    Application.Current.Shutdown();
                    // Returning stops the rest of startup, so no update runs in the instance being
                    // replaced.
                    return;
                }
            }
            else if (File.Exists("..\\RIK.exe"))
            {
                // part numbers the step reached so the error box can show where the copy stopped.
                int part = 0;

                try
                {
                    part = 1;
                    // This branch runs from Programs, so ".." is the install root and the marker
                    // below lands in Programs.
                    if (File.Exists("..\\DaldaRen.exe"))
                    {
                        File.Delete("..\\DaldaRen.exe");
                    }
                    part = 2;
                    // Copy rather than move, because the running exe is this file; the root copy
                    // deletes it on its own start.
                    File.Copy("DaldaRen.exe", "..\\DaldaRen.exe");
                    part = 3;
                    using (var sw = new StreamWriter("DaldaRen_hasBeenCopied"))
                    {
                        sw.Write("DaldaRen has been copied");
                        sw.Flush();
                        sw.Close();
                    }
                    part = 4;
                    this.run("..\\DaldaRen.exe", argsToString);
                    part = 5;
                    Application.Current.Shutdown();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(String.Format("({1}) Failed to move the new 'Programs/DaldaRen.exe' into the root directory. Try this manually? Error message: {0}", ex.Message, part), "Error", MessageBoxButton.OK, MessageBoxImage.Hand);

                    Application.Current.Shutdown();
                }

                // Every outcome of this branch ends this instance; the root copy performs the
                // update.
                return;
            }


            // see if someone else is running RIK before deleting OUR files when updating
            // if an instance of RIK is running, prompt to close it first.
            var rikProcesses = Process.GetProcessesByName("rik");
            // Only game processes with a working set over 50 MB trigger the prompt: 60 MB asks, 20
            // MB is passed over. Yes kills every rik process, No leaves them, and either answer
            // ends the loop, so the user is asked only once.
            if (rikProcesses.Length > 0)
            {
                foreach (var proc in rikProcesses)
                {
                    int memUsage = Convert.ToInt32(proc.WorkingSet64 / 1024 / 1024);
                    if (memUsage > 50)
                    {
                        MessageBoxResult result = MessageBox.Show("Close running RIK.exe process?", "RIK already running", MessageBoxButton.YesNo, MessageBoxImage.Question);

                        if (result != MessageBoxResult.Yes)
                        {
                            break;
                        }

                        var rikProcessesToKill = Process.GetProcessesByName("rik");
                        foreach (var rikProcess in rikProcessesToKill)
                        {
                            rikProcess.Kill();
                        }
                        break;
                    }
                }
            }

            // The update runs off the UI thread so that the window and spinner stay responsive;
            // runUpdateStuff reaches the UI through Dispatcher.Invoke.
            BackgroundWorker bg = new BackgroundWorker();
            bg.DoWork += (obj, ev) =>
            {
                this.runUpdateStuff();
            };
            // Runs when runUpdateStuff returns or throws; the rethrown error from
            // getRemoteUpdateInfo, for instance, arrives as ev.Error. The status then shows that
            // error, success, or the problem count.
            bg.RunWorkerCompleted += (obj, ev) =>
            {
                this.Dispatcher.Invoke(() =>
                {
                    this.r.Visibility = System.Windows.Visibility.Hidden;

                    if (ev.Error != null)
                    {
                        this.status.Text = String.Format("Update failed: {0}", ev.Error.Message);
                    }
                    else if (this.errors == 0)
                    {
                        this.status.Text = "Updated successfully";
                    }
                    else
                    {
                        this.status.Text = String.Format("{0} problem{1}", this.errors, (this.errors > 1 ? "s" : ""));
                    }
                });
            };

            bg.RunWorkerAsync();
        }
    }
}
