/*
 * Runs a WPF window that is at once a WCF file-transfer service and a client of the same service
 * on a peer machine, so two copies can exchange files and, when one runs onboard, stage and run an
 * onboard install there. The constructor snapshots adapter settings. Loaded then switches adapters
 * to DHCP when onboard, picks a working folder, opens a net.tcp host on port 8000, and starts a
 * UDP discovery responder and a once-a-second status poller. Detection or a typed address opens
 * _client and then asks the peer to connect back. Closing cancels the loops, closes connections,
 * restores adapters and may start the other onboard executable.
 */
using LorbeVan.Properties;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.ServiceModel.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Xml;

namespace LorbeVan
{
    [ServiceBehaviorAttribute(ConcurrencyMode = ConcurrencyMode.Single, InstanceContextMode = InstanceContextMode.Single)]
    public partial class MainWindow : Window, INotifyPropertyChanged, IFileTransfer
    {
        #region Properties
        /// <summary>
        /// Keyed by adapter name and filled once by SaveCurrentNetworkSettings in the constructor,
        /// before anything changes the adapters. SetToDhcp switches exactly these adapters and
        /// RestoreNetworkSettings puts them back on close, so an adapter that had no IPv4 address
        /// at startup is never touched.
        /// </summary>
        Dictionary<string, NetworkSettings> _networkSettings = new Dictionary<string, NetworkSettings>();
        bool _IsOnboard = false;
        /// <summary>
        /// Set once in the constructor. The onChanged callback also raises
        /// OnboardInstallVisibility, since that property has no backing field of its own. The empty
        /// name passed to SetProperty raises PropertyChanged with an empty name, which WPF treats
        /// as a change to every bound property.
        /// </summary>
        public bool IsOnboard { get { return _IsOnboard; } set { SetProperty(ref _IsOnboard, value, "", onChanged: () => { OnPropertyChanged(nameof(OnboardInstallVisibility)); }); } }
        /// <summary>
        /// Derived purely from IsOnboard: the onboard-install controls are collapsed when this copy
        /// itself runs onboard, since those actions target a peer that reports an onboard mode.
        /// </summary>
        public Visibility OnboardInstallVisibility
        {
            get
            {
                return IsOnboard ? Visibility.Collapsed : Visibility.Visible;
            }
        }
        /// <summary>
        /// Starts collapsed. SetupRemoteOnboardInstall sets it to Visible whenever the peer could
        /// not be switched over automatically, and to Collapsed once the swap-and-reconnect
        /// sequence succeeds.
        /// </summary>
        Visibility _OnboardInstallRtmsTemplateInstructionsVisibility = Visibility.Collapsed;
        public Visibility OnboardInstallRtmsTemplateInstructionsVisibility
        {
            get
            {
                return _OnboardInstallRtmsTemplateInstructionsVisibility;
            }
            set
            {
                SetProperty(ref _OnboardInstallRtmsTemplateInstructionsVisibility, value, "");
            }
        }

        /// <summary>
        /// These are the three values GetPCOnboardMode can return. SetupRemoteOnboardInstall and
        /// TransferAndInstallOnboardFiles compare a peer's answer against them, so both copies must
        /// agree on these exact strings.
        /// </summary>
        const string UtilType_PC = "PC";
        const string UtilType_OnboardInstaller = "OnboardInstaller";
        const string UtilType_InstalledOnboard = "InstalledOnboard";
        /// <summary>
        /// CanSwapOnboardApp requires both of these executables to exist. On close after
        /// SwapOnboardApp, whichever of the two is not the running copy is started, and
        /// IsOnboardInstaller decides which copy is running.
        /// </summary>
        const string AppPath_InstalledOnboard = "D:\\Program Files\\RaldaVo Inc\\RaldaVo\\LorbeVan\\LorbeVan.exe";
        const string AppPath_OnboardInstaller = "D:\\RaldaVo\\LorbeVan.exe";
        /// <summary>
        /// Hosts are opened by CreateServiceHost, which aborts and replaces any existing ones.
        /// UpdateLocalIPs inspects their endpoints and state to tag each local address.
        /// </summary>
        private List<ServiceHost> _serviceHosts = new List<ServiceHost>();
        /// <summary>
        /// Set only by SwapOnboardApp. TheMainWindow_Closing reads it to decide whether to launch
        /// the other onboard executable after restoring the adapters.
        /// </summary>
        bool _StartOtherOnboardOnClose = false;
        /// <summary>
        /// Cleared on the UI thread at the start of TransferAndInstallOnboardFiles and appended to
        /// on the UI thread by TransferOnboardFolderFiles. A non-zero count after the walk is what
        /// stops the remote install from being started.
        /// </summary>
        public ObservableCollection<OnboardInstallFailedFileInfo> OnboardInstallFailedCopies { get; } = new ObservableCollection<OnboardInstallFailedFileInfo>();
        #endregion

        #region Variables
        /// <summary>
        /// Null or in a non-Opened state whenever there is no usable connection. Every caller
        /// checks State == Opened before using Ch, and the failure paths close it and set it to
        /// null so later checks short-circuit.
        /// </summary>
        private TransferClient _client = null;
        private string _localWorkingDirectory;
        /// <summary>
        /// The trailing backslash matters: DoOnboardInstall appends the batch file name directly,
        /// and GetPathInsideFolder confines every received install file and folder to this
        /// directory. CleanupOnboardInstallFiles deletes it recursively.
        /// </summary>
        private string _OnboardInstallerDir = @"D:\OnboardInstall\";
        private ObservableCollection<OnboardFileInfo> _localFiles = new ObservableCollection<OnboardFileInfo>();
        private ObservableCollection<OnboardFileInfo> _remoteFiles = new ObservableCollection<OnboardFileInfo>();
        private IPAddress _remoteIPAddress = new IPAddress(0);
        private string _localIPAddressList;
        private string _statusText;
        /// <summary>
        /// Cleared while any long operation runs. Besides disabling the bound controls, it is
        /// checked by ListenForUDP, which sleeps instead of answering discovery probes while it is
        /// false.
        /// </summary>
        private bool _isUserInputEnabled = true;

        /// <summary>
        /// The token passed to the Task only stops a task that has not yet started. The running
        /// loop polls IsCancellationRequested on the same source, which TheMainWindow_Closing
        /// cancels.
        /// </summary>
        private Task<bool> _udpListenerTask = null;
        private CancellationTokenSource _udpListenerCancelSource = new CancellationTokenSource();
        /// <summary>
        /// These are the probe a detecting copy broadcasts and the exact reply it waits for. Both
        /// sides compare the ASCII text with ==, so any change must be made in both copies
        /// together.
        /// </summary>
        private readonly string UDP_FIND_SERVER = "PrilelixOnboardUDP";
        private readonly string UDP_FIND_SERVER_RESPONSE = "PrilelixOnboardUDP_HERE!";
        /// <summary>
        /// Probes go to UDP port 8001 and replies are broadcast to UDP port 8000. The WCF host also
        /// uses 8000, but over TCP, whose port space is separate from UDP's.
        /// </summary>
        private readonly int UDP_FIND_SERVER_PORT = 8001;
        private readonly int UDP_FIND_SERVER_RESPONSE_PORT = 8000;

        /// <summary>
        /// This poller refreshes LocalIPAddressList every second until its source is cancelled in
        /// TheMainWindow_Closing.
        /// </summary>
        private Task<bool> _connectionStatusTask = null;
        private CancellationTokenSource _connectionStatusCancelSource = new CancellationTokenSource();
        #endregion

        #region Window Methods
        /// <summary>
        /// The constructor does only quick work: it binds the window to itself, detects onboard
        /// mode from the presence of a fixed D: folder, and snapshots adapter settings. Everything
        /// that can block is deferred to MainWindow_Loaded.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            DataContext = this;

            IsOnboard = Directory.Exists(@"D:\RaldaVo");

            // This must run before SetToDhcp in MainWindow_Loaded, because SetToDhcp iterates the
            // saved adapters and RestoreNetworkSettings can only put back what was captured here.
            SaveCurrentNetworkSettings();

            Loaded += MainWindow_Loaded;
        }

