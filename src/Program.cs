/*
 * Starts the WPF desktop client as one instance per login session, sends unhandled UI and
 * background-task exceptions to a timestamped log file, and keeps the client's persisted state.
 * AppStore loads a JSON state file, falling back to its .bak copy, and decrypts the stored session
 * token with per-user DPAPI. Each mutating AppStore call rewrites the whole state through Save,
 * which writes a temp file and swaps it in. AppPaths supplies data and log locations, which an
 * environment variable can override. LogStore serializes appends under a lock and swallows its own
 * I/O failures.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using Microsoft.Win32;
using WpfApplication = System.Windows.Application;

namespace TelriVex.Windows
{
    internal static class Program
    {
        [STAThread]
        public static void Main()
        {
            // Forces TLS 1.2 for ServicePointManager-based HTTP calls in this process, and is set
            // before the window exists so it is in place before any request the window might make.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            bool createdNew;
            // The Local\ prefix scopes the named mutex to the current login session, so another
            // session can run its own copy; createdNew is false when a process in this session
            // already holds the name.
            using (Mutex mutex = new Mutex(true, @"Local\TelriVex.Windows.SingleInstance", out createdNew))
            {
                if (!createdNew)
                {
                    System.Windows.MessageBox.Show("TelriVex уже запущен.", "TelriVex", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                WpfApplication application = new WpfApplication();
                application.ShutdownMode = ShutdownMode.OnMainWindowClose;
                application.DispatcherUnhandledException += OnDispatcherUnhandledException;
                // Marking the exception observed after logging keeps it from escalating under
                // runtime settings that treat unobserved task exceptions as fatal.
                TaskScheduler.UnobservedTaskException += delegate(object sender, UnobservedTaskExceptionEventArgs e)
                {
                    LogStore.Write("Необработанная фоновая ошибка: " + e.Exception);
                    e.SetObserved();
                };
                application.Run(new MainWindow());
                // Keeps the mutex referenced until Run returns so it stays held while the window
                // is open; the using block then releases it at exit.
                GC.KeepAlive(mutex);
            }
        }

        private static void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            LogStore.Write("Необработанная ошибка интерфейса: " + e.Exception);
            System.Windows.MessageBox.Show("Произошла непредвиденная ошибка. Подробности записаны в журнал TelriVex.", "TelriVex", MessageBoxButton.OK, MessageBoxImage.Error);
            // Setting Handled keeps the dispatcher running, so the app carries on after the error
            // box instead of terminating.
            e.Handled = true;
        }
    }

    /// <summary>
    /// Owns the in-memory AppState and the plaintext session token; the token lives only in _token
    /// and is re-encrypted into State.ProtectedToken on every Save.
    /// </summary>
    internal sealed class AppStore
    {
        private readonly string _statePath;
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        /// <summary>
        /// Never null: every assignment uses string.Empty or a ?? fallback, and Unprotect returns
        /// empty on any failure.
        /// </summary>
        private string _token = string.Empty;
        public AppState State { get; private set; }
        public string Token { get { return _token; } }

        /// <summary>
        /// The directory is created first so Save has a target; a token that cannot be decrypted,
        /// for example one stored by a different Windows user, yields an empty token instead of an
        /// exception.
        /// </summary>
        public AppStore()
        {
            Directory.CreateDirectory(AppPaths.DataDirectory);
            _statePath = Path.Combine(AppPaths.DataDirectory, "state.json");
            State = LoadState();
            _token = Unprotect(State.ProtectedToken);
        }

        public void SetSession(AuthResult result)
        {
            // Only when a different, non-empty stored user id is replaced are the previous
            // account's pending link, mixed-payment and bonus data dropped; a first login with no
            // stored id keeps them.
            if (State.User != null && result != null && result.User != null && !string.IsNullOrWhiteSpace(State.User.Id) && State.User.Id != result.User.Id)
            {
                State.PendingTelegramLinkToken = string.Empty;
                State.PendingMixedPayment = null;
                State.PendingBonusRequests = new System.Collections.Generic.Dictionary<string, string>();
            }

            // A null result empties the token and user but, unlike ClearSession, keeps servers and
            // pending payment fields.
            _token = result == null ? string.Empty : (result.Token ?? string.Empty);
            State.ProtectedToken = Protect(_token);
            State.User = result == null || result.User == null ? new UserProfile() : result.User;
            State.LastSyncUtc = DateTime.UtcNow;
            Save();
        }

        public void UpdateUser(UserProfile user)
        {
            if (user == null) return;
            State.User = user;
            State.LastSyncUtc = DateTime.UtcNow;
            Save();
        }

        public void ClearSession()
        {
            _token = string.Empty;
            State.ProtectedToken = string.Empty;
            State.User = new UserProfile();
            State.Servers.Clear();
            State.SelectedServerId = string.Empty;
            State.PendingPaymentOrderId = string.Empty;
            State.PendingPaymentPlanId = string.Empty;
            State.PendingPaymentCreatedUtc = DateTime.MinValue;
            State.PendingTelegramLinkToken = string.Empty;
            State.PendingMixedPayment = null;
            State.PendingBonusRequests = new System.Collections.Generic.Dictionary<string, string>();
            Save();
        }

        /// <summary>
        /// Upserts by order id, compared case-insensitively; new records go to index 0 so the list
        /// stays newest first, and a blank planId on update keeps the stored plan. Example: with 20
        /// records, a new order is inserted at 0, the count becomes 21, and the loop removes index
        /// 20, leaving 20.
        /// </summary>
        public void RecordPayment(string orderId, string planId, string status)
        {
            if (string.IsNullOrWhiteSpace(orderId))
            {
                return;
            }

            PurchaseRecord item = State.PurchaseHistory.FirstOrDefault(value => string.Equals(value.OrderId, orderId, StringComparison.OrdinalIgnoreCase));
            if (item == null)
            {
                item = new PurchaseRecord { OrderId = orderId.Trim(), PlanId = planId ?? string.Empty, CreatedUtc = DateTime.UtcNow };
                State.PurchaseHistory.Insert(0, item);
            }
            else if (!string.IsNullOrWhiteSpace(planId))
            {
                item.PlanId = planId;
            }
            // Status is overwritten on every call; null becomes empty.
            item.Status = status ?? string.Empty;
            item.LastCheckedUtc = DateTime.UtcNow;
            while (State.PurchaseHistory.Count > 20)
            {
                State.PurchaseHistory.RemoveAt(State.PurchaseHistory.Count - 1);
            }
            Save();
        }

        /// <summary>
        /// Writes state.json.tmp first, then File.Replace swaps it in and keeps the previous file
        /// as state.json.bak, which LoadState reads if the main file fails. The first save has
        /// nothing to replace, so it moves the temp file. UTF8Encoding(false) writes no BOM, and
        /// I/O exceptions reach the caller.
        /// </summary>
        public void Save()
        {
            State.ProtectedToken = Protect(_token);
            string tempPath = _statePath + ".tmp";
            File.WriteAllText(tempPath, _json.Serialize(State), new UTF8Encoding(false));
            if (File.Exists(_statePath))
            {
                File.Replace(tempPath, _statePath, _statePath + ".bak");
            }
            else
            {
                File.Move(tempPath, _statePath);
            }
        }

        /// <summary>
        /// Prefers the machine-wide MachineGuid; if that is unreadable, a random seed is generated
        /// once and persisted so the id stays stable for this state file. The fixed prefix is
        /// hashed with the raw value, giving 64 lowercase hex characters.
        /// </summary>
        public string GetDeviceId()
        {
            string raw = ReadMachineGuid();
            if (string.IsNullOrWhiteSpace(raw))
            {
                if (string.IsNullOrWhiteSpace(State.DeviceSeed))
                {
                    State.DeviceSeed = Guid.NewGuid().ToString("N");
                    Save();
                }
                raw = State.DeviceSeed;
            }
            return Sha256("ru.telrivex.vpn.windows:" + raw);
        }

        public string GetDeviceName()
        {
            // For example, machine name PC01 gives "PC01 (Windows)".
            return string.IsNullOrWhiteSpace(Environment.MachineName) ? "Windows" : Environment.MachineName + " (Windows)";
        }

        public ServerProfile SelectedServer()
        {
            // When the stored id matches nothing, falls back to the lowest positive ping; servers
            // with ping 0 or less sort as int.MaxValue and come last, and an empty list returns
            // null.
            ServerProfile selected = State.Servers.FirstOrDefault(s => s.Id == State.SelectedServerId);
            if (selected != null) return selected;
            return State.Servers.OrderBy(s => s.PingMs <= 0 ? int.MaxValue : s.PingMs).FirstOrDefault();
        }

        public void SelectServer(string id)
        {
            State.SelectedServerId = id ?? string.Empty;
            // Most-recently-used list: removing before inserting avoids duplicates, and the cap of
            // five drops the least recent, so selecting a sixth distinct id evicts the oldest. A
            // null id is stored as an empty string.
            State.RecentServers.Remove(State.SelectedServerId);
            State.RecentServers.Insert(0, State.SelectedServerId);
            while (State.RecentServers.Count > 5) State.RecentServers.RemoveAt(State.RecentServers.Count - 1);
            Save();
        }

        public void ToggleFavorite(string id)
        {
            if (State.Favorites.Contains(id)) State.Favorites.Remove(id); else State.Favorites.Add(id);
            Save();
        }

        public void ConfigureStartup(bool enabled)
        {
            // HKCU Run means startup applies to the current user only; the path is quoted so
            // spaces in it survive, and DeleteValue with false tolerates an absent value.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            {
                if (enabled)
                {
                    key.SetValue("TelriVex", "\"" + System.Reflection.Assembly.GetExecutingAssembly().Location + "\"");
                }
                else
                {
                    key.DeleteValue("TelriVex", false);
                }
            }
            State.StartWithWindows = enabled;
            Save();
        }

        private AppState LoadState()
        {
            // Tries the main file, then the backup left by Save; a missing file, a parse error or
            // a null result moves on, and if both fail a fresh AppState is returned.
            foreach (string path in new[] { _statePath, _statePath + ".bak" })
            {
                try
                {
                    if (!File.Exists(path)) continue;
                    AppState loaded = _json.Deserialize<AppState>(File.ReadAllText(path, Encoding.UTF8));
                    if (loaded != null)
                    {
                        // Keys missing from the JSON deserialize as null, so these collections and
                        // strings are replaced so callers can Clear, Add and query them without
                        // null checks.
                        loaded.User = loaded.User ?? new UserProfile();
                        loaded.Servers = loaded.Servers ?? new System.Collections.Generic.List<ServerProfile>();
                        loaded.Favorites = loaded.Favorites ?? new System.Collections.Generic.List<string>();
                        loaded.RecentServers = loaded.RecentServers ?? new System.Collections.Generic.List<string>();
                        loaded.PendingPaymentOrderId = loaded.PendingPaymentOrderId ?? string.Empty;
                        loaded.PendingPaymentPlanId = loaded.PendingPaymentPlanId ?? string.Empty;
                        loaded.PurchaseHistory = loaded.PurchaseHistory ?? new System.Collections.Generic.List<PurchaseRecord>();
                        return loaded;
                    }
                }
                catch (Exception ex) { LogStore.Write("Не удалось прочитать настройки из " + path + ": " + ex.Message); }
            }
            return new AppState();
        }

        private static string ReadMachineGuid()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    // A missing key, a missing value or any exception yields empty, which sends
                    // GetDeviceId to the stored seed.
                    object value = key == null ? null : key.GetValue("MachineGuid");
                    return value == null ? string.Empty : value.ToString();
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string Protect(string value)
        {
            // Empty input stays empty, so no encrypted blob is stored for a logged-out session;
            // CurrentUser scope means only the same Windows user can decrypt.
            if (string.IsNullOrEmpty(value)) return string.Empty;
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            byte[] protectedBytes = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(protectedBytes);
        }

        private static string Unprotect(string value)
        {
            try
            {
                if (string.IsNullOrEmpty(value)) return string.Empty;
                byte[] bytes = Convert.FromBase64String(value);
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser));
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string Sha256(string value)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(value));
                // Each byte becomes two lowercase hex digits, so 32 hash bytes give 64 characters.
                return string.Concat(hash.Select(b => b.ToString("x2")));
            }
        }
    }

    internal static class AppPaths
    {
        private static string ResolveDataDirectory()
        {
            // A set TELRIVEX_DATA_DIR is made absolute against the current directory; otherwise
            // data goes under LocalApplicationData.
            string configured = Environment.GetEnvironmentVariable("TELRIVEX_DATA_DIR");
            return string.IsNullOrWhiteSpace(configured)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelriVex")
                : Path.GetFullPath(configured);
        }

        /// <summary>
        /// Resolved once during static initialization, so changing the variable later has no
        /// effect; LogDirectory is declared after it because static initializers run in text order.
        /// </summary>
        public static readonly string DataDirectory = ResolveDataDirectory();
        public static readonly string LogDirectory = Path.Combine(DataDirectory, "logs");
    }

    internal static class LogStore
    {
        private static readonly object Gate = new object();

        /// <summary>
        /// The lock serializes appends within this process, and every I/O error is swallowed so
        /// logging never throws into callers such as the exception handlers; timestamps use local
        /// time.
        /// </summary>
        public static void Write(string line)
        {
            try
            {
                lock (Gate)
                {
                    Directory.CreateDirectory(AppPaths.LogDirectory);
                    File.AppendAllText(Path.Combine(AppPaths.LogDirectory, "telrivex.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line + Environment.NewLine, new UTF8Encoding(false));
                }
            }
            catch
            {
            }
        }
    }
}
