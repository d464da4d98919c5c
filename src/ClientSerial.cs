/*
 * Derives identifiers for the local Windows machine and user. ClientSerialEngine collects nine
 * values into Part records: machine name, system volume serial, creation dates of the shared and
 * per-user application data folders, user SID, a random per-user salt file, OS and BIOS serials
 * from WMI, and an older-style id. Each Part is timed and holds either a value or the exception
 * that stopped it, and Info gathers them and requires all nine. The parts that succeeded are
 * hashed into four salted SHA-256 serials, returned with the older id as a five-element array. The
 * first result or failure is cached in static fields, optionally computed on a background thread
 * that callers later join. The older id comes from ClientSerial, which combines WMI values with a
 * network adapter MAC; depending on settings, it falls back to registry values.
 */
using System;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace RaldaNex
{
    /// <summary>
    /// Builds the older-style id as "OS serial-disk signature-MAC". Every query takes the first
    /// matching WMI object only.
    /// </summary>
    internal static class ClientSerial
    {

        /// <summary>
        /// Returns the named property of the first row of the whole WMI class, as text. An empty
        /// result set gives "". Any error while reading the row is wrapped in an
        /// ApplicationException, and a null property value counts as such an error because ToString
        /// throws.
        /// </summary>
        static string RunWmiQuery(string TableName, string PropertyName)
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select * from " + TableName))
            using (ManagementObjectCollection collection = searcher.Get())
            {
                foreach (ManagementObject obj in collection)
                {
                    try
                    {
                        return obj[PropertyName].ToString();
                    }
                    catch (Exception ex)
                    {
                        throw new ApplicationException("ClientSerial: RunWmiQuery error:", ex);
                    }
                }
            }

            return "";
        }
        /// <summary>
        /// Only adapters with IPEnabled true are returned, so this finds the MAC of the first
        /// adapter that currently has IP bound. It returns "" when none qualifies.
        /// </summary>
        static string RunWmiQuery_MACAddress_Active()
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled = 'TRUE'"))
            using (ManagementObjectCollection collection = searcher.Get())
            {
                foreach (ManagementObject obj in collection)
                {
                    try
                    {
                        return obj["MACAddress"].ToString();
                    }
                    catch (Exception ex)
                    {
                        throw new ApplicationException("ClientSerial: RunWmiQuery_MACAddress error:", ex);
                    }
                }
            }

            return "";
        }



        /// <summary>
        /// Scans all adapter configurations and takes the first whose Description contains
        /// "Ethernet"; the match is case-sensitive.
        /// </summary>
        static string RunWmiQuery_MACAddress_Ethernet()
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapterConfiguration"))
            using (ManagementObjectCollection collection = searcher.Get())
            {
                foreach (ManagementObject obj in collection)
                {
                    try
                    {
                        // An exception on any adapter, such as a null Description or MACAddress,
                        // is wrapped and rethrown. The search ends there instead of moving on to
                        // the next adapter.
                        if (obj["Description"].ToString().Contains("Ethernet"))
                        {
                            return obj["MACAddress"].ToString();
                        }
                    }
                    catch (Exception ex)
                    {
                        throw new ApplicationException("ClientSerial: RunWmiQuery_MACAddress error:", ex);
                    }
                }
            }

            return "";
        }



        /// <summary>
        /// Same scan as the Ethernet variant, but matches "Wireless" in the Description.
        /// </summary>
        static string RunWmiQuery_MACAddress_Wireless()
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapterConfiguration"))
            using (ManagementObjectCollection collection = searcher.Get())
            {
                foreach (ManagementObject obj in collection)
                {
                    try
                    {
                        if (obj["Description"].ToString().Contains("Wireless"))
                        {
                            return obj["MACAddress"].ToString();
                        }
                    }
                    catch (Exception ex)
                    {
                        throw new ApplicationException("ClientSerial: RunWmiQuery_MACAddress error:", ex);
                    }
                }
            }

            return "";
        }



        /// <summary>
        /// Tries the MAC sources in order (active, then Ethernet, then Wireless) and stops at the
        /// first non-empty one. Every failure, including an empty MAC, leaves as an
        /// ApplicationException wrapping the cause, so callers see one exception type.
        /// </summary>
        public static String GetClientUniqueId()
        {
            String ClientUniqueId = null;
            String MacAddress = string.Empty;
            try
            {
                MacAddress = RunWmiQuery_MACAddress_Active();
                if (string.IsNullOrEmpty(MacAddress))
                {
                    MacAddress = RunWmiQuery_MACAddress_Ethernet();
                    if (string.IsNullOrEmpty(MacAddress))
                    {
                        MacAddress = RunWmiQuery_MACAddress_Wireless();
                    }
                }

                // Without a MAC the id would lose its adapter part, so an empty MAC is treated as
                // failure rather than producing a shorter id.
                if (string.IsNullOrEmpty(MacAddress)) throw new ApplicationException("MacAddress is empty.");

                // The three values are joined with "-". The MAC has its colons removed, so six
                // colon-separated pairs become twelve hex characters. An OS serial or disk
                // signature query with no rows contributes "" and leaves adjacent dashes.
                ClientUniqueId
                    = RunWmiQuery("Win32_OperatingSystem", "SerialNumber") + "-"
                    + RunWmiQuery("Win32_DiskDrive", "Signature") + "-"
                    + MacAddress.Replace(":", string.Empty);
            }
            catch (Exception ex)
            {
                throw new ApplicationException("ClientSerial: Failed to retrieve !!!", ex);
            }

            return ClientUniqueId;
        }

    }



    /// <summary>
    /// Shared static state: a cached serial array or failure, a cached older id, and the background
    /// thread handle. None of it is reset once it is set.
    /// </summary>
    public static class ClientSerialEngine
    {

        /// <summary>
        /// The declared long return is treated only as zero or non-zero. Zero means the call
        /// failed.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetVolumeInformation", CharSet = CharSet.Auto)]
        static extern long GetVolumeInformation(string Volume, StringBuilder VolumeName, uint VolumeNameSize, out uint SerialNumber, out uint SerialNumberLength, out uint flags, StringBuilder fs, uint fs_size);

        // Known client plugged-out WMI
        static bool IsWmiUnavailableKnown(string mn, string sid, string vs)
        {
            // Each check needs the machine name, user SID and volume serial all to match one
            // listed tuple exactly. A null from a part that failed never matches, so those
            // machines still query WMI.
            if (mn == "PC" && sid == "S-1-5-21-1844237615-1214440339-1801674531-500" && vs == "2090237718")
                return true;
            if (mn == "USER-PC" && sid == "S-1-5-21-1201866599-3806051344-2203057904-1000" && vs == "1491057830")
                return true;
            if (mn == "ADMIN" && sid == "S-1-5-21-3533643784-1053956289-3457394948-1001" && vs == "3257888457")
                return true;
            if (mn == "DESK-PC" && sid == "S-1-5-21-989982429-1334761170-3402000842-1000" && vs == "157021548")
                return true;

            return false;
        }

        /// <summary>
        /// Produces the same shape as a WMI query that threw. Because the exception is non-null,
        /// GetSerialNumbers then skips the BIOS query, and GenerateOldClientId goes straight to its
        /// fallback.
        /// </summary>
        static void RunDummyFailedWmiQuery(out string result, out Exception exception)
        {
            result = null; exception = new Exception("WMI unavailable");
        }


        // Group -A - Process Status

        public static event EventHandler SerialStarted;
        /// <summary>
        /// Copying the delegate first avoids a race with an unsubscribe between the null check and
        /// the call. The sender is null because the event is static.
        /// </summary>
        static void OnSerialStarted()
        {
            var handler = SerialStarted;
            if (handler != null) handler(null, EventArgs.Empty);
        }

        public static event EventHandler SerialReady;
        /// <summary>
        /// This is raised whether the build succeeded or not; handlers must check the cached result
        /// themselves. Both events fire on the background thread when started through
        /// InitSerialNumbers_OnThread.
        /// </summary>
        static void OnSerialReady()
        {
            var handler = SerialReady;
            if (handler != null) handler(null, EventArgs.Empty);
        }

        /// <summary>
        /// Set while the background build runs and cleared by the thread itself at the end. Seeing
        /// null therefore means either never started or already finished.
        /// </summary>
        public static Thread BackgroundThread { get; private set; }

        /// <summary>
        /// As a background thread it will not keep the process alive. Calling this again while a
        /// build runs replaces the handle, but the cache lock still makes the build happen once.
        /// </summary>
        public static void InitSerialNumbers_OnThread()
        {
            BackgroundThread = new Thread(DoInitSerialNumbers_OnThread);
            BackgroundThread.IsBackground = true;
            BackgroundThread.Start();
        }

        static void DoInitSerialNumbers_OnThread()
        {
            // The handlers receive no result; they only mark progress.
            OnSerialStarted();

            String[] serialNumbers; Info info; Exception exception;
            if (TryGetSerialNumbers_Cached(out serialNumbers, out info, out exception))
            {
                // The shared settings only receive the serials on success; on failure they keep
                // their previous value and the exception stays in the cache.
                IxveliaRetail_Common.IxveliaRetailSettings.LocalSerialNumbers = serialNumbers;
            }

            OnSerialReady();

            BackgroundThread = null;
        }

        /// <summary>
        /// Blocks until the background build finishes, then surfaces a cached failure as a
        /// FatalException. If no build has ever run, the cache is empty and nothing is thrown.
        /// </summary>
        public static void JoinBackgroundThread_AndThrowExceptionIfOccured(bool withWaitCursor)
        {
            // The handle is read once because the worker thread clears the property when it
            // finishes.
            var thread = BackgroundThread;
            if (thread != null && thread.IsAlive)
            {

                // The wait cursor is only set when a wait is actually needed.
                if (withWaitCursor) Cursor.Current = Cursors.WaitCursor;

                thread.Join();

                // This reset is skipped if Join throws.
                if (withWaitCursor) Cursor.Current = Cursors.Default;
            }

            Exception exception = _SerialNumbersException;
            if (exception != null)
            {
                throw new IxveliaRetail_Common.FatalException(exception);
            }
        }




        // Group-B - Retrieval

        static readonly object SyncRoot = new object();
        /// <summary>
        /// The fields form the cache: at most one of the array or the exception is set by a build.
        /// After either is set, later calls return it without recomputing.
        /// </summary>
        static String[] _SerialNumbers;
        static Info _SerialNumbersInfo;
        static Exception _SerialNumbersException;
        /// <summary>
        /// Double-checked locking: the outer test skips the lock once a result exists, and the
        /// inner test makes sure only one thread runs GetSerialNumbers. A failure is cached as
        /// well, so a failed build is never retried in this process. The method returns true only
        /// when serials exist and no exception was recorded.
        /// </summary>
        public static bool TryGetSerialNumbers_Cached(out String[] serialNumbers, out Info info, out Exception exception)
        {
            if (_SerialNumbers == null && _SerialNumbersException == null)
            {
                lock (SyncRoot)
                {
                    if (_SerialNumbers == null && _SerialNumbersException == null)
                    {
                        try
                        {
                            // The out argument is the static field, so the Info is cached together
                            // with the serials. An exception thrown after Info was assigned still
                            // leaves that Info in place.
                            _SerialNumbers = GetSerialNumbers(out _SerialNumbersInfo);
                        }
                        catch (Exception ex)
                        {
                            _SerialNumbersException = ex;
                        }
                    }
                }
            }

            serialNumbers = _SerialNumbers;
            info = _SerialNumbersInfo;
            exception = _SerialNumbersException;
            return serialNumbers != null && exception == null;
        }

        /// <summary>
        /// Each value is read in its own try block with its own stopwatch, so one failing source
        /// only marks its Part as failed. The order matters in three places. WMI skipping depends
        /// on the machine name, SID and volume serial read first. The BIOS query depends on the OS
        /// query's exception. The older id receives that same exception.
        /// </summary>
        static String[] GetSerialNumbers(out Info info)
        {
            var dtStart = System.Diagnostics.Stopwatch.StartNew();

            var parts = new System.Collections.Generic.List<Part>();

            var sw = System.Diagnostics.Stopwatch.StartNew();
            String machineName = null;
            Exception machineNameException = null;
            try { machineName = Environment.MachineName; } catch (Exception ex) { machineNameException = ex; }
            parts.Add(new Part(PartType.MachineName, machineName, machineNameException, sw.Elapsed));

            sw = System.Diagnostics.Stopwatch.StartNew();
            String volumeSerialNumber = null;
            Exception volumeSerialNumberException = null;
            try { volumeSerialNumber = GetSystemVolumeSerialNumber(); }
            catch (Exception ex) { volumeSerialNumberException = ex; }
            parts.Add(new Part(PartType.VolumeSerialNumber, volumeSerialNumber, volumeSerialNumberException, sw.Elapsed));

            sw = System.Diagnostics.Stopwatch.StartNew();
            String systemCreationDate = null;
            Exception systemCreationDateException = null;
            // DateTime.MinValue marks an unresolved folder path and leaves the value null without
            // an exception. Otherwise the local creation time is reduced to an eight-digit
            // yyyyMMdd string, so only the day counts.
            try { var x = GetFolderDate(Environment.SpecialFolder.CommonApplicationData); if (x != DateTime.MinValue) systemCreationDate = x.ToString("yyyyMMdd"); }
            catch (Exception ex) { systemCreationDateException = ex; }
            parts.Add(new Part(PartType.SystemCreationDate, systemCreationDate, systemCreationDateException, sw.Elapsed));

            sw = System.Diagnostics.Stopwatch.StartNew();
            String userCreationDate = null;
            Exception userCreationDateException = null;
            try { var x = GetFolderDate(Environment.SpecialFolder.ApplicationData); if (x != DateTime.MinValue) userCreationDate = x.ToString("yyyyMMdd"); }
            catch (Exception ex) { userCreationDateException = ex; }
            parts.Add(new Part(PartType.UserCreationDate, userCreationDate, userCreationDateException, sw.Elapsed));

            sw = System.Diagnostics.Stopwatch.StartNew();
            String userSID = null;
            Exception userSIDException = null;
            // The SID string of the process's Windows account, for example one starting with
            // "S-1-5-21-".
            try { var x = System.Security.Principal.WindowsIdentity.GetCurrent(); if (x != null && x.User != null) userSID = x.User.Value; }
            catch (Exception ex) { userSIDException = ex; }
            parts.Add(new Part(PartType.UserSID, userSID, userSIDException, sw.Elapsed));

            sw = System.Diagnostics.Stopwatch.StartNew();
            String fileSystemSalt;
            Exception fileSystemSaltException;
            // Seventeen random bytes become a 34-character hex value. Because the file lives in
            // the per-user application data folder, each user account gets its own salt.
            TryReadCreateSaltFile("LocalSnSalt", 17, out fileSystemSalt, out fileSystemSaltException);
            parts.Add(new Part(PartType.FileSystemSalt, fileSystemSalt, fileSystemSaltException, sw.Elapsed));

            Boolean isWmiUnavailableKnown = IsWmiUnavailableKnown(machineName, userSID, volumeSerialNumber);

            sw = System.Diagnostics.Stopwatch.StartNew();
            String osSerialNumber;
            Exception osSerialNumberException;
            if (!isWmiUnavailableKnown) TryRunWmiQuery("SELECT SerialNumber FROM Win32_OperatingSystem", "SerialNumber", out osSerialNumber, out osSerialNumberException);
            else RunDummyFailedWmiQuery(out osSerialNumber, out osSerialNumberException);
            parts.Add(new Part(PartType.OsSerialNumber, osSerialNumber, osSerialNumberException, sw.Elapsed));

            String biosSerialNumber;
            Exception biosSerialNumberException;
            // Only an exception blocks the BIOS query. An OS query that returned no rows or a null
            // value leaves the exception null, so BIOS is still tried.
            if (osSerialNumberException == null)
            {
                sw = System.Diagnostics.Stopwatch.StartNew();
                TryRunWmiQuery("SELECT SerialNumber FROM Win32_Bios", "SerialNumber", out biosSerialNumber, out biosSerialNumberException);
                parts.Add(new Part(PartType.BiosSerialNumber, biosSerialNumber, biosSerialNumberException, sw.Elapsed));
            }
            else
            {
                // Recorded with neither value nor exception, so this Part reports Success false.
                // Info still receives all nine parts.
                parts.Add(new Part(PartType.BiosSerialNumber, null, null, TimeSpan.Zero));
            }

            String oldClientId;
            TimeSpan oldClientIdDuration;
            Exception oldClientIdException;                  // can be the exception thrown by TryRunWmiQuery query !
            // A WMI exception is passed on so the older id does not repeat the failing WMI calls
            // and goes to its registry fallback instead.
            TryGetOldClientId(osSerialNumberException, out oldClientId, out oldClientIdDuration, out oldClientIdException);
            parts.Add(new Part(PartType.OldClientId, oldClientId, oldClientIdException, oldClientIdDuration));

            // Info throws if a part type is missing. All nine are added above, so this building
            // step only groups them by type.
            info = new Info(parts.ToArray(), dtStart.Elapsed);

            var hashHexParts = new System.Collections.Generic.List<String>();
            var hashNumericParts1 = new System.Collections.Generic.List<String>();
            var hashNumericParts2 = new System.Collections.Generic.List<String>();
            var hashNumericParts3 = new System.Collections.Generic.List<String>();

            // If WMI Ok - then all indipendent
            if (info.BiosSerialNumber.Success && info.OsSerialNumber.Success)
            {
                // When both WMI serials are present, hardware values lead every hash. Otherwise
                // the hashes rely on volume serial, folder dates, SID and salt, and these give
                // different serials than the WMI branch on the same machine.
                info.BiosSerialNumber.IfSuccessIncludeInto(hashHexParts);
                info.OsSerialNumber.IfSuccessIncludeInto(hashHexParts);
                info.VolumeSerialNumber.IfSuccessIncludeInto(hashHexParts);

                info.BiosSerialNumber.IfSuccessIncludeInto(hashNumericParts1);
                info.OsSerialNumber.IfSuccessIncludeInto(hashNumericParts1);
                info.VolumeSerialNumber.IfSuccessIncludeInto(hashNumericParts1);
                info.SystemCreationDate.IfSuccessIncludeInto(hashNumericParts1);
                info.UserSID.IfSuccessIncludeInto(hashNumericParts1);
                info.UserCreationDate.IfSuccessIncludeInto(hashNumericParts1);

                info.BiosSerialNumber.IfSuccessIncludeInto(hashNumericParts2);
                info.OsSerialNumber.IfSuccessIncludeInto(hashNumericParts2);
                info.VolumeSerialNumber.IfSuccessIncludeInto(hashNumericParts2);
                info.SystemCreationDate.IfSuccessIncludeInto(hashNumericParts2);
                // No UserSID or UserCreationDate
                info.FileSystemSalt.IfSuccessIncludeInto(hashNumericParts2);
            }
            else
            {
                info.VolumeSerialNumber.IfSuccessIncludeInto(hashHexParts);
                info.SystemCreationDate.IfSuccessIncludeInto(hashHexParts);

                info.VolumeSerialNumber.IfSuccessIncludeInto(hashNumericParts1);
                info.SystemCreationDate.IfSuccessIncludeInto(hashNumericParts1);
                info.UserSID.IfSuccessIncludeInto(hashNumericParts1);
                info.UserCreationDate.IfSuccessIncludeInto(hashNumericParts1);

                info.VolumeSerialNumber.IfSuccessIncludeInto(hashNumericParts2);
                info.SystemCreationDate.IfSuccessIncludeInto(hashNumericParts2);
                info.UserSID.IfSuccessIncludeInto(hashNumericParts2);
                info.UserCreationDate.IfSuccessIncludeInto(hashNumericParts2);
                info.FileSystemSalt.IfSuccessIncludeInto(hashNumericParts2);
            }
            // The fourth serial ignores WMI, the user and the salt file in both branches: only
            // volume serial, system folder date and machine name feed it.
            info.VolumeSerialNumber.IfSuccessIncludeInto(hashNumericParts3);
            info.SystemCreationDate.IfSuccessIncludeInto(hashNumericParts3);
            info.MachineName.IfSuccessIncludeInto(hashNumericParts3);

            // Lengths: 16 hex characters, then 8, 10 and 12 digits. A list left empty because
            // every included part failed yields all zeros of that length.
            String serial1 = GetHashHex(hashHexParts, 16, Part.Salt0);
            String serial2 = GetHashNumeric(hashNumericParts1, 8, Part.Salt1);
            String serial3 = GetHashNumeric(hashNumericParts2, 10, Part.Salt2);
            String serial4 = GetHashNumeric(hashNumericParts3, 12, Part.Salt3);
            // May be null when the older id failed; the array still has five entries.
            String serial5 = oldClientId;

            // Rebuilt with the same parts so its Duration also covers the hashing.
            info = new Info(parts.ToArray(), dtStart.Elapsed);

            return new String[] { serial1, serial2, serial3, serial4, serial5 };
        }

        /// <summary>
        /// Returns the cached serials or throws the cached failure. InvalidOperationException
        /// covers a cache that holds neither.
        /// </summary>
        public static String[] GetSerialNumbers_Cached(out Info info)
        {
            String[] serialNumbers; Exception exception;
            if (TryGetSerialNumbers_Cached(out serialNumbers, out info, out exception)) return serialNumbers;
            throw exception ?? new InvalidOperationException();
        }

        public static String[] GetSerialNumbers_Cached()
        {
            Info info;
            return GetSerialNumbers_Cached(out info);
        }

        static String GetSystemVolumeSerialNumber()
        {
            // Path.GetPathRoot turns the system directory into its drive root, for example "C:\",
            // which is the form GetVolumeInformation expects.
            string dir = Environment.SystemDirectory; // c:\windows\system32
            if (String.IsNullOrEmpty(dir)) return null;
            string drive = Path.GetPathRoot(dir);

            StringBuilder sbVolumeName = new StringBuilder(256);
            StringBuilder sbFilesystemName = new StringBuilder(256);
            uint volumeSerialNumber;
            uint filenameLength;
            uint filesystemFlags;

            //get the volume information
            long success = GetVolumeInformation(drive, sbVolumeName, (uint)(sbVolumeName.Capacity - 1), out volumeSerialNumber, out filenameLength, out filesystemFlags, sbFilesystemName, (uint)(sbFilesystemName.Capacity - 1));
            // The serial is a 32-bit unsigned value written in decimal, so it has up to ten
            // digits.
            if (success == 0) return null;

            return volumeSerialNumber.ToString();
        }

        static DateTime GetFolderDate(Environment.SpecialFolder specialFolder)
        {
            string path = Environment.GetFolderPath(specialFolder);
            if (String.IsNullOrEmpty(path)) return DateTime.MinValue;

            // Works on a directory path as well. A missing path gives the file system's default
            // time rather than an exception.
            return File.GetCreationTime(path);
        }

        /// <summary>
        /// Returns true only with a trimmed, non-null value from the first row. No rows or a null
        /// property return false without an exception, so the Part fails with a null exception.
        /// Errors, including a query timeout, are returned through exception rather than thrown.
        /// </summary>
        static bool TryRunWmiQuery(String query, String propertyName, out String result, out Exception exception)
        {
            result = null;
            exception = null;

            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
                {
                    // Caps how long the query may block the build, which can run on the caller's
                    // thread when nothing was precomputed.
                    searcher.Options.Timeout = TimeSpan.FromSeconds(30);

                    using (ManagementObjectCollection collection = searcher.Get())
                    {
                        // Count enumerates the results, and CopyTo then gives indexed access to
                        // the first row.
                        if (collection == null || collection.Count == 0) return false;

                        var items = new ManagementBaseObject[collection.Count];
                        collection.CopyTo(items, 0);

                        object value = items[0][propertyName];
                        if (value == null) return false;

                        result = value.ToString();
                        if (result == null) return false;

                        result = result.Trim();
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                exception = ex;
                return false;
            }
        }

        /// <summary>
        /// Reads a per-user salt file or creates it, and returns the bytes as uppercase hex. A file
        /// of the wrong length is replaced by new random bytes. That changes every hash that
        /// includes the salt.
        /// </summary>
        static bool TryReadCreateSaltFile(string fileName, int saltLength, out String result, out Exception exception)
        {
            exception = null;

            try
            {
                string appDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                appDataFolder = Path.Combine(appDataFolder, "Ixvelia");
                appDataFolder = Path.Combine(appDataFolder, "Common");
                string filePath = Path.Combine(appDataFolder, fileName);

                byte[] saltBytes;

                // Try to read "current-user" salt file
                if (File.Exists(filePath))
                {
                    // Only the exact length is accepted; a truncated or padded file is treated as
                    // invalid.
                    saltBytes = File.ReadAllBytes(filePath);
                    if (saltBytes != null && saltBytes.Length == saltLength)
                    {
                        result = ByteArrayToString(saltBytes);
                        return true;
                    }
                    else
                    {
                        // The file was written read-only, which would make the delete fail.
                        File.SetAttributes(filePath, FileAttributes.Normal);
                        // The read-only attribute set at creation would make this delete fail, so
                        // it is cleared first.
                        File.Delete(filePath);
                    }
                }

                // Check "current-user" application data folder existance
                if (!Directory.Exists(appDataFolder)) Directory.CreateDirectory(appDataFolder);

                // Generate and save new "current-user" salt file
                saltBytes = GenerateSalt(saltLength);
                // The file is then marked read-only and hidden. Any later rewrite has to go
                // through the delete path above.
                File.WriteAllBytes(filePath, saltBytes);
                File.SetAttributes(filePath, FileAttributes.ReadOnly | FileAttributes.Hidden);

                // Try to read "current-user" salt file for the last time (just in a case)
                saltBytes = File.ReadAllBytes(filePath);
                // Re-reading confirms the bytes on disk are the ones that will be returned. A
                // mismatch gives false with no exception.
                if (saltBytes != null && saltBytes.Length == saltLength)
                {
                    result = ByteArrayToString(saltBytes);
                    return true;
                }
                else
                {
                    result = null;
                    return false;
                }
            }
            catch (Exception ex)
            {
                exception = ex;
                result = null;
                return false;
            }
        }

        /// <summary>
        /// Fills the buffer from the cryptographic random generator, so each new salt file differs.
        /// </summary>
        static byte[] GenerateSalt(int bytesCount)
        {
            byte[] saltBytes = new byte[bytesCount];

            System.Security.Cryptography.RNGCryptoServiceProvider rng = new System.Security.Cryptography.RNGCryptoServiceProvider();
            rng.GetBytes(saltBytes);

            return saltBytes;
        }

        /// <summary>
        /// Builds "salt&lt;TAB&gt;part1&lt;TAB&gt;...&lt;TAB&gt;reversed salt" in UTF-8 and returns
        /// its 32-byte SHA-256. The caller's list gains the two salt entries in place. An empty
        /// list returns null before any salting, so callers can emit zeros.
        /// </summary>
        static byte[] GetHashBytes(System.Collections.Generic.List<String> parts, String salt)
        {
            if (parts == null || parts.Count == 0) return null;

            parts.Insert(0, salt);
            // With salt "fibFn" the last element is "nFbif", so the salt brackets the values from
            // both ends.
            parts.Add(Reverse(salt));

            string[] array = parts.ToArray();
            String str = String.Join("\t", array);

            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(str);

            System.Security.Cryptography.SHA256 sha256 = System.Security.Cryptography.SHA256.Create();
            return sha256.ComputeHash(bytes);
        }

        /// <summary>
        /// digitsCount must be 1 to 16, as GetNumericString enforces. Missing input yields that
        /// many zeros.
        /// </summary>
        static String GetHashNumeric(System.Collections.Generic.List<String> parts, int digitsCount, String salt)
        {
            byte[] hash = GetHashBytes(parts, salt);
            if (hash == null) return new string('0', digitsCount);

            return GetNumericString(hash, digitsCount);
        }

        /// <summary>
        /// SHA-256 gives 64 hex characters; with maxLength 16 only the first 8 bytes of the hash
        /// remain.
        /// </summary>
        static String GetHashHex(System.Collections.Generic.List<String> parts, int maxLength, String salt)
        {
            byte[] hash = GetHashBytes(parts, salt);
            if (hash == null) return new string('0', maxLength);

            String hashHexString = ByteArrayToString(hash);
            if (hashHexString.Length > maxLength) hashHexString = hashHexString.Substring(0, maxLength);

            return hashHexString;
        }

        /// <summary>
        /// Two uppercase hex characters per byte, so the bytes 0x0A and 0xFF become "0AFF".
        /// </summary>
        static String ByteArrayToString(byte[] bytes)
        {
            if (bytes == null) return null;

            System.Text.StringBuilder sb = new System.Text.StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
            {
                sb.Append(b.ToString("X2"));
            }
            return sb.ToString();
        }

        static String Reverse(String value)
        {
            if (value == null) return null;

            char[] arr = value.ToCharArray();
            Array.Reverse(arr);
            return new String(arr);
        }

        /// <summary>
        /// Maps leading hash bits to a number with exactly digitsCount digits. The start is
        /// 10^(d-1), and bitsCount bits from the hash are added. Since 2^bitsCount stays below
        /// 0.9*10^d, the sum keeps d digits and the first digit is never zero.
        /// </summary>
        static String GetNumericString(byte[] bytes, int digitsCount)
        {
            if (bytes == null) throw new ArgumentNullException("bytes");
            if (digitsCount <= 0 || digitsCount > 16) throw new ArgumentOutOfRangeException("digitsCount");

            // 0.9 to ensure that the undelying bytes have at least 10% more storage than the result require
            int bitsCount = (int)Math.Floor(Math.Log(Math.Pow(10, digitsCount) * 0.9, 2));
            int bytesCount = (bitsCount - 1) / 8 + 1;

            ulong v = (ulong)Math.Pow(10, (digitsCount - 1));
            ulong b;
            int shift;

            // Byte i fills bits from bitsCount-8(i+1) upward. When the shift goes negative, only
            // the top bits of the last byte are kept. For 8 digits the shifts are 18, 10, 2 and
            // -6, so the fourth byte adds its top 2 bits. A short array is padded with zeros.
            for (int i = 0; i < bytesCount; i++)
            {
                shift = bitsCount - (8 * (i + 1));
                b = i < bytes.Length ? bytes[i] : 0UL;
                if (shift >= 0)
                    v = v + (b << shift);
                else
                    v = v + (b >> (-shift));
            }

            // Pads with leading zeros to the digit count. The start value already gives that many
            // digits.
            return v.ToString((new string('0', digitsCount)));
        }

        // Old Client Serialnumber techniques
        public static bool TryGetOldClientId(Exception thrownException, out String clientId, out TimeSpan duration, out Exception exception)
        {
            // Cached like the serials but without a lock; callers inside GetSerialNumbers already
            // hold SyncRoot. Only the first call's thrownException affects the cached result, and
            // later calls ignore theirs.
            if (_OldClientId == null && _OldClientIdException == null)
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                try
                {
                    _OldClientId = GenerateOldClientId(thrownException);
                }
                catch (Exception ex)
                {
                    _OldClientIdException = ex;
                }
                _OldClientIdDuration = sw.Elapsed;
            }

            clientId = _OldClientId;
            duration = _OldClientIdDuration;
            exception = _OldClientIdException;
            return clientId != null && exception == null;
        }

        //Cached result of TryGetOldClientId()
        static String _OldClientId;
        /// <summary>
        /// The duration of the first attempt, returned with every cached result.
        /// </summary>
        static TimeSpan _OldClientIdDuration;
        static Exception _OldClientIdException;
        /// <summary>
        /// Returns the cached older id or throws the cached exception. A null id with no exception
        /// is returned as null.
        /// </summary>
        public static String GetOldClientUniqueId_OrThrowException(Exception thrownException)
        {
            String clientId;
            TimeSpan duration;
            Exception exception;
            TryGetOldClientId(thrownException, out clientId, out duration, out exception);
            if (exception != null) throw exception;
            return clientId;
        }

        /// <summary>
        /// The older id: ClientSerial's value when WMI works, otherwise a settings-dependent
        /// fallback. Passing an exception skips the WMI attempt by going straight to the catch
        /// block.
        /// </summary>
        static String GenerateOldClientId(Exception thrownException)
        {
            try
            {
                if (thrownException != null) throw thrownException;

                return ClientSerial.GetClientUniqueId();
            }
            catch
            {
                // The subkey name is built at run time: each two-character pair of the literal is
                // read as hex and becomes one character. Its default value must parse as a GUID,
                // and the result is "MachineName-GUID" in uppercase D format.
                if (IxveliaRetail_Common.IxveliaRetailSettings.IsIxveliaAirtime)
                {
                    String key = System.Text.RegularExpressions.Regex.Replace(
                        "5644535c434c534944",
                        @"\w{2}",
                        m => ((char)byte.Parse(m.Value, System.Globalization.NumberStyles.HexNumber)).ToString()
                        );

                    using (Microsoft.Win32.RegistryKey key2 = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(key))
                    {
                        // A bare throw inside the catch rethrows the exception that started the
                        // fallback, whether from ClientSerial or passed in.
                        if (key2 == null) throw;

                        string value = key2.GetValue("", "") as string;
                        if (String.IsNullOrEmpty(value)) throw;

                        // Text that is not a GUID makes this constructor throw a FormatException,
                        // and that replaces the original exception.
                        Guid guid = new Guid(value);
                        return Environment.MachineName + "-" + guid.ToString("D").ToUpper();
                    }
                }

                if (IxveliaRetail_Common.IxveliaRetailSettings.IsIxveliaRetail)
                {
                    // The registry value defaults to "", which gives "MachineName-". That still
                    // counts as a successful older id.
                    return Environment.MachineName + "-" + IxveliaRetail_Common.IxveliaRegistry.GetString("AltKey", "");
                }

                // Neither fallback applies, so the failure propagates and is cached by
                // TryGetOldClientId.
                throw;
            }
        }

        /// <summary>
        /// One value per collected source; Info and Part.ToString switch over all of them.
        /// </summary>
        public enum PartType
        {
            BiosSerialNumber, OsSerialNumber,
            MachineName, VolumeSerialNumber, SystemCreationDate, UserCreationDate, UserSID, FileSystemSalt,
            OldClientId
        }

        /// <summary>
        /// An immutable result of one source: either a value or the exception, plus how long
        /// reading it took. The static salts feed the four hashes, one each, so changing any salt
        /// changes the matching serial on every machine.
        /// </summary>
        public class Part
        {
            public static String Salt0 = "fibFn";
            public static String Salt1 = "ktndD";
            public static String Salt2 = "jrbsS";
            public static String Salt3 = "hevaA";

            public PartType Type { get; private set; }
            public String Value { get; private set; }
            public Exception Exception { get; private set; }
            public TimeSpan Duration { get; private set; }
            /// <summary>
            /// Success needs both a value and no exception. A Part with both null, such as a
            /// skipped BIOS query, is a failure.
            /// </summary>
            public Boolean Success { get { return Value != null && Exception == null; } }

            public Part(PartType type, String value, Exception exception, TimeSpan duration)
            {
                Type = type;
                Value = value;
                Exception = exception;
                Duration = duration;
            }

            /// <summary>
            /// Adds nothing for failed parts, so the hash inputs shrink instead of carrying
            /// placeholders.
            /// </summary>
            public void IfSuccessIncludeInto(System.Collections.Generic.IList<String> list)
            {
                if (list != null && Success)
                {
                    list.Add(Value);
                }
            }

            /// <summary>
            /// Compact diagnostic form "code#value+Nms". A volume serial "123" read in 4 ms gives
            /// "VS#123+4ms"; a failure shows the exception type and message instead of the value.
            /// </summary>
            public override string ToString()
            {

                string str;
                switch (Type)
                {
                    case PartType.BiosSerialNumber: str = "BS"; break;
                    case PartType.OsSerialNumber: str = "OS"; break;
                    case PartType.MachineName: str = "MN"; break;
                    case PartType.VolumeSerialNumber: str = "VS"; break;
                    case PartType.SystemCreationDate: str = "SD"; break;
                    case PartType.UserCreationDate: str = "UD"; break;
                    case PartType.UserSID: str = "SID"; break;
                    case PartType.FileSystemSalt: str = "FS"; break;
                    case PartType.OldClientId: str = "OCI"; break;
                    // Covers numeric values outside the enum by printing the raw number.
                    default: str = ((Int32)Type).ToString(); break;
                }

                string timeStr = "+" + Duration.TotalMilliseconds.ToString("0") + "ms";
                if (Exception != null)
                    return str + "#" + Exception.GetType().Name + ":" + Exception.Message + timeStr;
                else
                    return str + "#" + (Value ?? "(null)") + timeStr;
            }
        }


        /// <summary>
        /// Gives named access to the parts by type. Unless built from a null array, it requires
        /// exactly one of each of the nine types.
        /// </summary>
        public class Info
        {
            public Part BiosSerialNumber { get; private set; }
            public Part OsSerialNumber { get; private set; }
            public Part MachineName { get; private set; }
            public Part VolumeSerialNumber { get; private set; }
            public Part SystemCreationDate { get; private set; }
            public Part UserCreationDate { get; private set; }
            public Part UserSID { get; private set; }
            public Part FileSystemSalt { get; private set; }
            public Part OldClientId { get; private set; }
            public TimeSpan Duration { get; private set; }

            public Info(Part[] parts, TimeSpan duration)
            {
                // A null array returns early without the checks below, leaving every part null and
                // Duration zero.
                if (parts == null) return;

                foreach (Part part in parts)
                {
                    if (part == null) continue;
                    // A later part of the same type overwrites an earlier one.
                    switch (part.Type)
                    {
                        case PartType.BiosSerialNumber: BiosSerialNumber = part; break;
                        case PartType.OsSerialNumber: OsSerialNumber = part; break;
                        case PartType.MachineName: MachineName = part; break;
                        case PartType.VolumeSerialNumber: VolumeSerialNumber = part; break;
                        case PartType.SystemCreationDate: SystemCreationDate = part; break;
                        case PartType.UserCreationDate: UserCreationDate = part; break;
                        case PartType.UserSID: UserSID = part; break;
                        case PartType.FileSystemSalt: FileSystemSalt = part; break;
                        case PartType.OldClientId: OldClientId = part; break;
                    }
                }

                Duration = duration;

                if (BiosSerialNumber == null) throw new InvalidOperationException("Missign part 1");
                if (OsSerialNumber == null) throw new InvalidOperationException("Missign part 2");
                if (MachineName == null) throw new InvalidOperationException("Missign part 3");
                if (VolumeSerialNumber == null) throw new InvalidOperationException("Missign part 4");
                if (SystemCreationDate == null) throw new InvalidOperationException("Missign part 5");
                if (UserCreationDate == null) throw new InvalidOperationException("Missign part 6");
                if (UserSID == null) throw new InvalidOperationException("Missign part 7");
                if (FileSystemSalt == null) throw new InvalidOperationException("Missign part 8");
                if (OldClientId == null) throw new InvalidOperationException("Missign part 9");
            }

            /// <summary>
            /// A fixed order independent of input order, with missing parts dropped.
            /// </summary>
            public Part[] Parts
            {
                get
                {
                    var list = new System.Collections.Generic.List<Part>() {
                        BiosSerialNumber, OsSerialNumber,
                        MachineName,
                        VolumeSerialNumber,
                        SystemCreationDate, UserCreationDate, UserSID,
                        FileSystemSalt,
                        OldClientId,
                    };
                    return list.FindAll(o => o != null).ToArray();
                }
            }

            /// <summary>
            /// Joins the parts and appends the total, for example "VS#123+4ms;...;Total:250ms" with
            /// ";" as separator.
            /// </summary>
            public String ToString(String separator)
            {
                return String.Join(separator, Array.ConvertAll(Parts, o => o.ToString()))
                    + separator + "Total:" + Duration.TotalMilliseconds.ToString("0") + "ms";
            }

            public override string ToString()
            {
                // One part per line for diagnostics.
                return ToString("\r\n");
            }
        }
    }
}
