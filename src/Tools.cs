/*
 * Collects helpers for the host: a friendly OS name read from the registry, a monthly log file
 * under Program.AppDataPath with pruning, a key hashed from the BIOS serial number, and first-run
 * setup. Setup registers native messaging host manifests for three browsers under the current
 * user's registry and writes the manifests and extension packages from embedded resources into the
 * current directory. Order matters there: the log folder is created before WriteLog is first
 * called, and the registry values point at the same relative file names that ExtractPayload then
 * writes.
 */
namespace BridaZo.Browser.Extension
{
    using System.Management;
    using System.Reflection;
    using System.Runtime.Versioning;
    using System.Security.Cryptography;
    using System.Text;
    using System.Text.Encodings.Web;
    using System.Text.Json;
    using Microsoft.Win32;

    public static class Tools
    {
        /// <summary>
        /// Prefixes "Microsoft " unless the product name already starts with it, so "Windows Server
        /// Standard" becomes "Microsoft Windows Server Standard". Returns "" when the value cannot
        /// be read.
        /// </summary>
        public static string FriendlyOSName()
        {
            string ProductName = HKLM_GetString(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName");
            if (ProductName != "")
            {
                return (ProductName.StartsWith("Microsoft") ? "" : "Microsoft ") + ProductName;
            }
            return "";
        }
        /// <summary>
        /// Returns "" when the key is missing or reading throws. A missing value gives
        /// Convert.ToString(null), which is also "".
        /// </summary>
        public static string HKLM_GetString(string path, string key)
        {
            try
            {
                using RegistryKey? rk = Registry.LocalMachine.OpenSubKey(path);
                if (rk is null) return "";
                return Convert.ToString(rk.GetValue(key))!;
            }
            catch { return ""; }
        }

        //Log Sample Transactions for debug purposes :::
        public static string? LogFile = System.IO.Path.Combine(Program.AppDataPath, $"BridaZo.Host.Log.{DateTime.Now.ToString("yyyyMMM")}.txt");
        /// <summary>
        /// Appends one timestamped line per call. LogFile's month is fixed when the static field is
        /// initialized, so a process that runs past a month's end keeps writing to the earlier
        /// month's file.
        /// </summary>
        public static void WriteLog(string message)
        {
            System.IO.File.AppendAllText(LogFile, $"{System.DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss")}  {message}{Environment.NewLine}");
        }
        /// <summary>
        /// Returns "" for an exception that was never thrown and so has no stack trace.
        /// </summary>
        public static string GetStackTrace(Exception ex)
        {
            return ex.StackTrace ?? "";
        }
        /// <summary>
        /// Deletes only the one file named for exactly three months back, for example the March
        /// file when run in June. Files from months when this never ran stay on disk, and a missing
        /// file is not an error.
        /// </summary>
        public static void RemoveOldLogs()
        {
            try
            {
                string path = Program.AppDataPath;
                string fileName = @"BridaZo.Host.Log.";
                DateTime dt = DateTime.Now;
                dt = dt.AddMonths(-3);
                System.IO.File.Delete(System.IO.Path.Combine(path, fileName + dt.ToString("yyyyMMM") + ".txt"));
            }
            catch (Exception ex)
            {
                // no action for failing to remove old logs.
            }
        }

        public static JsonSerializerOptions RelaxedJsonEscaping = new JsonSerializerOptions
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };
        /// <summary>
        /// Succeeds only when a BIOS serial was read. The outcome is Base64 of the SHA-256 of the
        /// serial's UTF-8 bytes, so it is always 44 characters.
        /// </summary>
        public static TxnResp GetServerBoundSiteKey()
        {
            TxnResp ret = new TxnResp
            {
                IsSuccess = false
            };

            string serial = GetBiosSerialNo();
            if (string.IsNullOrEmpty(serial)) return ret;

            using (SHA256 sha256Hash = SHA256.Create())
            {
                ret.IsSuccess = true;
                ret.TxnOutcome = Convert.ToBase64String(sha256Hash.ComputeHash(Encoding.UTF8.GetBytes(serial)));
            }

            return ret;
        }

        /// <summary>
        /// Returns the SerialNumber of the first Win32_BIOS instance whose value converts without
        /// throwing; a null value throws, is caught, and the next instance is tried. Any WMI
        /// failure leaves "".
        /// </summary>
        private static string GetBiosSerialNo()
        {
            string SerialNo = "";
            try
            {
                ManagementClass? mc = new ManagementClass("Win32_BIOS");
                ManagementObjectCollection moc = mc.GetInstances();

                foreach (ManagementObject mo in moc)
                {
                    if (SerialNo == "")
                    {
                        try
                        {
                            SerialNo = mo["SerialNumber"].ToString();
                            break;
                        }
                        catch
                        { }
                    }
                }
            }
            catch
            { }
            return SerialNo;
        }