        /// <summary>
        /// Disables input, then runs setup on a thread-pool task, because SetToDhcp waits with
        /// Thread.Sleep for up to 30 seconds per adapter. The rest is marshalled back to the UI
        /// thread in one block, and input is re-enabled only at its end.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            IsUserInputEnabled = false;
            Task DoSetup = new Task(
            () => {
                if (IsOnboard)
                {
                    SetToDhcp();
                }

                DispatchInvoke(() => {
                    RemoteIPAddressStr = Settings.Default.LastRemoteIP;
                    // Order matters here. The working folder must be chosen before the file list
                    // is read, and the service host is opened before the UDP listener starts, so a
                    // peer that receives this copy's discovery reply can connect at once. Because
                    // UpdateLocalIPs runs before CreateServiceHost, the first address list shows
                    // (N) until the poller refreshes it a second later.
                    SetDefaultFolder();
                    UpdateLocalFileList();
                    UpdateLocalIPs();

                    CreateServiceHost();

                    // Both loops run on pool threads for the window's lifetime. They touch the UI
                    // only through StatusText or Dispatcher.Invoke.
                    _udpListenerTask = new Task<bool>(ListenForUDP, _udpListenerCancelSource.Token);
                    _udpListenerTask.Start();
                    _connectionStatusTask = new Task<bool>(CheckConnectionStatus, _connectionStatusCancelSource.Token);
                    _connectionStatusTask.Start();

                    IsUserInputEnabled = true;
                });
            });
            DoSetup.Start();
        }

        /// <summary>
        /// Shutdown runs in this order: stop both background loops, close the outgoing client, tear
        /// down the hosts, then, onboard only, restore adapter settings before optionally starting
        /// the other executable. ListenForUDP closes its own socket once it sees the cancellation,
        /// which can take up to two seconds.
        /// </summary>
        private void TheMainWindow_Closing(object sender, CancelEventArgs e)
        {
            _udpListenerCancelSource?.Cancel();
            _connectionStatusCancelSource?.Cancel();

            _client?.Close();

            foreach (ServiceHost host in _serviceHosts)
            {
                // Abort drops the host immediately without waiting for calls in progress.
                host.Abort();
                host.Close();
            }

            if (IsOnboard)
            {
                RestoreNetworkSettings();
                if (_StartOtherOnboardOnClose)
                {
                    // The running copy starts its counterpart: the installer copy launches the
                    // installed executable and vice versa. This is how SwapOnboardApp hands
                    // control from one to the other.
                    if (IsOnboardInstaller())
                    {
                        System.Diagnostics.Process.Start(AppPath_InstalledOnboard);
                    }
                    else
                    {
                        System.Diagnostics.Process.Start(AppPath_OnboardInstaller);
                    }
                }
            }
        }
        #endregion

        #region Helper Methods
        /// <summary>
        /// Returns the folder of the running assembly with a trailing backslash, so it can be
        /// compared to folder strings that end in a separator. For example, an assembly in D:\Tools
        /// yields "D:\Tools\".
        /// </summary>
        private string GetAppFolder()
        {
            string AppFolder = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            if (!AppFolder.EndsWith("\\"))
            {
                AppFolder += "\\";
            }
            return AppFolder;
        }

        /// <summary>
        /// True only when running onboard from the installer folder. The comparison is ordinal and
        /// case-sensitive, so the folder text must match exactly.
        /// </summary>
        private bool IsOnboardInstaller()
        {
            string AppFolder = GetAppFolder();

            return (IsOnboard && AppFolder == @"D:\RaldaVo\");
        }

        /// <summary>
        /// Runs the function inline when already on the UI thread; otherwise it blocks the calling
        /// thread until the dispatcher has run it, then returns its result. A lambda that assigns a
        /// property selects this overload, because the assignment is an expression with a value.
        /// </summary>
        public TResult DispatchInvoke<TResult>(Func<TResult> action)
        {
            if (Dispatcher.CheckAccess())
            {
                return action();
            }
            else
            {
                return Dispatcher.Invoke(action);
            }
        }

        /// <summary>
        /// Works like the generic overload, for actions without a result. It lets background tasks
        /// update grids and show message boxes on the UI thread.
        /// </summary>
        public void DispatchInvoke(Action action)
        {
            if (Dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                Dispatcher.Invoke(action);
            }
        }

        /// <summary>
        /// Picks the first existing folder in this order: the last saved path, the fixed onboard
        /// folder, then a subfolder of the user's documents folder. If none exist,
        /// LocalWorkingDirectory keeps its current value. At startup that value is null, which
        /// leaves the local list empty and CanTransferFiles false.
        /// </summary>
        private void SetDefaultFolder()
        {
            List<string> PotentialLocalWorkingDirs = new List<string>();

            PotentialLocalWorkingDirs.Add(Settings.Default.LastLocalPath);
            PotentialLocalWorkingDirs.Add(@"D:\RaldaVo");
            PotentialLocalWorkingDirs.Add(Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\RaldaVo.v11.3");

            foreach (string ThisPotentialLocalWorkingDirs in PotentialLocalWorkingDirs)
            {
                if (Directory.Exists(ThisPotentialLocalWorkingDirs))
                {
                    LocalWorkingDirectory = ThisPotentialLocalWorkingDirs;
                    return;
                }
            }
        }

        /// <summary>
        /// Rebuilds LocalFiles on the UI thread from the .pdbxml and .pdf files directly in the
        /// working folder, without recursing into subfolders. Each new entry is matched against the
        /// current RemoteFiles, so entries on both sides get their match status set.
        /// </summary>
        private void UpdateLocalFileList()
        {
            DispatchInvoke(() => {
                LocalFiles.Clear();
                if (Directory.Exists(LocalWorkingDirectory))
                {
                    DirectoryInfo Dir = new DirectoryInfo(LocalWorkingDirectory);
                    foreach (FileInfo Fi in Dir.GetFiles("*.pdbxml").Union(Dir.GetFiles("*.pdf")))
                    {
                        OnboardFileInfo NewFile = new OnboardFileInfo(Fi);
                        UpdateDuplicates(NewFile, RemoteFiles);
                        LocalFiles.Add(NewFile);
                    }
                }
                LocalFilesGrid.Items.Refresh();//THIS HELPED TO REMOVE ROWS we subsequently deleted!
                // Clearing the source and refreshing before reattaching LocalFiles makes the grid
                // regenerate every row from the rebuilt collection instead of reusing old rows.
                LocalFilesGrid.ItemsSource = "";
                LocalFilesGrid.Items.Refresh();
                LocalFilesGrid.ItemsSource = LocalFiles;
            });
        }

        /// <summary>
        /// Asks the peer for its file list and rebuilds RemoteFiles on the UI thread, matching each
        /// entry against LocalFiles. bUpdateRemotesLocalFiles is forwarded to the peer's
        /// GetFileList, where it makes the peer rescan its own folder first. The UI thread waits
        /// for the peer's answer. Any exception drops the connection, and with no open client the
        /// list is simply left empty.
        /// </summary>
        public void UpdateRemoteFileList(bool bUpdateRemotesLocalFiles)
        {
            DispatchInvoke(() => {
                StatusText = "Requesting remote file list.";
                RemoteFiles.Clear();
                if ((_client != null) && (_client.State == CommunicationState.Opened))
                {
                    try
                    {
                        List<RemoteFileInfo> ret = _client.Ch.GetFileList(bUpdateRemotesLocalFiles);
                        foreach (var file in ret)
                        {
                            OnboardFileInfo NewFile = new OnboardFileInfo(file);
                            UpdateDuplicates(NewFile, LocalFiles);
                            RemoteFiles.Add(NewFile);
                        }
                        StatusText = "Remote file list updated.";
                    }
                    catch (System.Exception)
                    {
                        StatusText = "Error occurred when retrieving remote file list. Disconnecting.";
                        _client?.Close();
                        _client = null;
                    }
                }

                RemoteFilesGrid.Items.Refresh();//THIS HELPED TO REMOVE ROWS we subsequently deleted!
                RemoteFilesGrid.ItemsSource = "";
                RemoteFilesGrid.Items.Refresh();
                RemoteFilesGrid.ItemsSource = RemoteFiles;
            });
        }

        /// <summary>
        /// Marks FileToCheck and every OtherList entry whose name matches ignoring case: equal
        /// LastWriteTime gives MatchNameAndDate, otherwise MatchNameOnly. For example, local
        /// "Plan.pdf" at 10:00 against remote "plan.PDF" at 10:00 marks both MatchNameAndDate; if
        /// the remote copy is from 11:00, both become MatchNameOnly. Entries with no match are left
        /// unchanged.
        /// </summary>
        private void UpdateDuplicates(OnboardFileInfo FileToCheck, ObservableCollection<OnboardFileInfo> OtherList)
        {
            foreach (var OtherListItem in OtherList.Where(x => x.Name.ToLower() == FileToCheck.Name.ToLower()))
            {
                if (FileToCheck.LastWriteTime == OtherListItem.LastWriteTime)
                {
                    FileToCheck.FileMatchStatus = FileMatchType.MatchNameAndDate;
                    OtherListItem.FileMatchStatus = FileMatchType.MatchNameAndDate;
                }
                else
                {
                    FileToCheck.FileMatchStatus = FileMatchType.MatchNameOnly;
                    OtherListItem.FileMatchStatus = FileMatchType.MatchNameOnly;
                }
            }
        }

        /// <summary>
        /// Accepts only an existing folder, remembers it in user settings and refreshes both lists.
        /// It then asks a connected peer to refresh its own lists on a pool task so the UI does not
        /// wait; errors from that call are ignored.
        /// </summary>
        private void Browse_Button_Click(object sender, RoutedEventArgs e)
        {
            using (var fbd = new System.Windows.Forms.FolderBrowserDialog())
            {
                fbd.SelectedPath = LocalWorkingDirectory;
                System.Windows.Forms.DialogResult result = fbd.ShowDialog();

                if (result == System.Windows.Forms.DialogResult.OK && !string.IsNullOrWhiteSpace(fbd.SelectedPath) && Directory.Exists(fbd.SelectedPath))
                {
                    LocalWorkingDirectory = fbd.SelectedPath;
                    Settings.Default.LastLocalPath = LocalWorkingDirectory;
                    Settings.Default.Save();

                    UpdateFiles();

                    if ((_client != null) && (_client.State == CommunicationState.Opened))
                    {
                        Task DoSetup = new Task(
                        () => {
                            try
                            {
                                _client.Ch.UpdateFiles();
                            }
                            catch
                            {

                            }
                        });
                        DoSetup.Start();
                    }
                }
            }
        }

        /// <summary>
        /// For each adapter that is up and is Ethernet or Wi-Fi, records its first IPv4 address,
        /// its mask, its first gateway (null when there is none) and its DHCP flag. Adapters
        /// without an IPv4 address are skipped.
        /// </summary>
        private void SaveCurrentNetworkSettings()
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus == OperationalStatus.Up)
                {
                    if (nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 || nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                    {
                        var props = nic.GetIPProperties();
                        var ip = props.UnicastAddresses.FirstOrDefault(addr => addr.Address.AddressFamily == AddressFamily.InterNetwork);
                        if (ip != null)
                        {
                            NetworkSettings NewNetworkSettings = new NetworkSettings()
                            {
                                InterfaceName = nic.Name,
                                IpAddress = ip.Address,
                                SubnetMask = ip.IPv4Mask,
                                Gateway = props.GatewayAddresses.FirstOrDefault()?.Address,
                                IsDhcpEnabled = props.GetIPv4Properties().IsDhcpEnabled
                            };

                            Console.WriteLine($"Saved settings: IP={NewNetworkSettings.IpAddress}, Subnet={NewNetworkSettings.SubnetMask}, " +
                                                $"Gateway={NewNetworkSettings.Gateway}, DHCP Enabled={NewNetworkSettings.IsDhcpEnabled}");

                            _networkSettings.Add(NewNetworkSettings.InterfaceName, NewNetworkSettings);
                        }
                    }
                }
            }
        }

        private void RestoreNetworkSettings()
        {
            foreach(KeyValuePair<string, NetworkSettings> ThisNetworkSettings in _networkSettings)
            {
                NetworkSettings savedSettings = ThisNetworkSettings.Value;
                if (savedSettings == null)
                {
                    continue;
                }

                string SubnetMask = savedSettings.SubnetMask.ToString();
                if (!savedSettings.IsDhcpEnabled)
                {
                    string IpAddr = savedSettings.IpAddress.ToString();
                    string Gateway = savedSettings.Gateway?.ToString();
                    DoNetsh($"interface ip set address \"{savedSettings.InterfaceName}\" static {IpAddr} {SubnetMask}" + (Gateway == null ? "" : $" {Gateway} 1"));
                    Console.WriteLine("Restored network settings to static IP.");
                }
                else
                {
                    DoNetsh($"interface ip set address \"{savedSettings.InterfaceName}\" source=DHCP {SubnetMask}");
                    Console.WriteLine("Restored network settings to DHCP.");
                }
            }
        }

        /// <summary>
        /// Runs netsh with the given arguments in a hidden window and blocks until it exits, so
        /// successive calls run strictly one after another. Nothing is returned to the caller, so
        /// success must be judged elsewhere, as SetToDhcp does by polling the adapter.
        /// </summary>
        private void DoNetsh(string Cmd)
        {
            System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo("netsh", Cmd)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using (var process = new System.Diagnostics.Process
            {
                StartInfo = psi
            })
            {
                process.Start();
                process.WaitForExit();
            }
        }

        private void SetToDhcp()
        {
            string ExeName = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;
            string ExeLocation = new Uri(System.Reflection.Assembly.GetExecutingAssembly().CodeBase).LocalPath;

            DoNetsh($"advfirewall firewall add rule name=\"{ExeName}\" dir=in action=allow program=\"{ExeLocation}\" enable=yes");

            StatusText = $"Updating {_networkSettings.Count} network adapter(s)...";
            foreach (KeyValuePair<string, NetworkSettings> ThisNetworkSettings in _networkSettings)
            {
                NetworkSettings savedSettings = ThisNetworkSettings.Value;
                if (savedSettings == null)
                {
                    continue;
                }

                StatusText = $"Setting \"{savedSettings.InterfaceName}\" to DHCP.";
                DoNetsh($"interface ip set address \"{savedSettings.InterfaceName}\" source=DHCP 255.255.0.0");

                // The adapter is looked up again by name after the netsh call. The same object is
                // then reused inside the polling loop, which re-reads its IP properties on every
                // pass.
                var nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.Name == savedSettings.InterfaceName);
                if (nic != null)
                {
                    bool Ok = false;
                    int TimeoutMs = 30000;
                    int DelayMs = 1000;
                    int Elapsed = 0;
                    StatusText = "Waiting for \"" + savedSettings.InterfaceName + "\" network adapter change...";
                    while (Elapsed < TimeoutMs)
                    {
                        var ip = nic.GetIPProperties().UnicastAddresses.FirstOrDefault(addr => addr.Address.AddressFamily == AddressFamily.InterNetwork && !addr.Address.Equals(IPAddress.Any));
                        if (ip != null)
                        {
                            Ok = true;
                            Console.WriteLine($"New IP assigned: {ip.Address}");
                            StatusText = $"New IP assigned: {ip.Address}";
                            break;
                        }

                        Thread.Sleep(DelayMs);
                        Elapsed += DelayMs;
                    }

                    if (!Ok)
                    {
                        Console.WriteLine("Failed to obtain DHCP IP address within timeout.");
                        StatusText = "Failed to obtain DHCP IP address within timeout.";
                    }
                }
            }
        }

        /// <summary>
        /// Unlike SaveCurrentNetworkSettings, this returns every IPv4 address on each up Ethernet
        /// or Wi-Fi adapter, not just the first, so an adapter with two addresses contributes two
        /// entries.
        /// </summary>
        private List<IPAddress> GetLocalIPs()
        {//We should be getting all IPs at this point since we setting to DHCP
            List<IPAddress> ret = new List<IPAddress>();

            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus == OperationalStatus.Up)
                {
                    if (nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 || nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                    {
                        var props = nic.GetIPProperties();
                        foreach (var ip in props.UnicastAddresses)
                        {
                            if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                            {
                                ret.Add(ip.Address);
                            }
                        }
                    }
                }
            }

            return ret;
        }

        private void UpdateLocalIPs()
        {
            string _LocalIPAddressList = "";

            var adapters = GetLocalIPs();

            foreach (var ip in adapters)
            {
                var myHost = _serviceHosts.FirstOrDefault(x => x.Description.Endpoints.FirstOrDefault(y => y.ListenUri.ToString().Contains(ip.ToString()) || y.ListenUri.ToString().Contains("0.0.0.0")) != null);

                string MyHostState;
                if (myHost == null)
                {
                    MyHostState = "(N)";//null
                }
                else
                {
                    // Closing and Closed both show (C), Opening and Opened both show (O), Created
                    // shows (S) and Faulted shows (F); any other state shows (?).
                    switch (myHost.State)
                    {
                        case CommunicationState.Closing:
                        case CommunicationState.Closed:
                            MyHostState = "(C)";
                            break;
                        case CommunicationState.Opening:
                        case CommunicationState.Opened:
                            MyHostState = "(O)";
                            break;
                        case CommunicationState.Created:
                            MyHostState = "(S)";//started
                            break;
                        case CommunicationState.Faulted:
                            MyHostState = "(F)";
                            break;
                        default:
                            MyHostState = "(?)";
                            break;
                    }
                }

                // Keeps only the first two octets, e.g. "192.168" for 192.168.5.20. IPv4 text
                // always splits into four parts, so the null case is only a guard.
                string IpAddrWithoutLastOctet = null;
                string[] s = ip.ToString().Split('.');
                if (s.Length >= 2)
                {
                    IpAddrWithoutLastOctet = s[0] + "." + s[1];
                }

                if ((IpAddrWithoutLastOctet != null) && (_client != null) && (_client.Endpoint.ListenUri.ToString().Contains(IpAddrWithoutLastOctet)) && (_client.State == CommunicationState.Opened))
                {
                    MyHostState += "(R)";
                }

                if (!string.IsNullOrEmpty(_LocalIPAddressList))
                {
                    _LocalIPAddressList += "; ";
                }

                _LocalIPAddressList += ip.ToString() + MyHostState;
            }

            LocalIPAddressList = _LocalIPAddressList;
        }
        #endregion

        #region UI Events
        private void RefreshLocal_Button_Click(object sender, RoutedEventArgs e)
        {
            UpdateLocalFileList();
        }

        /// <summary>
        /// Runs on the UI thread and blocks it during the remote call. Clearing IsUserInputEnabled
        /// meanwhile also pauses discovery replies in ListenForUDP.
        /// </summary>
        private void RefreshRemote_Button_Click(object sender, RoutedEventArgs e)
        {
            IsUserInputEnabled = false;
            UpdateRemoteFileList(true);
            IsUserInputEnabled = true;
        }

        /// <summary>
        /// Checks the conditions for every transfer path. It requires an open client, then asks the
        /// peer's CanTransferFiles whether the peer's working folder exists and is writable. Any
        /// exception from that call is reported as a lost connection. Each refusal shows its own
        /// message box and returns false.
        /// </summary>
        private bool CanStartTransfer()
        {
            if ((_client == null) || (_client.State != CommunicationState.Opened))
            {
                MessageBox.Show(Properties.Resources.CannotTransferFiles_NoConnectionWithRemote);
                return false;
            }

            try
            {
                if (!_client.Ch.CanTransferFiles())
                {
                    MessageBox.Show(Properties.Resources.CannotTransferFiles_CheckLocalWorkingDirectoryOnRemote);
                    return false;
                }
            }
            catch
            {
                MessageBox.Show(Properties.Resources.CannotTransferFiles_LostConnectionWithRemote);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs the transfer on a pool task. Input stays disabled for the whole transfer, which
        /// also pauses discovery replies.
        /// </summary>
        private void TransferLocal_Button_Click(object sender, RoutedEventArgs e)
        {
            Task DoSetup = new Task(
            () => {
                IsUserInputEnabled = false;
                TransferLocalToRemote();
                IsUserInputEnabled = true;
            });
            DoSetup.Start();
        }

        /// <summary>
        /// Reads each selected local file whole into memory and pushes it to the peer's Push, which
        /// saves it into the peer's working folder. A per-file failure status only updates
        /// StatusText; only exceptions make the final message report an error. Afterwards both
        /// lists are refreshed here and the peer is asked to refresh its own, with errors from that
        /// request ignored.
        /// </summary>
        private void TransferLocalToRemote()
        {
            if (!CanStartTransfer())
            {
                return;
            }

            bool bOk = true;
            foreach (var item in LocalFiles)
            {
                if (item.IsSelected)
                {
                    try
                    {
                        FileTransferRequest request = new FileTransferRequest()
                        {
                            FileName = item.Name,
                            LastWriteTime = item.LastWriteTime,
                            Content = File.ReadAllBytes(item.FullName)
                        };
                        FileTransferResponse response = _client.Ch.Push(request);

                        StatusText = (response.ResponseStatus == FileTransfer.RESPONSE_STATUS_SUCCESS ? string.Format(Properties.Resources.FileTransferStatus_SuccessFmt, item.Name) : string.Format(Properties.Resources.FileTransferStatus_FailedFmt, item.Name));
                    }
                    catch
                    {
                        bOk = false;
                    }
                }
            }

            UpdateFiles();

            try
            {
                _client.Ch.UpdateFiles();
            }
            catch
            {
            }
            
            DispatchInvoke(() => {
                MessageBox.Show(bOk ? Properties.Resources.TransferComplete : Properties.Resources.AnErrorOccurredDuringTransfer);
            });
        }

        private void TransferRemote_Button_Click(object sender, RoutedEventArgs e)
        {
            Task DoSetup = new Task(
            () => {
                IsUserInputEnabled = false;
                TransferRemoteToLocal();
                IsUserInputEnabled = true;                
            });
            DoSetup.Start();
        }

        /// <summary>
        /// Pulls each selected remote file and saves it inside LocalWorkingDirectory, passing along
        /// the remote's LastWriteTime. GetPathInsideFolder throws for names that would land outside
        /// the folder, which counts as an error, while a reply with no content only sets
        /// StatusText. The refresh sequence afterwards is the same as in TransferLocalToRemote.
        /// </summary>
        private void TransferRemoteToLocal()
        {
            if (!CanStartTransfer())
            {
                return;
            }

            bool bOk = true;
            foreach (var item in RemoteFiles)
            {
                if (item.IsSelected)
                {
                    try
                    {
                        StatusText = string.Format(Properties.Resources.Transfer_RetrievingFileFmt, item.Name);
                        FileTransferRequest request = _client.Ch.Pull(item.Name);

                        if((request != null) && (request.Content != null))
                        {
                            FileTransfer.SaveFileStream(GetPathInsideFolder(LocalWorkingDirectory, item.Name), new MemoryStream(request.Content), item.LastWriteTime);
                        }
                        else
                        {
                            StatusText = string.Format(Properties.Resources.Transfer_ErrorRetrievingFileFmt, item.Name);//This could happen if, for example, the remote had a sub folder and finds a pdbxml file and we don't want to support that
                        }
                    }
                    catch
                    {
                        bOk = false;
                    }
                }
            }

            StatusText = "";
            UpdateFiles();

            try
            {
                _client.Ch.UpdateFiles();
            }
            catch
            {
            }

            DispatchInvoke(() => {
                MessageBox.Show(bOk ? Properties.Resources.TransferComplete : Properties.Resources.AnErrorOccurredDuringTransfer);
            });
        }

        private (System.ServiceModel.Channels.Binding, Uri) GetBindingAndURI(IPAddress IP)
        {
            NetTcpBinding tcpBinding = GetTcpBinding();
            Uri url = new Uri($"net.tcp://{IP}:8000/LorbeVanHost");

            return (tcpBinding, url);
        }

        //Not used anymore
        private BasicHttpBinding GetHttpBinding()
        {
            return new BasicHttpBinding()
            {
                Name = "LorbeVanHostHttpStreaming",
                TransferMode = TransferMode.Streamed,
                MaxReceivedMessageSize = 67108864,
                Security = new BasicHttpSecurity()
                {
                    Transport = new HttpTransportSecurity()
                    {
                        ClientCredentialType = HttpClientCredentialType.None,
                        ProxyCredentialType = HttpProxyCredentialType.None,
                        Realm = ""
                    },
                    Message = new BasicHttpMessageSecurity()
                    {
                        ClientCredentialType = BasicHttpMessageCredentialType.Certificate,
                        AlgorithmSuite = System.ServiceModel.Security.SecurityAlgorithmSuite.Default
                    }
                }
            };
        }

        /// <summary>
        /// Client and host both take their binding from here. Streamed mode with message and buffer
        /// limits of int.MaxValue (2147483647) lets a whole file travel as one byte array in a
        /// message. Reliable sessions are off, and at most 10 connections and 10 pending accepts
        /// are allowed.
        /// </summary>
        private NetTcpBinding GetTcpBinding()
        {
            return new NetTcpBinding()
            {
                TransferMode = TransferMode.Streamed,
                TransactionFlow = false,
                TransactionProtocol = TransactionProtocol.OleTransactions,
                HostNameComparisonMode = HostNameComparisonMode.StrongWildcard,
                ListenBacklog = 10,
                MaxReceivedMessageSize = 2147483647,
                MaxBufferPoolSize = 2147483647,
                MaxBufferSize = int.MaxValue,
                MaxConnections = 10,
                ReaderQuotas = new XmlDictionaryReaderQuotas()
                {
                    MaxDepth = 32,
                    MaxStringContentLength = int.MaxValue,
                    MaxArrayLength = int.MaxValue,
                    MaxBytesPerRead = 4096,
                    MaxNameTableCharCount = int.MaxValue
                },
                ReliableSession = new OptionalReliableSession()
                {
                    Ordered = true,
                    Enabled = false
                },
                Security = new NetTcpSecurity()
                {
                    Mode = SecurityMode.None,
                    Message = new MessageSecurityOverTcp()
                    {
                        ClientCredentialType = MessageCredentialType.None
                    },
                    Transport = new TcpTransportSecurity()
                    {
                        ClientCredentialType = TcpClientCredentialType.None
                    }
                }
            };
        }

        private Uri GetUriForIP(IPAddress IP)
        {
            return new Uri($"net.tcp://{IP}:8000/LorbeVanHost");
        }

        /// <summary>
        /// Replaces any existing hosts with one host for this window instance, listening on all
        /// interfaces. Passing the instance to ServiceHost requires the InstanceContextMode.Single
        /// behavior on the class, and ConcurrencyMode.Single lets only one incoming call run at a
        /// time. Callers open the host on the UI thread; with WCF's default use of the
        /// synchronization context, incoming calls then run on that thread and may touch the grids.
        /// Errors are only written to the console, which leaves the list empty and the address list
        /// showing (N).
        /// </summary>
        private void CreateServiceHost()
        {
            _serviceHosts.ForEach(host => {
                host.Abort();
                host.Close();
            });
            _serviceHosts.Clear();

            try
            {
                ServiceHost host = new ServiceHost(this);
                (var binding, var url) = GetBindingAndURI(IPAddress.Parse("0.0.0.0"));
                host.AddServiceEndpoint(typeof(IFileTransfer), binding, url);
                host.Open();
                _serviceHosts.Add(host);
            }
            catch(Exception ex)
            {
                Console.WriteLine("ERROR: CreateServiceHost: " + ex.Message);
            }
        }

        /// <summary>
        /// Answers discovery probes. It binds UDP port 8001, and its 2-second receive timeout wakes
        /// it at least every two seconds to check for cancellation. A probe from a non-local
        /// address is answered by broadcasting the reply string to port 8000 from a socket bound to
        /// the local address that routes to the sender; the detector learns this copy's address
        /// from the reply's source. While input is disabled, it sleeps instead of receiving.
        /// </summary>
        private bool ListenForUDP()
        {
            bool bSuccess = false;

            UdpClient udp = new UdpClient(UDP_FIND_SERVER_PORT);
            udp.Client.SendTimeout = 2000;
            udp.Client.ReceiveTimeout = 2000;
            byte[] UdpFindServerResponse = Encoding.ASCII.GetBytes(UDP_FIND_SERVER_RESPONSE);

            while (!_udpListenerCancelSource.IsCancellationRequested)
            {//Stop listening if disabled by others when they are doing something else
                if (!IsUserInputEnabled)
                {
                    Thread.Sleep(1000);
                    continue;
                }

                try
                {
                    IPEndPoint RemoteIpEndPoint = new IPEndPoint(IPAddress.Any, UDP_FIND_SERVER_PORT);
                    Byte[] ReceiveBytes = udp.Receive(ref RemoteIpEndPoint);
                    string ReceiveString = Encoding.ASCII.GetString(ReceiveBytes);

                    // Probes from this machine's own addresses are ignored, so a copy's own
                    // broadcast never gets answered by itself.
                    if ((ReceiveString == UDP_FIND_SERVER) && (!IsLocalIpAddress(RemoteIpEndPoint.Address.ToString())))
                    {//Got something, is it for us?
                        //Send it back so they know we are here...
                        try
                        {
                            string LocalIP = GetLocalIPForRemoteIP(RemoteIpEndPoint.Address.ToString());
                            StatusText = $"Replying to detect from {RemoteIpEndPoint.Address.ToString()} on {LocalIP}";

                            if (IPAddress.TryParse(LocalIP, out IPAddress ip))
                            {
                                using (UdpClient udp2 = new UdpClient(new IPEndPoint(ip, UDP_FIND_SERVER_RESPONSE_PORT)))
                                {
                                    udp2.EnableBroadcast = true;
                                    udp2.Send(UdpFindServerResponse, UdpFindServerResponse.Length, new IPEndPoint(IPAddress.Broadcast, UDP_FIND_SERVER_RESPONSE_PORT));
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine(ex.ToString());
                            StatusText = "Error sending response on " + RemoteIpEndPoint.Address.ToString();
                        }
                    }
                }
                catch (SocketException ex)
                {
                    Console.WriteLine(ex.ToString());

                    // A receive timeout is the normal idle case. It only sets the waiting text
                    // when no connection is open and no operation is running.
                    if (ex.SocketErrorCode == SocketError.TimedOut)
                    {
                        if ((_client == null) || (_client.State != CommunicationState.Opened))
                        {
                            if (IsUserInputEnabled)
                            {
                                StatusText = "Waiting for remote connection...";
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                }
            }

            // Reached only after cancellation. Closing the socket here releases port 8001.
            udp.Close();

            return bSuccess;
        }

        /// <summary>
        /// Refreshes the address and host-state list once a second until cancelled.
        /// Dispatcher.Invoke blocks this pool thread until the UI thread has run the update.
        /// </summary>
        private bool CheckConnectionStatus()
        {
            while (!_connectionStatusCancelSource.IsCancellationRequested)
            {
                Thread.Sleep(1000);

                this.Dispatcher.Invoke(() => {
                    UpdateLocalIPs();
                });
            }

            return false;
        }

        /// <summary>
        /// Detector side of discovery. For each IPv4 address of this host, it broadcasts the probe
        /// from a socket bound to that address, then listens on UDP port 8000 for up to two
        /// seconds. The first exact reply wins: its source becomes RemoteIPAddress and is saved,
        /// both connection directions are opened, and detection stops. A failed send skips the
        /// wait. With no reply, the status names the address and the next one is tried, so n
        /// addresses can take about 2n seconds.
        /// </summary>
        private void DoDetect()
        {
            foreach (IPAddress IP in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
            {
                if (IP.AddressFamily == AddressFamily.InterNetwork)
                {
                    StatusText = $"Detecting on {IP.ToString()}...";
                    bool bDetectHasAValue = false;
                    bool bRemoteResponseHasAValue = false;
                    try
                    {
                        using (UdpClient udp = new UdpClient(new IPEndPoint(IP, 0)))
                        {
                            udp.Client.SendTimeout = 2000;
                            udp.Client.ReceiveTimeout = 2000;
                            udp.EnableBroadcast = true;

                            Byte[] request = Encoding.ASCII.GetBytes(UDP_FIND_SERVER);
                            udp.Send(request, request.Length, new IPEndPoint(IPAddress.Broadcast, UDP_FIND_SERVER_PORT));
                            bDetectHasAValue = true;
                        }
                    }
                    catch (Exception iex)
                    {
                        Console.WriteLine(iex.Message);
                    }

                    if (bDetectHasAValue)
                    {//Now wait for it to come back
                        string DataStr = null;
                        IPEndPoint source = new IPEndPoint(IPAddress.Any, UDP_FIND_SERVER_RESPONSE_PORT);

                        try
                        {
                            using (UdpClient udp = new UdpClient(source))
                            {
                                udp.Client.SendTimeout = 2000;
                                udp.Client.ReceiveTimeout = 2000;
                                udp.EnableBroadcast = true;
                                byte[] ReceiveBytes = udp.Receive(ref source);
                                DataStr = Encoding.ASCII.GetString(ReceiveBytes);
                                bRemoteResponseHasAValue = true;
                            }
                        }
                        catch (Exception iex)
                        {
                            Console.WriteLine(iex.Message);
                        }

                        if (DataStr == UDP_FIND_SERVER_RESPONSE)
                        {
                            StatusText = $"Connecting to {source.Address.ToString()}";
                            RemoteIPAddress = source.Address;
                            Settings.Default.LastRemoteIP = RemoteIPAddressStr;
                            Settings.Default.Save();
                            DoConnectToRemote();
                            DoConnectRemoteToLocal(source.Address.ToString());
                            return;//Get out of here!
                        }
                    }

                    if (!bRemoteResponseHasAValue)
                    {
                        StatusText = $"Unable to detect on {IP.ToString()}...";
                    }
                }
            }
        }

        private string DoTCPListen(IPAddress LocalIP, int Port, out IPEndPoint RemoteIpEndPoint)
        {
            RemoteIpEndPoint = null;

            TcpListener serverSocket = null;
            TcpClient clientSocket = null;
            string ret = null;

            try
            {
                serverSocket = new TcpListener(LocalIP, Port);
                serverSocket.Server.ReceiveTimeout = 2000;
                serverSocket.Start();

                DateTime start = DateTime.UtcNow;
                while (!serverSocket.Pending() && (DateTime.UtcNow - start < TimeSpan.FromSeconds(3)))
                {
                    System.Threading.Thread.Sleep(10);
                }

                if (serverSocket.Pending())
                {
                    clientSocket = serverSocket.AcceptTcpClient();
                    using (var stream = clientSocket.GetStream())
                    {
                        using (var reader = new System.IO.StreamReader(stream))
                        {
                            ret = reader.ReadToEnd();
                        }
                    }
                    RemoteIpEndPoint = clientSocket.Client.RemoteEndPoint as IPEndPoint;
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.Message);
            }
            finally
            {
                clientSocket?.Close();
                serverSocket?.Stop();
            }

            return ret;
        }

        private void DoTCPSend(IPAddress RemoteIP, int Port, string Data)
        {
            try
            {
                TcpClient clientSocket = new TcpClient(RemoteIP.ToString(), Port);
                byte[] outStream = System.Text.Encoding.ASCII.GetBytes(Data);
                NetworkStream serverStream = clientSocket.GetStream();
                serverStream.Write(outStream, 0, outStream.Length);
                serverStream.Close();
                clientSocket.Close();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                StatusText = "Error sending response to " + RemoteIP.ToString();
            }
        }

        /// <summary>
        /// Detection runs on a pool task, since each local address can wait two seconds for a
        /// reply.
        /// </summary>
        private void Detect_Button_Click(object sender, RoutedEventArgs e)
        {
            Task DoSetup = new Task(
            () => {
                IsUserInputEnabled = false;
                DoDetectRemote();
                IsUserInputEnabled = true;
            });
            DoSetup.Start();
        }

        /// <summary>
        /// Refreshes the address list and rebuilds the service host on the UI thread before
        /// detecting, so a peer that answers can connect to a freshly opened host.
        /// </summary>
        private void DoDetectRemote()
        {
            UpdateLocalIPs();
            DispatchInvoke(() => {
                CreateServiceHost();
            });
            DoDetect();
        }

        private string GetLocalIPForRemoteIP(string RemoteIP)
        {
            string NetworkAdapterIP = null;

            try
            {
                using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.IP))
                {
                    socket.Connect(RemoteIP, 65530);
                    NetworkAdapterIP = (socket.LocalEndPoint as IPEndPoint).Address.ToString();
                }
            }
            catch
            {
                
            }

            return NetworkAdapterIP;
        }

        /// <summary>
        /// Called with an IP string, which resolves to itself. Returns true when that address is
        /// loopback or one of this host's DNS addresses, and false on any resolution error.
        /// </summary>
        public static bool IsLocalIpAddress(string host)
        {
            try
            {
                // get host IP addresses
                IPAddress[] hostIPs = Dns.GetHostAddresses(host);
                // get local IP addresses
                IPAddress[] localIPs = Dns.GetHostAddresses(Dns.GetHostName());

                // test if any host IP equals to any local IP or to localhost
                foreach (IPAddress hostIP in hostIPs)
                {
                    // is localhost
                    if (IPAddress.IsLoopback(hostIP)) return true;

                    // is local address
                    foreach (IPAddress localIP in localIPs)
                    {
                        if (hostIP.Equals(localIP)) return true;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// The typed address is saved before connecting, whether or not the connection then
        /// succeeds.
        /// </summary>
        private void Connect_Button_Click(object sender, RoutedEventArgs e)
        {
            Settings.Default.LastRemoteIP = RemoteIPAddressStr;
            Settings.Default.Save();

            Task DoSetup = new Task(
            () => {
                IsUserInputEnabled = false;
                DoConnect();
                IsUserInputEnabled = true;
            });
            DoSetup.Start();
        }

        /// <summary>
        /// Opens this copy's client to the peer, then asks the peer to open its client back to this
        /// copy. The second step does nothing unless the first left the client open.
        /// </summary>
        private void DoConnect()
        {
            DoConnectToRemote();
            DoConnectRemoteToLocal(RemoteIPAddress.ToString());
        }

        /// <summary>
        /// Replaces any existing client with one bound to RemoteIPAddress with a 3-second open
        /// timeout. A failed Open aborts the client but leaves it assigned, so later checks fail on
        /// its State rather than on null. On success, the remote list is fetched with a rescan on
        /// the peer; otherwise a message box reports the failure.
        /// </summary>
        private void DoConnectToRemote()
        {
            if (RemoteIPAddress != null)
            {
                _client?.Close();

                (var binding, var url) = GetBindingAndURI(RemoteIPAddress);
                binding.OpenTimeout = TimeSpan.FromSeconds(3);
                _client = new TransferClient(
                    binding,
                    new EndpointAddress(url)
                    );

                StatusText = "Connecting to: " + RemoteIPAddressStr + "...";

                try
                {
                    _client?.Open();
                }
                catch
                {
                    _client.Abort();
                }

                if ((_client != null) && (_client.State == CommunicationState.Opened))
                {
                    DispatchInvoke(() => {
                        UpdateRemoteFileList(true);
                    });
                }
                else
                {
                    DispatchInvoke(() => {
                        MessageBox.Show(Properties.Resources.Connect_FailedToConnectToRemote);
                    });
                }
            }
        }

        /// <summary>
        /// Finds the local address that routes to the peer and sends it through
        /// SetIpAddressAndConnect, so the peer opens its own client back to that address. If that
        /// call throws, this side's client is closed and cleared too, so this side does not stay
        /// half-connected. With no routable local address, nothing is sent and no message is shown.
        /// </summary>
        private void DoConnectRemoteToLocal(string RemoteIPStr)
        {
            if ((_client != null) && (_client.State == CommunicationState.Opened))
            {
                string NetworkAdapterIP = GetLocalIPForRemoteIP(RemoteIPStr);
                StatusText = string.Format(Properties.Resources.Connect_ConnectingToRemoteIPFromLocalIPFmt, RemoteIPStr, NetworkAdapterIP);

                if ((!string.IsNullOrEmpty(NetworkAdapterIP)) && IPAddress.TryParse(NetworkAdapterIP, out IPAddress ip))
                {
                    try
                    {
                        _client.Ch.SetIpAddressAndConnect(ip);
                        StatusText = "";
                        DispatchInvoke(() => {
                            MessageBox.Show(Properties.Resources.Connect_SuccessfullyConnectedToRemote);
                        });
                    }
                    catch
                    {
                        DispatchInvoke(() => {
                            MessageBox.Show(Properties.Resources.Connect_FailedToConnectToRemote);
                        });
                        _client?.Close();
                        _client = null;
                    }
                }
            }
        }

        /// <summary>
        /// Resolves RelativePath against BaseFolder and throws UnauthorizedAccessException when the
        /// result falls outside it. The base gets a trailing separator so that a base of C:\Data
        /// does not accept C:\DataOld\x. With base D:\Install\, "sub\a.txt" gives
        /// D:\Install\sub\a.txt, while "..\a.txt" resolves to D:\a.txt and throws. A rooted
        /// RelativePath replaces the base in Path.Combine and is rejected the same way. An empty
        /// base means the current directory, and a null base throws from GetFullPath.
        /// </summary>
        private static string GetPathInsideFolder(string BaseFolder, string RelativePath)
        {
            string Separator = Path.DirectorySeparatorChar.ToString();
            string FullBase = Path.GetFullPath(BaseFolder == string.Empty ? "." : BaseFolder);
            if (!FullBase.EndsWith(Separator))
            {
                FullBase += Separator;
            }

            string FullPath = Path.GetFullPath(Path.Combine(FullBase, RelativePath ?? string.Empty));
            // The second test accepts a result equal to the base itself without its trailing
            // separator.
            if (!FullPath.StartsWith(FullBase, StringComparison.OrdinalIgnoreCase) && !string.Equals(FullPath + Separator, FullBase, StringComparison.OrdinalIgnoreCase))
            {
                throw new UnauthorizedAccessException("Path <" + RelativePath + "> is outside of the target folder.");
            }
            return FullPath;
        }

        /// <summary>
        /// Tests writability by creating a randomly named file in dirPath with DeleteOnClose, so
        /// the file disappears when the using block disposes it. Any failure returns false, unless
        /// throwIfFails asks for the exception instead.
        /// </summary>
        public bool IsDirectoryWritable(string dirPath, bool throwIfFails = false)
        {
            try
            {
                using (var fs = File.Create(
                    Path.Combine(
                        dirPath,
                        Path.GetRandomFileName()
                    ),
                    1,
                    FileOptions.DeleteOnClose)
                )
                {
                }
                return true;
            }
            catch
            {
                if (throwIfFails)
                    throw;
                else
                    return false;
            }
        }
        #endregion

        #region Remote Onboard Install
        private void SetupRemoteOnboardInstall_Button_Click(object sender, RoutedEventArgs e)
        {
            Task DoSetup = new Task(
            () => {
                IsUserInputEnabled = false;
                SetupRemoteOnboardInstall();
                IsUserInputEnabled = true;
            });
            DoSetup.Start();
        }

        /// <summary>
        /// Prepares a remote onboard machine for installs. A peer reporting interface rev 0, which
        /// includes a failed query, just receives the two utility files, and the user is told to
        /// follow manual instructions. From rev 1 on, the peer's mode decides: a plain PC is
        /// refused; an installed copy receives the files and is then swapped to the installer copy;
        /// an installer copy is first swapped to the installed copy, receives the files, and is
        /// swapped back. Each swap closes the link, waits 5 seconds and reconnects. The template
        /// instructions stay visible on any failure.
        /// </summary>
        private void SetupRemoteOnboardInstall()
        {
            if (!CanStartTransfer())
            {
                return;
            }

            int InterfaceRev = Remote_GetInterfaceRev();
            if (InterfaceRev == 0)
            {//File Transfer Rev 0
                TransferOnboardUtilFilesToRemote(bSilent:false);
                DispatchInvoke(() => {
                    // The lambda returns the assigned value, so the Func overload of
                    // DispatchInvoke runs and its result is discarded.
                    return OnboardInstallRtmsTemplateInstructionsVisibility = Visibility.Visible;
                });
                DispatchInvoke(() => {
                    MessageBox.Show(Properties.Resources.PleaseFollowSetupInstructions_msgbox);
                });
            }
            else if (InterfaceRev >= 1)
            {
                bool bShowTemplateInstructions = true;

                string RemotePCOnboardMode = Remote_GetPCOnboardMode();
                if (RemotePCOnboardMode == UtilType_PC)
                {
                    DispatchInvoke(() => {
                        MessageBox.Show(Properties.Resources.RemoteIsNotOnboard_msgbox);
                    });
                }
                else if (RemotePCOnboardMode == UtilType_InstalledOnboard)
                {
                    if (TransferOnboardUtilFilesToRemote(bSilent:true))
                    {
                        if (Remote_CanSwapOnboardApp())
                        {
                            if (Remote_SwapOnboardApp())
                            {
                                try
                                {
                                    _client?.Close();
                                    _client = null;
                                }
                                catch
                                {
                                    //Ignore issues
                                }
                                // The peer closes itself and starts the other executable. Five
                                // seconds is the time allowed before reconnecting to the same
                                // RemoteIPAddress; a slower restart shows up as a failed
                                // DoConnect.
                                Thread.Sleep(5000);
                                DoConnect();

                                if ((_client != null) && (_client.State == CommunicationState.Opened))
                                {
                                    bShowTemplateInstructions = false;
                                }
                                else
                                {
                                    Console.WriteLine("HERE");
                                }
                            }
                            else
                            {
                                Console.WriteLine("HERE");
                            }
                        }
                        else
                        {
                            Console.WriteLine("HERE");
                        }
                    }
                    else
                    {
                        Console.WriteLine("HERE");
                    }
                }
                else if (RemotePCOnboardMode == UtilType_OnboardInstaller)
                {
                    if (Remote_CanSwapOnboardApp())
                    {
                        if (Remote_SwapOnboardApp())
                        {
                            try
                            {
                                _client?.Close();
                                _client = null;
                            }
                            catch
                            {
                                //Ignore issues
                            }
                            Thread.Sleep(5000);
                            DoConnect();

                            if ((_client != null) && (_client.State == CommunicationState.Opened))
                            {
                                if (TransferOnboardUtilFilesToRemote(bSilent: true))
                                {
                                    if (Remote_CanSwapOnboardApp())
                                    {
                                        if (Remote_SwapOnboardApp())
                                        {
                                            bShowTemplateInstructions = false;

                                            try
                                            {
                                                _client?.Close();
                                                _client = null;
                                            }
                                            catch
                                            {
                                                //Ignore issues
                                            }
                                            Thread.Sleep(5000);
                                            DoConnect();

                                            if ((_client == null) || (_client.State != CommunicationState.Opened))
                                            {
                                                DispatchInvoke(() => {
                                                    MessageBox.Show(Properties.Resources.AutoConnectFailed_ConnectWithRemote_msgbox);
                                                });
                                            }
                                            else
                                            {
                                                Console.WriteLine("HERE");
                                            }
                                        }
                                        else
                                        {
                                            Console.WriteLine("HERE");
                                        }
                                    }
                                    else
                                    {
                                        Console.WriteLine("HERE");
                                    }
                                }
                                else
                                {
                                    Console.WriteLine("HERE");
                                }
                            }
                            else
                            {
                                Console.WriteLine("HERE");
                            }
                        }
                        else
                        {
                            Console.WriteLine("HERE");
                        }
                    }
                }
                else
                {
                    Console.WriteLine("HERE");
                }

                DispatchInvoke(() => {
                    return OnboardInstallRtmsTemplateInstructionsVisibility = bShowTemplateInstructions ? Visibility.Visible : Visibility.Collapsed;
                });

                if (bShowTemplateInstructions)
                {
                    DispatchInvoke(() => {
                        MessageBox.Show(Properties.Resources.PleaseFollowSetupInstructions_msgbox);
                    });
                }
            }
            else
            {
                Console.WriteLine("HERE");
            }
        }

        /// <summary>
        /// Pushes one file into the peer's working folder through Push. Returns true only for a
        /// success status, and false for any exception, including a file that cannot be read.
        /// </summary>
        private bool TransferFile(string filePath)
        {
            bool ret = false;
            try
            {
                OnboardFileInfo item = new OnboardFileInfo(new FileInfo(filePath));
                FileTransferRequest request = new FileTransferRequest()
                {
                    FileName = item.Name,
                    LastWriteTime = item.LastWriteTime,
                    Content = File.ReadAllBytes(item.FullName)
                };
                FileTransferResponse response = _client.Ch.Push(request);

                StatusText = (response.ResponseStatus == FileTransfer.RESPONSE_STATUS_SUCCESS ? string.Format(Properties.Resources.FileTransferStatus_SuccessFmt, item.Name) : string.Format(Properties.Resources.FileTransferStatus_FailedFmt, item.Name));
                ret = (response.ResponseStatus == FileTransfer.RESPONSE_STATUS_SUCCESS);
            }
            catch
            {

            }
            return ret;
        }

        /// <summary>
        /// Sends two fixed files from this executable's folder. &amp;= keeps going after a failure,
        /// so both files are always attempted, and the result is true only if both succeed. The
        /// confirmation box appears only when bSilent is false and both succeeded.
        /// </summary>
        private bool TransferOnboardUtilFilesToRemote(bool bSilent)
        {
            bool ret = true;

            if (!CanStartTransfer())
            {
                return false;
            }

            string AppFolder = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            ret &= TransferFile(AppFolder + "\\RUN_UPDATED_FILE_TRANSFER.PrilelixXml");
            ret &= TransferFile(AppFolder + "\\LorbeVan.exe");

            if (ret && !bSilent)
            {
                DispatchInvoke(() => {
                    MessageBox.Show(Properties.Resources.TransferComplete);
                });
            }

            return ret;
        }

        /// <summary>
        /// Shows a modeless progress window that owns a cancellation source, then runs the install
        /// transfer on the thread pool. Progress&lt;T&gt; is created here on the UI thread, so each
        /// report is posted back to that thread. Cancellation surfaces as
        /// OperationCanceledException from the transfer loop. The finally block always re-enables
        /// input and closes the window.
        /// </summary>
        private void RunOnboardInstall_Button_Click(object sender, RoutedEventArgs e)
        {
            System.Threading.CancellationTokenSource cts = new System.Threading.CancellationTokenSource();
            ProgressWindow progressWindow = new ProgressWindow(cts);

            var progress = new Progress<(int percent, string message)>(report =>
            {
                progressWindow.UpdateProgress(report.percent, report.message);
            });

            progressWindow.Owner = this;
            progressWindow.Show();

            Task.Run(() =>
            {
                try
                {
                    IsUserInputEnabled = false;
                    TransferAndInstallOnboardFiles(progress, cts.Token);
                }
                catch (OperationCanceledException)
                {
                    DispatchInvoke(() => {
                        MessageBox.Show("Transfer cancelled.");
                    });
                }
                catch (Exception ex)
                {
                    DispatchInvoke(() => {
                        MessageBox.Show(Properties.Resources.AnErrorOccurredDuringTransfer + Environment.NewLine + Environment.NewLine + ex.Message);
                    });
                }
                finally
                {
                    IsUserInputEnabled = true;
                    DispatchInvoke(() => {
                        progressWindow.Close(); // Always close progress dialog
                    });
                }
            });
        }

        /// <summary>
        /// Runs on a pool thread. It proceeds only when connected, the peer reports the installer
        /// mode, the user picks an existing folder holding the install batch file, that folder is
        /// not empty, and the peer confirms enough space. It then pushes the whole tree, stopping
        /// at the first failure, and starts the peer's install only if no copy failed.
        /// </summary>
        private void TransferAndInstallOnboardFiles(IProgress<(int percent, string message)> progress, CancellationToken token)
        {
            if (!CanStartTransfer())
            {
                return;
            }

            if (Remote_GetPCOnboardMode() != UtilType_OnboardInstaller)
            {
                DispatchInvoke(() => {
                    MessageBox.Show(Properties.Resources.RemoteIsNotOnboardInstaller_msgbox);
                });
                return;
            }

            string installFolder = null;
            // The folder dialog is modal UI, so it runs through DispatchInvoke. A trailing
            // backslash is added so later Replace calls turn full paths into relative ones without
            // a leading separator. For example, base C:\Pkg\ and file C:\Pkg\bin\a.dll give
            // bin\a.dll.
            DispatchInvoke(() => {
                OnboardInstallFailedCopies.Clear();
                using (var fbd = new System.Windows.Forms.FolderBrowserDialog())
                {
                    fbd.SelectedPath = Settings.Default.LastOnboardInstallFolder;
                    System.Windows.Forms.DialogResult result = fbd.ShowDialog();

                    if (result == System.Windows.Forms.DialogResult.OK && !string.IsNullOrWhiteSpace(fbd.SelectedPath) && Directory.Exists(fbd.SelectedPath))
                    {
                        Settings.Default.LastOnboardInstallFolder = fbd.SelectedPath;
                        Settings.Default.Save();
                        installFolder = fbd.SelectedPath;

                        if (!installFolder.EndsWith("\\"))
                        {
                            installFolder += "\\";
                        }
                    }
                }
            });

            if (string.IsNullOrWhiteSpace(installFolder))
            {//User pressed cancel
                return;
            }

            if (!Directory.Exists(installFolder))
            {
                return;
            }

            if (!File.Exists(installFolder + "SmrtChain.bat"))
            {//We expect the selected install folder to have certain files in it
                DispatchInvoke(() => {
                    MessageBox.Show(Properties.Resources.InvalidOnboardInstallFolderSelected_msgbox);
                });
                return;
            }

            // A folder whose files hold no bytes at all ends the operation silently here.
            long InstallSizeInBytes = DirSize(new DirectoryInfo(installFolder));
            if (InstallSizeInBytes == 0)
            {
                return;
            }

            StatusInfo status = new StatusInfo();
            try
            {
                // If the call throws, the freshly constructed StatusInfo is checked instead. The
                // peer compares this size against its free space.
                status = _client.Ch.CanTransferOnboardInstall(InstallSizeInBytes);
            }
            catch
            {
            }

            if (!status.Success)
            {
                DispatchInvoke(() => {
                    MessageBox.Show(Properties.Resources.AnErrorOccurredDuringTransfer + Environment.NewLine + Environment.NewLine + status.Message);
                });
                return;
            }

            bool bOk = true;
            // The count walks the tree the same way the transfer does, so FilesTransferred reaches
            // TotalNumFiles exactly when every file has been sent.
            int TotalNumFiles = CountOnboardInstallFiles(new DirectoryInfo(installFolder));
            int FilesTransferred = 0;
            TransferOnboardFolderFiles(installFolder, new DirectoryInfo(installFolder), ref bOk, progress, token, TotalNumFiles, ref FilesTransferred);
            
            // Success is judged by the failure list rather than by bOk. Entries are added
            // synchronously on the UI thread, so the count is already current here.
            if (OnboardInstallFailedCopies.Count == 0)
            {
                StatusText = Properties.Resources.TransferComplete;
            }
            else
            {
                DispatchInvoke(() => {
                    MessageBox.Show(Properties.Resources.AnErrorOccurredDuringTransfer);
                });
                return;
            }

            try
            {
                _client.Ch.DoOnboardInstall();
                DispatchInvoke(() => {
                    MessageBox.Show(Properties.Resources.TransferCompleteInstallRunning);
                });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Recursively counts every file under CurrentDir, including the directory's own files. It
        /// is used only to scale progress percentages.
        /// </summary>
        private int CountOnboardInstallFiles(DirectoryInfo CurrentDir)
        {
            int TotalCount = CurrentDir.GetFiles().Length;
            foreach (var SubDir in CurrentDir.GetDirectories())
            {
                TotalCount += CountOnboardInstallFiles(SubDir);
            }
            return TotalCount;
        }

        /// <summary>
        /// Pushes one directory, depth-first. The peer is first asked to create the directory's
        /// relative folder; the path is empty for the base, which maps to the install directory
        /// itself. Then each file is reported and pushed, and then each subdirectory recurses. The
        /// first failed file is added to OnboardInstallFailedCopies, clears bOk and ends the whole
        /// walk, because each caller returns once bOk is false. Cancellation is checked before each
        /// file and throws out through every level.
        /// </summary>
        private void TransferOnboardFolderFiles(string BaseInstallFolder, DirectoryInfo CurrentDir, ref bool bOk, IProgress<(int percent, string message)> progress, CancellationToken token, int TotalNumFiles, ref int FilesTransferred)
        {
            try
            {
                _client.Ch.CreateOnboardInstallFolder(CurrentDir.FullName.Replace(BaseInstallFolder, ""));
            }
            catch
            {
            }

            foreach (var f in CurrentDir.GetFiles())
            {
                token.ThrowIfCancellationRequested();

                FilesTransferred++;
                // Percent is reported before the push and truncated: file 3 of 8 gives (3 / 8) *
                // 100 = 37.5, cast to 37, and the last file gives 100.
                int percent = (int)(((double)FilesTransferred / TotalNumFiles) * 100);
                progress.Report((percent, $"Transferring item {FilesTransferred} of {TotalNumFiles}: {f.Name}"));

                try
                {
                    OnboardFileInfo item = new OnboardFileInfo(f);
                    string RelativePath = item.FullName.Replace(BaseInstallFolder, "");
                    FileTransferRequest request = new FileTransferRequest()
                    {
                        FileName = RelativePath,
                        LastWriteTime = item.LastWriteTime,
                        Content = File.ReadAllBytes(item.FullName)
                    };
                    FileTransferResponse response = _client.Ch.PushOnboardInstallFile(request);

                    StatusText = (response.ResponseStatus == FileTransfer.RESPONSE_STATUS_SUCCESS ? string.Format(Properties.Resources.FileTransferStatus_SuccessFmt, f.Name) : string.Format(Properties.Resources.FileTransferStatus_FailedFmt, f.Name));

                    bOk = (response.ResponseStatus == FileTransfer.RESPONSE_STATUS_SUCCESS);
                    if (!bOk)
                    {
                        DispatchInvoke(() => {
                            OnboardInstallFailedCopies.Add(new OnboardInstallFailedFileInfo() { FileName = RelativePath, ErrorMsg = response.Message });
                        });
                        return;
                    }
                }
                catch (Exception ex)
                {
                    bOk = false;
                    DispatchInvoke(() => {
                        OnboardInstallFailedCopies.Add(new OnboardInstallFailedFileInfo() { FileName = f.FullName.Replace(BaseInstallFolder, ""), ErrorMsg = ex.Message });
                    });
                    return;
                }
            }

            foreach (var SubDir in CurrentDir.GetDirectories())
            {
                TransferOnboardFolderFiles(BaseInstallFolder, SubDir, ref bOk, progress, token, TotalNumFiles, ref FilesTransferred);
                if (!bOk)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Onboard, the temporary install files are removed locally. Elsewhere, the connected peer
        /// is asked to remove its own, with errors from that call ignored. The early return must
        /// re-enable input itself, because it skips the final line.
        /// </summary>
        private void RemoveTemporaryInstallFiles_Button_Click(object sender, RoutedEventArgs e)
        {
            Task DoSetup = new Task(
            () => {
                IsUserInputEnabled = false;

                if (IsOnboard)
                {//If we are onboard then we can just clean up when we are asked to
                    CleanupOnboardInstallFiles();
                    DispatchInvoke(() => {
                        MessageBox.Show(Properties.Resources.CleanupComplete);
                    });
                }
                else
                {//If we are asking an onboard to cleanup then we have to call its method.
                    if (!CanStartTransfer())
                    {
                        IsUserInputEnabled = true;
                        return;
                    }

                    try
                    {
                        _client.Ch.CleanupOnboardInstallFiles();
                        DispatchInvoke(() => {
                            MessageBox.Show(Properties.Resources.RemoteCleanupComplete);
                        });
                    }
                    catch
                    {
                    }
                }

                IsUserInputEnabled = true;
            });
            DoSetup.Start();
        }

        /// <summary>
        /// Recursively sums the file lengths under d. A missing directory makes GetFiles throw
        /// rather than count as zero, unlike FileSize.
        /// </summary>
        public static long DirSize(DirectoryInfo d)
        {
            long Size = 0;
            // Add file sizes.
            FileInfo[] fis = d.GetFiles();
            foreach (FileInfo fi in fis)
            {
                Size += fi.Length;
            }
            // Add subdirectory sizes.
            DirectoryInfo[] dis = d.GetDirectories();
            foreach (DirectoryInfo di in dis)
            {
                Size += DirSize(di);
            }
            return Size;
        }
        /// <summary>
        /// Returns 0 for a missing file or for one whose length cannot be read.
        /// </summary>
        public static long FileSize(string FilePath)
        {
            long Ret = 0;
            if (File.Exists(FilePath))
            {
                try
                {
                    Ret = new System.IO.FileInfo(FilePath).Length;
                }
                catch
                {
                }
            }
            return Ret;
        }

        /// <summary>
        /// Any exception yields 0, so the caller treats errors like interface rev 0.
        /// </summary>
        private int Remote_GetInterfaceRev()
        {
            int ret = 0;
            try
            {
                ret = _client.Ch.GetInterfaceRev();
            }
            catch
            {
            }
            return ret;
        }


        /// <summary>
        /// This copy reports interface rev 1. Peers treat any value of 1 or more as support for the
        /// mode query and for app swapping.
        /// </summary>
        public int GetInterfaceRev()
        {
            return 1;
        }

        /// <summary>
        /// Returns null on error, which matches none of the mode strings and falls into the final
        /// else of SetupRemoteOnboardInstall.
        /// </summary>
        private string Remote_GetPCOnboardMode()
        {
            string ret = null;
            try
            {
                ret = _client.Ch.GetPCOnboardMode();
            }
            catch
            {
            }
            return ret;
        }

        /// <summary>
        /// Reports PC when not onboard, the installer mode when running onboard from the installer
        /// folder, and the installed mode otherwise.
        /// </summary>
        public string GetPCOnboardMode()
        {
            if (IsOnboard)
            {
                if (!IsOnboardInstaller())
                {
                    return UtilType_InstalledOnboard;
                }
                else
                {
                    return UtilType_OnboardInstaller;
                }
            }
            else
            {
                return UtilType_PC;
            }
        }
        #endregion

        #region IFileTransfer Members        
        /// <summary>
        /// Called by the peer before any transfer. Returns false when no working folder was found
        /// or chosen, when the folder no longer exists, or when a test file cannot be created
        /// there.
        /// </summary>
        public bool CanTransferFiles()
        {
            return !string.IsNullOrEmpty(LocalWorkingDirectory) && Directory.Exists(LocalWorkingDirectory) && IsDirectoryWritable(LocalWorkingDirectory);
        }

        /// <summary>
        /// Optionally rescans the working folder first, then returns only names and write times.
        /// The peer fetches file content separately through Pull.
        /// </summary>
        public List<RemoteFileInfo> GetFileList(bool bUpdateLocal)
        {
            if (bUpdateLocal)
            {
                UpdateLocalFileList();
            }

            var ret = new List<RemoteFileInfo>();
            foreach (var WorkingFile in LocalFiles)
            {
                ret.Add(new RemoteFileInfo() { FileName = WorkingFile.Name, LastWriteTime = WorkingFile.LastWriteTime });
            }
            return ret;
        }

        /// <summary>
        /// Receives a file from the peer. A request that CheckFileTransferRequest does not mark
        /// valid is returned as is. The file is saved inside LocalWorkingDirectory, so a name that
        /// escapes the folder, or a null working folder, throws. Exceptions come back as an error
        /// response carrying the message rather than being thrown to the caller.
        /// </summary>
        public FileTransferResponse Push(FileTransferRequest FileToPush)
        {
            FileTransferResponse response = FileTransfer.CheckFileTransferRequest(FileToPush);
            if (response.ResponseStatus != FileTransfer.RESPONSE_STATUS_VALID)
            {
                return response;
            }

            try
            {
                FileTransfer.SaveFileStream(GetPathInsideFolder(LocalWorkingDirectory, FileToPush.FileName), new MemoryStream(FileToPush.Content), FileToPush.LastWriteTime);

                response = new FileTransferResponse()
                {
                    CreateAt = FileToPush.LastWriteTime,
                    FileName = FileToPush.FileName,
                    Message = "File was transferred.",
                    ResponseStatus = FileTransfer.RESPONSE_STATUS_SUCCESS
                };
            }
            catch (Exception ex)
            {
                response = new FileTransferResponse()
                {
                    CreateAt = DateTime.Now,
                    FileName = FileToPush.FileName,
                    Message = ex.Message,
                    ResponseStatus = FileTransfer.RESPONSE_STATUS_ERROR
                };
            }

            return response;
        }

        /// <summary>
        /// Serves a file to the peer from inside LocalWorkingDirectory. Errors, including a path
        /// outside the folder, return null Content with the message, which TransferRemoteToLocal
        /// treats as a retrieval error.
        /// </summary>
        public FileTransferRequest Pull(string FileToPull)
        {
            FileTransferRequest ret = new FileTransferRequest()
            {
                FileName = FileToPull,
            };

            try
            {
                string FilePath = GetPathInsideFolder(LocalWorkingDirectory, FileToPull);
                ret.Content = File.ReadAllBytes(FilePath);
                ret.LastWriteTime = File.GetLastWriteTime(FilePath);
            }
            catch(Exception ex)
            {
                ret.Content = null;
                ret.Message = ex.Message;
            }

            return ret;
        }

        /// <summary>
        /// Called by the peer during DoConnectRemoteToLocal. It stores the address the peer sent
        /// and opens this copy's client back to it, with input disabled meanwhile.
        /// </summary>
        public void SetIpAddressAndConnect(IPAddress RemoteIP)
        {
            IsUserInputEnabled = false;
            RemoteIPAddress = RemoteIP;
            DoConnectToRemote();
            IsUserInputEnabled = true;
        }

        /// <summary>
        /// Called locally and by the peer after transfers. It passes false so the peer does not
        /// rescan in turn, since this copy has just rescanned its own folder.
        /// </summary>
        public void UpdateFiles()
        {
            DispatchInvoke(() => {
                UpdateLocalFileList();
                UpdateRemoteFileList(false);
            });
        }
        #endregion

        #region Onboard Swap Methods
        private bool Remote_CanSwapOnboardApp()
        {
            bool ret = false;
            try
            {
                ret = _client.Ch.CanSwapOnboardApp();
            }
            catch
            {
            }
            return ret;
        }

        /// <summary>
        /// Only an onboard copy with both executables present can swap; every other case answers
        /// false.
        /// </summary>
        public bool CanSwapOnboardApp()
        {
            bool ret = false;
            if (IsOnboard)
            {
                ret = true;
                ret &= File.Exists(AppPath_OnboardInstaller);
                ret &= File.Exists(AppPath_InstalledOnboard);
            }
            return ret;
        }

        private bool Remote_SwapOnboardApp()
        {
            bool ret = false;
            try
            {
                _client.Ch.SwapOnboardApp();
                ret = true;
            }
            catch
            {
            }
            return ret;
        }

        /// <summary>
        /// Called by the peer. It sets the flag and closes this window, whose Closing handler
        /// restores adapters and starts the other executable. Off-board, the call does nothing.
        /// </summary>
        public void SwapOnboardApp()
        {
            if (IsOnboard)
            {
                _StartOtherOnboardOnClose = true;
                Close();
            }
        }
        #endregion

        #region Onboard Installer Methods
        /// <summary>
        /// Answers the peer's space check. It first deletes earlier temporary install files, then
        /// requires free space on D: above twice RequiredSize. Failing that, it adds the sizes of
        /// the installed application folder, two database files and two template folders to the
        /// free space, and tests again. For example, with 500 MB required and 800 MB free, 800 &gt;
        /// 1000 fails; with 400 MB of such files, 1200 &gt; 1000 succeeds.
        /// </summary>
        public StatusInfo CanTransferOnboardInstall(long RequiredSize)
        {
            StatusInfo ret = new StatusInfo();
            if (IsOnboard)
            {
                CleanupOnboardInstallFiles();
                DriveInfo drive = DriveInfo.GetDrives().Where(d => d.Name == @"D:\").FirstOrDefault();
                if (drive != null)
                {
                    long AvailableFreeSpace = drive.AvailableFreeSpace;
                    if (AvailableFreeSpace > RequiredSize * 2)
                    {
                        ret.Success = true;
                    }
                    else
                    {
                        long RaldaVoSize = DirSize(new DirectoryInfo(@"D:\Program Files\RaldaVo Inc\RaldaVo\"));
                        long OnboardSize = FileSize(@"D:\RaldaVo\Onboard.mdb");
                        long LookupSize = FileSize(@"D:\RaldaVo\LookupTables.mdb");
                        long RtmsTemplateSize = DirSize(new DirectoryInfo(@"D:\RaldaVo\RtmsTemplates\"));
                        long InstFormSize = DirSize(new DirectoryInfo(@"D:\RaldaVo\InstForms\"));
                        AvailableFreeSpace += RaldaVoSize;
                        AvailableFreeSpace += OnboardSize;
                        AvailableFreeSpace += LookupSize;
                        AvailableFreeSpace += RtmsTemplateSize;
                        AvailableFreeSpace += InstFormSize;

                        if (AvailableFreeSpace > RequiredSize * 2)
                        {
                            ret.Success = true;
                        }
                        else
                        {
                            ret.Success = false;
                            ret.Message = "Not enough space to transfer and install update.";
                        }
                    }
                }
                else
                {
                    ret.Success = false;
                    ret.Message = "Cannot get drive information for install drive.";
                }
            }
            else
            {
                ret.Success = false;
                ret.Message = "Cannot transfer Onboard files if remote is not running Onboard.";
            }
            return ret;
        }

        /// <summary>
        /// Creates FolderPath under the installer directory, confined by GetPathInsideFolder; an
        /// empty path maps to the installer directory itself. Success is set when the folder exists
        /// or was created. A path that escapes the directory lands in the catch and fails.
        /// </summary>
        public StatusInfo CreateOnboardInstallFolder(string FolderPath)
        {
            StatusInfo ret = new StatusInfo();
            if (IsOnboard)
            {
                try
                {
                    string NewFolderPath = GetPathInsideFolder(_OnboardInstallerDir, FolderPath);
                    if (System.IO.Directory.Exists(NewFolderPath))
                    {
                        ret.Success = true;
                    }
                    else if(System.IO.Directory.CreateDirectory(NewFolderPath).Exists)
                    {
                        ret.Success = true;
                    }
                }
                catch
                {
                    ret.Success = false;
                    ret.Message = "Could not create install folder: <" + FolderPath + ">";
                }
            }
            else
            {
                ret.Success = false;
                ret.Message = "Cannot transfer Onboard files if remote is not running Onboard.";
            }
            return ret;
        }

        /// <summary>
        /// Same flow as Push, except the target is the installer directory and FileName may include
        /// subfolders. The sender creates each folder through CreateOnboardInstallFolder before
        /// pushing its files.
        /// </summary>
        public FileTransferResponse PushOnboardInstallFile(FileTransferRequest FileToPush)
        {
            FileTransferResponse response = FileTransfer.CheckFileTransferRequest(FileToPush);
            if (response.ResponseStatus != FileTransfer.RESPONSE_STATUS_VALID)
            {
                return response;
            }

            try
            {
                FileTransfer.SaveFileStream(GetPathInsideFolder(_OnboardInstallerDir, FileToPush.FileName), new MemoryStream(FileToPush.Content), FileToPush.LastWriteTime);

                response = new FileTransferResponse()
                {
                    CreateAt = FileToPush.LastWriteTime,
                    FileName = FileToPush.FileName,
                    Message = "File was transferred.",
                    ResponseStatus = FileTransfer.RESPONSE_STATUS_SUCCESS
                };
            }
            catch (Exception ex)
            {
                response = new FileTransferResponse()
                {
                    CreateAt = DateTime.Now,
                    FileName = FileToPush.FileName,
                    Message = ex.Message,
                    ResponseStatus = FileTransfer.RESPONSE_STATUS_ERROR
                };
            }

            return response;
        }

        /// <summary>
        /// Starts the batch file from the installer directory if it exists, and returns without
        /// waiting for it. Off-board, nothing happens.
        /// </summary>
        public void DoOnboardInstall()
        {
            bool bOk = true;
            if (IsOnboard)
            {
                string MyPath = _OnboardInstallerDir + @"SmrtChain.bat";
                if (bOk && File.Exists(MyPath))
                {
                    System.Diagnostics.Process.Start(MyPath);
                }
            }
        }

        /// <summary>
        /// Deletes a file with the same name as the first utility file that
        /// TransferOnboardUtilFilesToRemote sends, at its fixed onboard path, then the whole
        /// installer directory. Errors are ignored so cleanup continues. Off-board, it does
        /// nothing.
        /// </summary>
        public void CleanupOnboardInstallFiles()
        {
            if (IsOnboard)
            {
                string UtilPath = @"D:\RaldaVo\RUN_UPDATED_FILE_TRANSFER.PrilelixXml";
                if (File.Exists(UtilPath))
                {
                    try
                    {
                        File.Delete(UtilPath);
                    }
                    catch
                    {
                        //ignore
                    }
                }

                if (Directory.Exists(_OnboardInstallerDir))
                {
                    try
                    {
                        Directory.Delete(_OnboardInstallerDir, true);
                    }
                    catch
                    {
                        //ignore
                    }
                }
            }
        }
        #endregion

        #region Code Generated Properties & Methods
        /// <summary>
        /// Stores the value and notifies only when it differs by the default equality comparer,
        /// running onChanged before raising PropertyChanged, and returns whether a change happened.
        /// Callers that pass "" raise the event with an empty name, which WPF treats as a change to
        /// every property.
        /// </summary>
        protected bool SetProperty<T>(ref T backingStore, T value, [CallerMemberName]string propertyName = "", Action onChanged = null)
        {
            if (EqualityComparer<T>.Default.Equals(backingStore, value))
                return false;

            backingStore = value;
            onChanged?.Invoke();
            OnPropertyChanged(propertyName);
            return true;
        }
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Does nothing without subscribers. Otherwise it raises the event synchronously on the
        /// calling thread, which may be a pool thread.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName]string propertyName = "")
        {
            if (PropertyChanged == null)
                return;

            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        public string LocalWorkingDirectory
        {
            get
            {
                return _localWorkingDirectory;
            }
            set
            {
                SetProperty(ref _localWorkingDirectory, value);
            }
        }
        public ObservableCollection<OnboardFileInfo> LocalFiles
        {
            get
            {
                return _localFiles;
            }
            set
            {
                SetProperty(ref _localFiles, value);
            }
        }
        public ObservableCollection<OnboardFileInfo> RemoteFiles
        {
            get
            {
                return _remoteFiles;
            }
            set
            {
                SetProperty(ref _remoteFiles, value);
            }
        }
        public string LocalIPAddressList
        {
            get
            {
                return _localIPAddressList;
            }
            set
            {
                SetProperty(ref _localIPAddressList, value);
            }
        }
        /// <summary>
        /// Also notifies RemoteIPAddressStr, since that text is derived from this value.
        /// </summary>
        public IPAddress RemoteIPAddress
        {
            get
            {
                return _remoteIPAddress;
            }
            set
            {
                SetProperty(ref _remoteIPAddress, value, onChanged: () => { OnPropertyChanged(nameof(RemoteIPAddressStr)); });
            }
        }
        public string RemoteIPAddressStr
        {
            set
            {
                if(IPAddress.TryParse(value, out IPAddress UserIP))
                {
                    RemoteIPAddress = UserIP;
                }
            }

            get
            {
                return _remoteIPAddress.ToString();
            }
        }
        /// <summary>
        /// Written from both the UI thread and pool threads. The empty name refreshes every binding
        /// on each change.
        /// </summary>
        public string StatusText
        {
            get
            {
                return _statusText;
            }
            set
            {
                SetProperty(ref _statusText, value, "");
            }
        }
        /// <summary>
        /// Toggled around every long operation, often from pool threads. ListenForUDP also reads it
        /// to pause discovery replies.
        /// </summary>
        public bool IsUserInputEnabled
        {
            get
            {
                return _isUserInputEnabled;
            }
            set
            {
                SetProperty(ref _isUserInputEnabled, value, "");
            }
        }
        #endregion
    }
}