        /// <summary>
        /// Creates the log folder, points each browser's native messaging host key under HKCU at a
        /// manifest in the current directory, registers the extension's update source, and then
        /// extracts the payload. The outcome goes to the log and the console and is returned.
        /// </summary>
        [SupportedOSPlatform("Windows")]
        public static TxnResp BootStrapSDExtensionWindows()
        {
            TxnResp resp = new TxnResp
            {
                IsSuccess = true
            };
            try
            {
                if (!System.IO.Directory.Exists(Program.AppDataPath))
                {
                    System.IO.Directory.CreateDirectory(Program.AppDataPath);
                }

                WriteLog("Log Directory Created: " + Program.AppDataPath);
                // Manifest paths come from the working directory at launch. ExtractPayload writes
                // relative paths into that same directory, so the registered paths match the
                // extracted files.
                string CurrDir = Environment.CurrentDirectory;
                WriteLog("Starting method BootStrapSDExtension...");

                //updating Chrome Registry Keys
                using RegistryKey? cm = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Google\Chrome\NativeMessagingHosts\bridazo.chrome.host");
                // Passing a null name sets the key's default value, which holds the manifest path.
                cm.SetValue(null, CurrDir + @"\chrome_manifest.json");

                using RegistryKey? ex = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Google\Chrome\Extensions\glghokcicpikglmflbbelbgeafpijkkf");
                ex.SetValue("update_url", "https://clients2.google.com/service/update2/crx");

                //updating Firefox and Edge Registry Keys 
                using RegistryKey? ff = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Mozilla\NativeMessagingHosts\sd_firefox_extension");
                ff.SetValue(null, CurrDir + @"\firefox_manifest.json");
                using RegistryKey? ed = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Edge\NativeMessagingHosts\bridazo.edge.host");
                ed.SetValue(null, CurrDir + @"\edge_manifest.json");

                WriteLog("Registery Entries Successful.");

                //Extract the extension files and manifests by calling ExtractPayload()

                resp = ExtractPayload();
                if (resp.IsSuccess)
                {
                    WriteLog(resp.TxnOutcome);
                    Console.WriteLine("BridaZo Browser Extension Host Configuration done..!\nRestart Chrome, Firefox or Edge browser and add BridaZo Browser Extension if not already added...", Program.AppName);
                    return resp;
                }
                else
                {
                    Console.WriteLine(resp.TxnOutcome);
                    return resp;
                }

            }
            catch (Exception ex)
            {
                // This overwrites any result already taken from ExtractPayload with the exception
                // message.
                resp.TxnOutcome = ex.Message;
                resp.IsSuccess = false;
                WriteLog($"BootstrapSDExtension() Exception: {ex.ToString()}");
                Console.WriteLine(resp.TxnOutcome);
                return resp;
            }
        }

        /// <summary>
        /// Writes five embedded resources in a fixed order. FileToCreate tracks the current file so
        /// the error names the one that failed; files written before it stay on disk.
        /// </summary>
        private static TxnResp ExtractPayload()
        {
            TxnResp resp = new TxnResp
            {
                IsSuccess = true
            };
            string? FileToCreate = "";
            try
            {
                string FileName = @"BridaZo.Browser.Extension.Payload.chrome_manifest.json";
                FileToCreate = @"chrome_manifest.json";
                ExtractFileFromEmbededResources(FileName, FileToCreate);

                FileName = @"BridaZo.Browser.Extension.Payload.sd_chrome_extension_3_2_2.crx";
                FileToCreate = @"sd_chrome_extension_3_2_2.crx";
                ExtractFileFromEmbededResources(FileName, FileToCreate);

                FileName = @"BridaZo.Browser.Extension.Payload.firefox_manifest.json";
                FileToCreate = @"firefox_manifest.json";
                ExtractFileFromEmbededResources(FileName, FileToCreate);

                FileName = @"BridaZo.Browser.Extension.Payload.sd_firefox_extension@bridazo_3_2_2.xpi";
                FileToCreate = @"sd_firefox_extension@bridazo_3_2_2.xpi";
                ExtractFileFromEmbededResources(FileName, FileToCreate);

                FileName = @"BridaZo.Browser.Extension.Payload.edge_manifest.json";
                FileToCreate = @"edge_manifest.json";
                ExtractFileFromEmbededResources(FileName, FileToCreate);

                resp.TxnOutcome = "Extension Files, Manifests, Updater Extracted Successfully.";
            }
            catch (Exception ex)
            {
                resp.IsSuccess = false;
                resp.TxnOutcome = $"Error Extracting file {FileToCreate}: {ex.Message}";
                WriteLog($"ExtractPayload() Exception: {ex.ToString()}");
            }
            return resp;
        }

        /// <summary>
        /// The resource name must match exactly, including its namespace prefix. When it is not
        /// found the stream is null and nothing is written, with no error raised, so ExtractPayload
        /// still reports success. FileMode.Create overwrites an existing file, and the copy runs
        /// one byte at a time.
        /// </summary>
        private static void ExtractFileFromEmbededResources(string FileToExtract, string FileToCreate)
        {
            using System.IO.Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(FileToExtract);
            if (stream != null)
            {
                using (System.IO.FileStream fs = new System.IO.FileStream(FileToCreate, System.IO.FileMode.Create))
                {
                    while (stream.Position < stream.Length)
                    {
                        fs.WriteByte((byte)stream.ReadByte());
                    }
                    stream.Close();
                }
            }
        }
    }
}
