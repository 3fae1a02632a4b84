/*
 * Manages licence activation, a trial-day countdown and server-side recovery allowances for one
 * product, keeping its state under HKEY_CURRENT_USER at SOFTWARE\A_company\product name\Activator.
 * The constructor loads the saved key and activation data from the registry, and the activationKey
 * and activationData setters write changes back through regSet. Trial state (first run, last run,
 * days allowed) is an AES-encrypted binary property list stored twice: as a registry value and at
 * a path built from the assembly location plus a fixed suffix. LoadLastRun merges both copies
 * toward the most restrictive values, demoDaysLeft recomputes the count, and SaveLastRun rewrites
 * both copies. Server calls pass the hardware ID, key, product ID and version to Module1.opk, and
 * Base64 replies go through activationInfoFor, where an errorCode of "0" marks success.
 */
using System;
using System.Runtime.InteropServices;

namespace NortaRo
{
    public partial class WinActivator
    {
        
        // Public Key from server
        static string A_public_key = "-----BEGIN PUBLIC KEY-----\r\nMIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAyT8JlX1QQge5FKZyyYJt\r\nHJQTn9e0QkTVngRrEYGlg0oShqRdGiVDYQO8t5CF8sVlNg2nu9LFPUCUYhNb03QJ\r\neBN+FodLfjP0AgxlyjZ0rYBJ3pol2wIkFQPy/shKWuDHsEELepGFp+jfS6ezDOl0\r\nVKgM2ZhhirT1KobfeecZ7+7yMfab02Nl4N2KI/X4+T3wIMoLPJ6pmT+X3myAz1Do\r\ny18EZUsyxMxvD3enIsjLPjfDHOmA6gEvpEjb+JnQL+OANBizPYjijd565SGfzmTA\r\nesgCyOIayKeO7yyWwGHecYn+VPod4D1rnn1dqNuuTU2jnHis4myjkOy7CTv6eSWD\r\nxQIDAQAB\r\n-----END PUBLIC KEY-----";
        /// <summary>
        /// Endpoints: the base URL is used for activation, get/ by getFileLimit, set/ by
        /// tryRecover, getparams/ by GetRestoredSize and setparams/ by SetRestoredSize.
        /// </summary>
        static string A_server_url = "https://licensing.example/activator/";
        static string A_server_get_url = "https://licensing.example/activator/get/";
        static string A_server_set_url = "https://licensing.example/activator/set/";
        static string A_server_getparams_url = "https://licensing.example/activator/getparams/";
        static string A_server_setparams_url = "https://licensing.example/activator/setparams/";
        /// <summary>
        /// Dictionary keys for the three trial values. LoadLastRun and SaveLastRun must use the
        /// same keys, or saved state is silently ignored on the next load.
        /// </summary>
        static string DEMO_DAYS = "demoDays";
        static string DEMO_FIRST_RUN = "demoFirst";
        static string DEMO_LAST_RUN = "demoLast";
        /// <summary>
        /// Second segment of every registry path built in regSet and regGet. Changing it moves all
        /// stored state, so existing keys and trial data would no longer be found.
        /// </summary>
        static string A_company = "RalleRen";
        /// <summary>
        /// Appended after the value inside the string that is MD5-hashed for the checksum sent by
        /// tryRecover and SetRestoredSize.
        /// </summary>
        static string A_checksum_salt = "CHECKSUM_SALT";
                
        /// <summary>
        /// Callback stored by activateAsync before it starts the network request. While it is
        /// non-null, later activateAsync calls do not start another request.
        /// </summary>
        ActivatorCompleteCallback @delegate = null;
        /// <summary>
        /// In-memory copy of the activation blob, filled by the constructor from the registry value
        /// "ActivationData". Code that assigns _activationData directly skips the registry write
        /// that the activationData setter performs.
        /// </summary>
        byte[] _activationData = null;

        /// <summary>
        /// Write-through accessor: setting it updates the cache and the registry value. Setting
        /// null deletes the registry value, because regSet removes the value when the object is
        /// null.
        /// </summary>
        byte[] activationData
        {
            get
            {
                return _activationData;
            }
            set
            {
                _activationData = value;
                regSet(value, "ActivationData");
            }
        }
        /// <summary>
        /// Writes or deletes a value directly under the Activator key, with no extra subkey.
        /// </summary>
        public void regSet(object @object, string key)
        {
            regSet(@object, key, null);
        }

        /// <summary>
        /// Builds SOFTWARE\A_company\m_productName\Activator[\path] under HKCU. Behaviour depends
        /// on the arguments. With key null, path non-null and object null, the whole subkey tree is
        /// deleted. With key non-null, the value is set, or deleted when object is null. Any other
        /// combination does nothing. Registry errors are caught and ignored, so a failed write
        /// gives no signal to the caller.
        /// </summary>
        private void regSet(object @object, string key, string path)
        {
            Microsoft.Win32.RegistryKey water = null;
            string str;

            // m_productName must already be set, which is why the constructor assigns it before
            // its first regGet.
            str = "SOFTWARE\\" + A_company + "\\" + m_productName + "\\Activator";
            if (!string.IsNullOrEmpty(path))
            {
                str += "\\" + path;
            }
           
            // A null key with a non-null object falls through this branch and writes nothing.
            if(key == null)
            {
                if (path != null && @object == null)
                {
                    try
                    {
                        // DeleteSubKeyTree throws if the subkey does not exist. The empty catch
                        // turns a missing tree into a no-op, which SaveLastRun relies on during
                        // its first save.
                        Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(str);
                    }
                    catch (Exception gas)
                    {
                    }
                }
            }
            else
            {
                water = null;
                try
                {
                    // CreateSubKey opens the key writable and creates it, along with any missing
                    // parents, if needed.
                    water = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(str);
                    if (water != null)
                    {
                        if (@object == null)
                        {
                            // DeleteValue throws when the value is absent. That exception is
                            // swallowed below, so deleting twice is harmless.
                            water.DeleteValue(key);
                        }
                        else
                        {
                            water.SetValue(key, @object);
                        }
                    }
                }
                catch (Exception bow)
                {
                }
                finally
                {
                    if (water != null)
                    {
                        water.Close();
                    }
                }
            }
            // Keeps this instance reachable until the registry work finishes. It has no other
            // effect.
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Reads a value directly under the Activator key, with no subkey.
        /// </summary>
        private object regGet(string key)
        {
            return regGet(key, null);
        }

        /// <summary>
        /// Opens the same path regSet builds, read-only, and returns the raw value: a string, a
        /// byte[] or another registry type. It returns null when the key or value is missing or an
        /// exception occurs. Callers cast with "as", so a value of the wrong type also comes out as
        /// null.
        /// </summary>
        private object regGet(string key, string path)
        {
            Microsoft.Win32.RegistryKey water;
            string str;
            object dog;

            dog = null;
            water = null;
            str = "SOFTWARE\\" + A_company + "\\" + m_productName + "\\Activator";
            if (!string.IsNullOrEmpty(path))
            {
                str += "\\" + path;
            }
            try
            {
                // OpenSubKey returns null rather than throwing when the key does not exist,
                // leaving dog null.
                water = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(str, false);
                if (water != null)
                {
                    dog = water.GetValue(key);
                }
            }
            catch (Exception gag)
            {
            }
            finally
            {
                if (water != null)
                {
                    water.Close();
                }
            }
            GC.KeepAlive(this);
            return dog;
        }
        /// <summary>
        /// Trial state filled by LoadLastRun and written by SaveLastRun. lastRun is the latest time
        /// seen, firstRun the earliest, and demoDays the smallest remaining-day count recorded.
        /// </summary>
        private DateTime lastRun;
        private DateTime firstRun;
        private int demoDays;
        /// <summary>
        /// Product identity. The version and ID also serve as the password and salt for
        /// Encrypt/Decrypt, and together they name the registry value holding trial data.
        /// </summary>
        private string m_productId;
        private string m_productVersion;
        private string m_key;
        private string m_productName;


        /// <summary>
        /// Rebuilds the trial state from two stored copies, the registry value and the file, and
        /// merges them so that neither copy can loosen the result. The latest lastRun, the earliest
        /// firstRun and the smallest demoDays win. Any read, decrypt or parse failure on one copy
        /// just skips that copy. Example: with now at day 10, a registry lastRun of day 12 and a
        /// file lastRun of day 11, lastRun ends as day 12.
        /// </summary>
        private void LoadLastRun()
        {
            Claunia.PropertyList.NSDictionary nSDictionary, nSDictionary2;
            Claunia.PropertyList.NSNumber nSNumber1;
            Claunia.PropertyList.NSDate nSDate1, nSDate2;
            Claunia.PropertyList.NSObject val1;
            Claunia.PropertyList.NSNumber nSNumber2;
            Claunia.PropertyList.NSDate pig, crocs;
            Claunia.PropertyList.NSObject banana;
            byte[] flower;
            byte[] randomData = null;
            nSDictionary2 = null;
            banana = null;
            crocs = null;
            pig = null;
            nSNumber2 = null;
            flower = null;
            nSDictionary = null;
            val1 = null;
            nSDate2 = null;
            nSDate1 = null;
            nSNumber1 = null;

            // Starts from "now" and the full limit, so with no stored copy the trial begins at
            // this call with qsl days allowed.
            lastRun = DateTime.Now;
            firstRun = DateTime.Now;
            demoDays = qsl;

            // v names the registry value in the "versions" subkey, and v2 is the file path. Both
            // must match SaveLastRun exactly.
            string v = m_productVersion + "/" + m_productId;
            string v1 = ":cfx#1bchkdw";
            string v2 = System.Reflection.Assembly.GetExecutingAssembly().Location + v1;


            try
            {
                // A non-byte[] value comes out as null here and the registry copy is skipped.
                randomData = regGet(v, "versions") as byte[];
                if (randomData != null)
                {
                    // Decrypt returns null on failure. The resulting parse failure is caught
                    // below, so a copy that cannot be decrypted leaves the defaults in place.
                    nSDictionary2 = Claunia.PropertyList.BinaryPropertyListParser.Parse(Decrypt(randomData)) as Claunia.PropertyList.NSDictionary;
                    if (nSDictionary2 != null)
                    {
                        banana = null;
                        if (nSDictionary2.TryGetValue(DEMO_LAST_RUN, out banana))
                        {
                            crocs = banana as Claunia.PropertyList.NSDate;
                            if (crocs != null)
                            {
                                DateTime by = crocs.Date;
                                TimeSpan bz = by - lastRun;
                                // Only moves lastRun forward. A stored time later than the current
                                // value, such as one saved before the clock was turned back, is
                                // kept.
                                if (bz.TotalSeconds > 0)
                                {
                                    lastRun = crocs.Date;
                                }
                            }
                        }
                        if (nSDictionary2.TryGetValue(DEMO_FIRST_RUN, out banana))
                        {
                            pig = banana as Claunia.PropertyList.NSDate;
                            if (pig != null)
                            {
                                DateTime bw = pig.Date;
                                TimeSpan bx = bw.Subtract(firstRun);
                                // Only moves firstRun backward, so the earliest recorded start
                                // always wins.
                                if (bx.TotalSeconds < 0)
                                {
                                    firstRun = pig.Date;
                                }
                            }
                        }
                        if (nSDictionary2.TryGetValue(DEMO_DAYS, out banana))
                        {
                            nSNumber2 = banana as Claunia.PropertyList.NSNumber;
                            // Keeps the smallest day count, so a lower stored value can never be
                            // raised by either source.
                            if (nSNumber2 != null && nSNumber2.ToInt() < demoDays)
                            {
                                demoDays = nSNumber2.ToInt();
                            }
                        }
                    }
                }
            }
            catch (Exception eggshell)
            {
            }

            // Same merge as above, applied to the file copy. A missing file throws inside
            // ReadAllBytes and is ignored.
            try
            {
                flower = System.IO.File.ReadAllBytes(v2);
                if (flower != null)
                {
                    nSDictionary = Claunia.PropertyList.BinaryPropertyListParser.Parse(Decrypt(flower)) as Claunia.PropertyList.NSDictionary;
                    if (nSDictionary != null)
                    {
                        val1 = null;
                        if (nSDictionary.TryGetValue(DEMO_LAST_RUN, out val1))
                        {
                            nSDate2 = val1 as Claunia.PropertyList.NSDate;
                            if (nSDate2 != null)
                            {
                                DateTime a = nSDate2.Date;
                                TimeSpan b = a - lastRun;
                                if (b.TotalSeconds > 0)
                                {
                                    lastRun = nSDate2.Date;
                                }
                            }
                        }
                        if (nSDictionary.TryGetValue(DEMO_FIRST_RUN, out val1))
                        {
                            nSDate1 = val1 as Claunia.PropertyList.NSDate;
                            if (nSDate1 != null)
                            {
                                DateTime c = nSDate1.Date;
                                TimeSpan d = c.Subtract(firstRun);
                                if (d.TotalSeconds < 0)
                                {
                                    firstRun = nSDate1.Date;
                                }
                            }
                        }
                        if (nSDictionary.TryGetValue(DEMO_DAYS, out val1))
                        {
                            nSNumber1 = val1 as Claunia.PropertyList.NSNumber;
                            if (nSNumber1 != null && nSNumber1.ToInt() < demoDays)
                            {
                                demoDays = nSNumber1.ToInt();
                            }
                        }
                    }
                }
            }
            catch (Exception snowy)
            {
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Serialises firstRun, lastRun and demoDays into a binary property list and encrypts it.
        /// It replaces the registry copy, then overwrites the file copy. Failures in either write
        /// are swallowed, so one copy may end up stale. LoadLastRun's merge rules make an
        /// out-of-date copy harmless as long as it is not more restrictive than it should be.
        /// </summary>
        private void SaveLastRun()
        {
            System.IO.MemoryStream memory = null;
            Claunia.PropertyList.NSDictionary nSDictionary;
            byte[] arr;
            var stream = new System.IO.MemoryStream();
            string v = m_productVersion + "/" + m_productId;
            string v1 = ":cfx#1bchkdw";
            string v2 = System.Reflection.Assembly.GetExecutingAssembly().Location + v1;

            nSDictionary = new Claunia.PropertyList.NSDictionary();
            Claunia.PropertyList.NSObject val1 = Claunia.PropertyList.NSObject.Wrap((object)firstRun);
            string value1 = DEMO_FIRST_RUN;
            nSDictionary[value1] = val1;
            Claunia.PropertyList.NSObject val2 = Claunia.PropertyList.NSObject.Wrap((object)lastRun);
            string value2 = DEMO_LAST_RUN;
            nSDictionary[value2] = val2;
            // demoDays is widened to long for the NSNumber wrapper. LoadLastRun reads it back with
            // ToInt.
            Claunia.PropertyList.NSNumber val3 = Claunia.PropertyList.NSObject.Wrap((long)demoDays);
            string value3 = DEMO_DAYS;
            nSDictionary[value3] = val3;

            using (memory = stream)
            {
                Claunia.PropertyList.BinaryPropertyListWriter.Write(memory, nSDictionary);
                // Encrypt returns null on failure. regSet would then delete the value, and
                // WriteAllBytes with null throws into the catch.
                arr = Encrypt(memory.ToArray());

                // Deletes the whole "versions" subkey first, so only the value for the current
                // version/product pair remains.
                regSet(null, null, "versions");

                // Recreates the subkey and stores the encrypted blob under the version/product
                // name.
                regSet(arr, v, "versions");
                try
                {
                    // Writes the same blob to the file path, ignoring I/O errors.
                    System.IO.File.WriteAllBytes(v2, arr);
                }
                catch (Exception cat)
                {
                }
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Sends an activation request with uid as the hardware ID. When async is true it attaches
        /// OnTaskComlete to the task and returns null at once, so the reply is handled there. When
        /// false it blocks on the task and returns the Base64-decoded body. On an HTTP error status
        /// it puts the reason phrase into error and returns null. Network failures and bad Base64
        /// are caught and also give null, leaving error unchanged.
        /// </summary>
        private byte[] activateWith(string uid, ref string error, [MarshalAs(UnmanagedType.U1)] bool async)
        {
            System.Net.Http.HttpResponseMessage httpResponseMessage;
            string b64;
            System.Threading.Tasks.Task<System.Net.Http.HttpResponseMessage> task = null;
            httpResponseMessage = null;
            b64 = null;


            try
            {
                // The trailing empty string is the options argument; the set-style calls further
                // down pass an encoded query string in that position.
                task = Module1.opk(A_server_url, uid, m_key, m_productId, m_productVersion, "");
                if (async)
                {
                    Action<System.Threading.Tasks.Task<System.Net.Http.HttpResponseMessage>> action = OnTaskComlete;
                    task.ContinueWith(action);
                }
                else
                {
                    // Blocking on Result wraps network failures in an AggregateException, which
                    // the catch below absorbs.
                    httpResponseMessage = task.Result;
                    if (httpResponseMessage != null)
                    {
                        if (httpResponseMessage.IsSuccessStatusCode)
                        {
                            if (httpResponseMessage.Content != null)
                            {
                                b64 = httpResponseMessage.Content.ReadAsStringAsync().Result;
                                if (b64 != null)
                                {
                                    // A body that is not valid Base64 throws FormatException here,
                                    // and the method returns null.
                                    byte[] arr = Convert.FromBase64String(b64);
                                    GC.KeepAlive(this);
                                    return arr;
                                }
                            }
                        }
                        else
                        {
                            error = httpResponseMessage.ReasonPhrase;
                        }
                    }
                }
            }
            catch (Exception dog)
            {
            }
            GC.KeepAlive(this);
            return null;
        }
        /// <summary>
        /// Reverses Encrypt. The key material is derived from m_productVersion and m_productId, so
        /// data encrypted under another version or product ID will not read back as the original
        /// bytes. Returns null for null input or on any exception, including a null product ID or
        /// an ID whose UTF-8 form is under eight bytes, which Rfc2898DeriveBytes rejects as a salt.
        /// </summary>
        private byte[] Decrypt(byte[] data)
        {
            if (data == null)
            {
                return null;
            }
            System.Security.Cryptography.Aes aes;
            System.Security.Cryptography.CryptoStream stream;
            System.IO.MemoryStream memory;
            System.Security.Cryptography.DeriveBytes key;
            byte[] arr = null;
            
            try
            {
                aes = System.Security.Cryptography.Aes.Create();
                aes.Mode = System.Security.Cryptography.CipherMode.CFB;
                aes.Padding = System.Security.Cryptography.PaddingMode.None;
                // PBKDF2 with the version as password, the product ID as salt and 1000 iterations.
                // Encrypt uses identical parameters, and any change here must be made in both
                // places.
                key = new System.Security.Cryptography.Rfc2898DeriveBytes(m_productVersion, System.Text.Encoding.UTF8.GetBytes(m_productId), 1000);
                // Successive GetBytes calls continue the same derived stream: the first 32 bytes
                // become the AES-256 key and the next 16 the IV.
                aes.Key = key.GetBytes(256 / 8);
                aes.IV = key.GetBytes(128 / 8);
                memory = new System.IO.MemoryStream(data.Length);
                // Write-mode CryptoStream: the ciphertext is pushed in and the plaintext collects
                // in memory.
                stream = new System.Security.Cryptography.CryptoStream(memory, aes.CreateDecryptor(), System.Security.Cryptography.CryptoStreamMode.Write);
                stream.Write(data, 0, data.Length);
                // Needed to process the final bytes. Without it, memory could hold an incomplete
                // result.
                stream.FlushFinalBlock();
                arr = memory.ToArray();
            }
            catch (Exception pig)
            {
            }
            GC.KeepAlive(this);
            return arr;
        }
        /// <summary>
        /// Encrypts data with AES in CFB mode, using a key and IV derived from m_productVersion and
        /// m_productId exactly as in Decrypt. Returns null for null input or on any exception.
        /// </summary>
        private byte[] Encrypt(byte[] data)
        {
            if (data == null)
            {
                return null;
            }
            System.Security.Cryptography.Aes aes;
            System.Security.Cryptography.CryptoStream stream;
            System.IO.MemoryStream memory;
            System.Security.Cryptography.DeriveBytes key;
            byte[] arr = null;
            
            try
            {
                aes = System.Security.Cryptography.Aes.Create();
                aes.Mode = System.Security.Cryptography.CipherMode.CFB;
                aes.Padding = System.Security.Cryptography.PaddingMode.None;
                key = new System.Security.Cryptography.Rfc2898DeriveBytes(m_productVersion, System.Text.Encoding.UTF8.GetBytes(m_productId), 1000);
                aes.Key = key.GetBytes(256 / 8);
                aes.IV = key.GetBytes(128 / 8);
                memory = new System.IO.MemoryStream(data.Length);
                stream = new System.Security.Cryptography.CryptoStream(memory, aes.CreateEncryptor(), System.Security.Cryptography.CryptoStreamMode.Write);
                stream.Write(data, 0, data.Length);
                stream.FlushFinalBlock();
                arr = memory.ToArray();
            }
            catch (Exception pig)
            {
            }
            GC.KeepAlive(this);
            return arr;
        }
        /// <summary>
        /// Sets up the product identity and loads the saved key and activation data from the
        /// registry. m_productName has to be assigned before the first regGet because it is part of
        /// the registry path. The trial limit starts at 14 days.
        /// </summary>
        public WinActivator(string productId, string version, string activationKey, string productName)
        {
            // Default trial length. It can be changed through demoDaysLimit before demoDaysLeft is
            // called.
            qsl = 14;
            m_productId = productId;
            m_productName = productName;
            m_productVersion = version;
            
            Object heart;

            string kk1 = "ActivationKey";

            // A key stored by an earlier activationKey assignment takes priority over the
            // activationKey argument.
            m_key = regGet(kk1, null) as string;
            string kk2 = "ActivationData";

            heart = regGet(kk2, null);
            _activationData = heart as byte[];

            // The argument is used only when the registry holds no key string.
            if (m_key == null)
            {
                m_key = activationKey;
            }
        }
        /// <summary>
        /// Starts activation and reports the outcome through complete. With a null callback nothing
        /// happens. If a callback is already stored from an earlier call, it reports NO_ERROR_CODE
        /// immediately and starts no request. Missing identity or key gives BAD_PARAMS. If stored
        /// activation data is parsed by parseDic and yields ACTIVATION_OK, the callback fires
        /// synchronously. Otherwise the callback is kept and an asynchronous server request is
        /// started.
        /// </summary>
        public void activateAsync(ActivatorCompleteCallback complete)
        {
            Claunia.PropertyList.NSDictionary nSDictionary;
            string uid = null;
            if (complete == null)
            {
                GC.KeepAlive(this);
            }
            else
            {
                // Any stored callback, even one whose request has finished, short-circuits every
                // later call on this instance.
                if (@delegate != null)
                {
                    complete(activationStatus.NO_ERROR_CODE);
                    GC.KeepAlive(this);
                }
                else
                {
                    // Reset first, so a result from an earlier activation cannot leak into this
                    // one.
                    m_activation_result = activationStatus.ACTIVATION_FAILURE;

                    // All three values are sent to the server and feed the encryption key
                    // derivation.
                    if (m_productId == null || m_key == null || m_productVersion == null)
                    {
                        complete(activationStatus.BAD_PARAMS);
                        GC.KeepAlive(this);
                    }
                    else
                    {
                        // Only a non-null blob that also yields a dictionary is checked locally.
                        // Stored data that does not produce a dictionary falls to the else branch
                        // like having no data.
                        nSDictionary = activationInfoFor(_activationData);
                        if (_activationData != null && nSDictionary != null)
                        {
                            parseDic(nSDictionary, null);
                            if (m_activation_result == activationStatus.ACTIVATION_OK)
                            {
                                complete(activationStatus.ACTIVATION_OK);
                                GC.KeepAlive(this);
                                return;
                            }
                        }
                        else
                        {
                            // When a local check runs but does not give ACTIVATION_OK,
                            // m_activation_result keeps whatever parseDic left and the server is
                            // asked anyway.
                            m_activation_result = activationStatus.NOT_ACTIVATED;
                        }
                        // Must be stored before the request starts so that the completion handler
                        // has the callback to call.
                        @delegate = complete;
                        uid = null;
                        // The error string is not read afterwards, since in async mode the
                        // failures reach the completion handler instead.
                        activateWith(this.getHardwareID(), ref uid, true);
                    }
                }
            }
        }
        /// <summary>
        /// Returns the dictionary from activationInfoFor for the cached activation data, without
        /// contacting the server.
        /// </summary>
        public Claunia.PropertyList.NSDictionary activationInfo()
        {
            return activationInfoFor(_activationData);
        }
        /// <summary>
        /// Reloads the trial state, recomputes how many trial days remain, saves the result and
        /// returns it. The result never exceeds qsl and is never negative. Each call also pushes
        /// lastRun forward to "now" in storage, so later calls keep measuring from the newest time
        /// seen.
        /// </summary>
        public int demoDaysLeft()
        {
            LoadLastRun();
            int v2, v3;
            DateTime now = DateTime.Now;
            TimeSpan v0 = lastRun - now;
            // lastRun is at least "now" after LoadLastRun, so this difference is never negative. A
            // stored last run more than an hour in the future, as after turning the clock back,
            // ends the trial.
            if (v0.TotalSeconds > 3600)
            {
                demoDays = 0;
            }

            TimeSpan v1 = lastRun - firstRun;
            // Remaining days are the limit minus whole days between first and last run, truncated
            // toward zero. Example: qsl 14 and 3.5 days elapsed give (int)10.5 = 10.
            v3 = (int)(qsl - v1.TotalDays);
            
            if (v3 < demoDays)
            {
                demoDays = v3;
            }
            v2 = demoDays;

            // Any value outside 0..qsl, such as 20 left over after qsl was lowered below a stored
            // count, is forced to 0 rather than clamped to the limit.
            if (v2 < 0 || v2 > qsl)
            {
                demoDays = 0;
            }
            // Persists the updated state, including the new lastRun, to both copies.
            SaveLastRun();
            return demoDays;
        }

        /// <summary>
        /// Marshals the result as a one-byte boolean for interop callers. The method only checks
        /// the shape of a key string and contacts nothing.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
public bool checkIsValid(string key)
        {
            // Accepts exactly 29 characters with dashes at indices 5, 11, 17 and 23, which gives
            // five groups of five, as in AAAAA-BBBBB-CCCCC-DDDDD-EEEEE. The other characters are
            // not checked.
            if (key != null && key.Length == 29 && key[5] == '-' && key[11] == '-' && key[17] == '-' && key[23] == '-')
            {
                return true;
            }
            GC.KeepAlive(this);
            return false;
        }
        /// <summary>
        /// Asks the get/ endpoint for the recovery allowance and returns a dictionary with
        /// rec_total (from key_options.recover), rec_current (from key_activation_options.recover)
        /// and limit (their difference). When the request fails or the reply is not usable, all
        /// three are 0. The method returns null only if an exception escapes, for example bad
        /// Base64 or a network failure.
        /// </summary>
        public Claunia.PropertyList.NSDictionary getFileLimit()
        {
            Claunia.PropertyList.NSObject val;
            long v4, v3;
            Claunia.PropertyList.NSDictionary nSDictionary3, nSDictionary2;
            System.Net.Http.HttpResponseMessage httpResponseMessage = null;
            Claunia.PropertyList.NSString str1, str2, str4;
            Claunia.PropertyList.NSDictionary nSDictionary;
            Claunia.PropertyList.NSString str5;
            Claunia.PropertyList.NSDictionary nSDictionary5;
            string v6 = null;
            nSDictionary2 = null;
            val = null;
            str2 = null;
            str1 = null;
            str5 = null;
            nSDictionary = null;
            str4 = null;
            nSDictionary5 = null;
            v4 = 0;
            v3 = 0;

            try
            {
                string s1 = "";
                string v0 = this.getHardwareID();
                string v1 = m_key;
                string v2 = m_productId;
                string v3a = m_productVersion;
                string v5 = s1;
                
                // Blocking call. Its exceptions jump to the outer catch and the method returns
                // null instead of zeros.
                httpResponseMessage = Module1.opk(A_server_get_url, v0, v1, v2, v3a, v5).Result;
                if (httpResponseMessage != null && httpResponseMessage.IsSuccessStatusCode)
                {
                    if (httpResponseMessage.Content != null)
                    {
                        v6 = httpResponseMessage.Content.ReadAsStringAsync().Result;
                        if (v6 != null)
                        {
                            // Server replies are decoded by the same activationInfoFor used for
                            // stored activation data.
                            nSDictionary2 = activationInfoFor(Convert.FromBase64String(v6));
                            val = null;
                            if (nSDictionary2 != null)
                            {
                                str2 = null;
                                str1 = null;
                                if (nSDictionary2.TryGetValue("errorCode", out val))
                                {
                                    str2 = val as Claunia.PropertyList.NSString;
                                }
                                if (nSDictionary2.TryGetValue("key_type", out val))
                                {
                                    str1 = val as Claunia.PropertyList.NSString;
                                }
                                // A missing or non-numeric "recover" string leaves the total at 0,
                                // because the inner try swallows the parse error.
                                if (nSDictionary2.TryGetValue("key_options", out val))
                                {
                                    nSDictionary5 = val as Claunia.PropertyList.NSDictionary;
                                    if (nSDictionary5 != null && nSDictionary5.TryGetValue("recover", out val))
                                    {
                                        str4 = val as Claunia.PropertyList.NSString;
                                        if (str4 != null)
                                        {
                                            try
                                            {
                                                v4 = Int64.Parse(str4.ToString());
                                            }
                                            catch (Exception kitten)
                                            {
                                            }
                                        }
                                    }
                                }
                                // Same extraction for the count already used. A parse failure
                                // leaves it at 0.
                                if (nSDictionary2.TryGetValue("key_activation_options", out val))
                                {
                                    nSDictionary = val as Claunia.PropertyList.NSDictionary;
                                    if (nSDictionary != null && nSDictionary.TryGetValue("recover", out val))
                                    {
                                        str5 = val as Claunia.PropertyList.NSString;
                                        if (str5 != null)
                                        {
                                            try
                                            {
                                                v3 = Int64.Parse(str5.ToString());
                                            }
                                            catch (Exception puppy)
                                            {
                                            }
                                        }
                                    }
                                }
                                // Counts are accepted only when errorCode is "0", key_type is "1",
                                // the total is positive and the total exceeds the current count.
                                // Example: total 100 and current 30 pass, while total 30 and
                                // current 30 fail.
                                bool valid = false;
                                if (str2 != null)
                                {
                                    string v10 = "0";
                                    if (str2.ToString() == v10 && str1 != null)
                                    {
                                        string v11 = "1";
                                        if (str1.ToString() == v11 && v4 > 0 && v4 - v3 > 0)
                                        {
                                            valid = true;
                                        }
                                    }
                                }
                                // Any failed check zeroes both counts, so callers see limit 0
                                // rather than partial data.
                                if (!valid)
                                {
                                    v3 = 0;
                                    v4 = 0;
                                }
                            }
                        }
                    }
                }

                // Built even when the request failed or the reply was unreadable, which then gives
                // all-zero entries.
                nSDictionary3 = new Claunia.PropertyList.NSDictionary();
                Claunia.PropertyList.NSObject val1 = Claunia.PropertyList.NSObject.Wrap(v4);
                string value1 = "rec_total";
                nSDictionary3[value1] = val1;
                Claunia.PropertyList.NSObject val2 = Claunia.PropertyList.NSObject.Wrap(v3);
                string value2 = "rec_current";
                nSDictionary3[value2] = val2;
                // Remaining recoveries. Example: total 100 and current 30 give 70.
                Claunia.PropertyList.NSObject val3 = Claunia.PropertyList.NSObject.Wrap(v4 - v3);
                string value3 = "limit";
                nSDictionary3[value3] = val3;

                return nSDictionary3;
            }
            catch (Exception iceCream)
            {
            }
            GC.KeepAlive(this);

            return null;
        }
        /// <summary>
        /// Reads the "recovermb" setting from the getparams/ endpoint. Returns -1 when no usable
        /// reply arrives (request failure, HTTP error status, no dictionary, or an exception), and
        /// 0 when a dictionary arrives but errorCode is not "0" or the size is not positive.
        /// Otherwise it returns the parsed size.
        /// </summary>
        public long GetRestoredSize()
        {
            System.Net.Http.HttpResponseMessage httpResponseMessage = null;
            long size;
            Claunia.PropertyList.NSString status;
            Claunia.PropertyList.NSObject val;
            Claunia.PropertyList.NSDictionary nSDictionary;
            Claunia.PropertyList.NSString sizeStr;
            Claunia.PropertyList.NSDictionary defaultOptions;
            string v2 = null;
            nSDictionary = null;
            val = null;
            status = null;
            defaultOptions = null;

            // Sentinel for "no answer", distinct from the 0 given for a rejected or empty answer.
            size = -1;
            sizeStr = null;

            try
            {
                string v0 = "";
                string v1 = getHardwareID();
                string v3 = m_key;
                string v4 = m_productId;
                string v5 = m_productVersion;
                // The getparams/ call passes an empty options string, like getFileLimit.
                httpResponseMessage = Module1.opk(A_server_getparams_url, v1, v3, v4, v5, v0).Result;
                if (httpResponseMessage != null && httpResponseMessage.IsSuccessStatusCode)
                {
                    if (httpResponseMessage.Content != null)
                    {
                        v2 = httpResponseMessage.Content.ReadAsStringAsync().Result;
                        if (v2 != null)
                        {
                            nSDictionary = activationInfoFor(Convert.FromBase64String(v2));
                            val = null;
                            if (nSDictionary != null)
                            {
                                status = null;
                                if (nSDictionary.TryGetValue("errorCode", out val))
                                {
                                    status = val as Claunia.PropertyList.NSString;
                                }
                                // A non-numeric value leaves size at -1 here, and the check below
                                // then turns it into 0.
                                if (nSDictionary.TryGetValue("key_activation_param", out val))
                                {
                                    defaultOptions = val as Claunia.PropertyList.NSDictionary;
                                    if (defaultOptions != null && defaultOptions.TryGetValue("recovermb", out val))
                                    {
                                        sizeStr = val as Claunia.PropertyList.NSString;
                                        if (sizeStr != null)
                                        {
                                            try
                                            {
                                                size = Int64.Parse(sizeStr.ToString());
                                            }
                                            catch (Exception ice)
                                            {
                                            }
                                        }
                                    }
                                }
                                bool valid = false;
                                if (status != null)
                                {
                                    string v10 = "0";
                                    if (status.ToString() == v10 && size > 0)
                                    {
                                        valid = true;
                                    }
                                }
                                // Only reached when a dictionary was decoded, so -1 survives only
                                // on the earlier failure paths.
                                if (!valid)
                                {
                                    size = 0;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception cold)
            {
            }
            GC.KeepAlive(this);
            return size;
        }

        /// <summary>
        /// Claims files more recoveries from the allowance. It reads the current counts through
        /// getFileLimit, checks that the new total still fits, then sends current + files to the
        /// set/ endpoint with a checksum. Returns true only when the server replies with errorCode
        /// "0". Every other outcome, exceptions included, gives false.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
public bool tryRecover(int files)
        {
            System.Collections.Specialized.NameValueCollection values;
            Claunia.PropertyList.NSNumber nSNumber2, nSNumber1;
            Claunia.PropertyList.NSDictionary nSDictionary;
            System.Net.Http.HttpResponseMessage httpResponseMessage = null;
            long v2;
            Claunia.PropertyList.NSString status;
            Claunia.PropertyList.NSDictionary nSDictionary2;
            string v14 = null;
            Claunia.PropertyList.NSObject val;
            System.Security.Cryptography.MD5 md5;
            nSDictionary2 = null;
            status = null;
            val = null;
            httpResponseMessage = null;
            

            // getFileLimit returns a dictionary with zeroed counts on most failures, so the
            // positive-total check below is what rejects a failed lookup.
            nSDictionary = getFileLimit();
            if (nSDictionary != null)
            {
                if (nSDictionary.ContainsKey("rec_total"))
                {
                    if (nSDictionary.ContainsKey("rec_current"))
                    {
                        try
                        {
                            string v4 = this.getHardwareID();
                            nSNumber2 = nSDictionary["rec_total"] as Claunia.PropertyList.NSNumber;
                            nSNumber1 = nSDictionary["rec_current"] as Claunia.PropertyList.NSNumber;
                            if (nSNumber2 != null && nSNumber1 != null)
                            {
                                // Requires a positive total and at least one recovery left.
                                if (nSNumber2.ToLong() > 0 && nSNumber2.ToLong() - nSNumber1.ToLong() > 0)
                                {
                                    v2 = files;
                                    // The requested files must fit in what is left. Example: total
                                    // 100 and current 30 allow files up to 70; files 80 gives -10
                                    // and the method stops with false.
                                    if (nSNumber2.ToLong() - v2 - nSNumber1.ToLong() >= 0)
                                    {
                                        // Builds "recover=<current+files>" as a URL-encoded query
                                        // string, then nests that string as the value of "options"
                                        // in a second collection, so it is encoded a second time.
                                        values = System.Web.HttpUtility.ParseQueryString(string.Empty);
                                        string v7 = String.Format("{0}", nSNumber1.ToLong() + v2);
                                        values["recover"] = v7;
                                        string v8 = values.ToString();
                                        values = System.Web.HttpUtility.ParseQueryString(string.Empty);
                                        values["options"] = v8;
                                        // Checksum input is hardware ID + "recover=" + new count +
                                        // salt, with no separators. Example: new count 50 gives
                                        // "<hid>recover=50CHECKSUM_SALT".
                                        string v9 = String.Format("{0}recover={1}{2}", v4, nSNumber1.ToLong() + v2, A_checksum_salt);
                                        using (md5 = System.Security.Cryptography.MD5.Create())
                                        {
                                            // BitConverter gives uppercase hex pairs joined by
                                            // dashes. Removing the dashes leaves 32 uppercase hex
                                            // characters, and unlike SetRestoredSize this checksum
                                            // is not lowercased.
                                            string v10 = System.BitConverter.ToString(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(v9)));
                                            string v11 = "";
                                            string v12 = "-";
                                            string v13 = v10.Replace(v12, v11);
                                            values["checksum"] = v13;
                                            string v11a = values.ToString();
                                            string v12a = m_productVersion;
                                            string v13a = m_productId;
                                            string v14a = m_key;
                                            
                                            // The encoded options and checksum travel as the last
                                            // argument, in the position that carries an empty
                                            // string in the read-only calls.
                                            System.Threading.Tasks.Task<System.Net.Http.HttpResponseMessage> task = Module1.opk(A_server_set_url, v4, v14a, v13a, v12a, v11a);
                                            httpResponseMessage = task.Result;
                                            if (httpResponseMessage != null && httpResponseMessage.IsSuccessStatusCode)
                                            {
                                                if (httpResponseMessage.Content != null)
                                                {
                                                    v14 = httpResponseMessage.Content.ReadAsStringAsync().Result;
                                                    if (v14 != null)
                                                    {
                                                        nSDictionary2 = activationInfoFor(Convert.FromBase64String(v14));
                                                        val = null;
                                                        if (nSDictionary2 != null && nSDictionary2.TryGetValue("errorCode", out val))
                                                        {
                                                            status = val as Claunia.PropertyList.NSString;
                                                            if (status != null)
                                                            {
                                                                string v17 = "0";
                                                                // The reply is checked only for errorCode "0", and
                                                                // the new count is not read back.
                                                                if (status.ToString() == v17)
                                                                {
                                                                    return true;
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception cat)
                        {
                        }
                    }
                }
            }
            GC.KeepAlive(this);
            return false;
        }

        /// <summary>
        /// Sends a new "recovermb" value to the setparams/ endpoint with an MD5 checksum. Returns
        /// true only when the reply has errorCode "0" and its key_activation_param.recovermb parses
        /// to the same size that was sent. Any mismatch, missing field or exception gives false.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
public bool SetRestoredSize(long size)
        {
            System.Collections.Specialized.NameValueCollection values;
            System.Net.Http.HttpResponseMessage httpResponseMessage = null;
            Claunia.PropertyList.NSObject val;
            Claunia.PropertyList.NSDictionary nSDictionary2;
            Claunia.PropertyList.NSString status;
            Claunia.PropertyList.NSDictionary nSDictionary;
            Claunia.PropertyList.NSString sizeStr;
            string v2 = null;
            nSDictionary2 = null;
            val = null;
            status = null;
            nSDictionary = null;
            sizeStr = null;
            try
            {
                string v0 = this.getHardwareID();
                values = System.Web.HttpUtility.ParseQueryString(string.Empty);
                // The size is formatted with the current culture's number format. It is appended
                // to the checksum the same way below, so both strings match.
                string v1 = String.Format("{0}", size);
                values["recovermb"] = v1;
                string v2a = values.ToString();
                values = System.Web.HttpUtility.ParseQueryString(string.Empty);
                values["options"] = v2a;
                // Checksum input is hardware ID + "recovermb=" + size + salt, hashed with MD5.
                string v3 = System.String.Format("{0}recovermb={1}{2}", v0, size, A_checksum_salt);
                using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
                {
                    string v4 = System.BitConverter.ToString(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(v3)));
                    string v5 = "";
                    string v6 = "-";
                    string v7 = v4.Replace(v6, v5);
                    // Lowercased here, unlike the uppercase checksum tryRecover sends.
                    v7 = v7.ToLower();
                    values["checksum"] = v7;
                    string v7a = values.ToString();
                    string v8 = m_productVersion;
                    string v9 = m_productId;
                    string v10 = m_key;
                    // Blocking request. Failures land in the outer catch and the method returns
                    // false.
                    System.Threading.Tasks.Task<System.Net.Http.HttpResponseMessage> task = Module1.opk(A_server_setparams_url, v0, v10, v9, v8, v7a);
                    httpResponseMessage = task.Result;
                    if (httpResponseMessage != null && httpResponseMessage.IsSuccessStatusCode)
                    {
                        if (httpResponseMessage.Content != null)
                        {
                            v2 = httpResponseMessage.Content.ReadAsStringAsync().Result;
                            if (v2 != null)
                            {
                                nSDictionary2 = activationInfoFor(Convert.FromBase64String(v2));
                                val = null;
                                if (nSDictionary2 != null && nSDictionary2.TryGetValue("errorCode", out val))
                                {
                                    status = val as Claunia.PropertyList.NSString;
                                    if (status != null)
                                    {
                                        string v11 = "0";
                                        if (status.ToString() == v11 && nSDictionary2.TryGetValue("key_activation_param", out val))
                                        {
                                            nSDictionary = val as Claunia.PropertyList.NSDictionary;
                                            if (nSDictionary != null && nSDictionary.TryGetValue("recovermb", out val))
                                            {
                                                sizeStr = val as Claunia.PropertyList.NSString;
                                                if (sizeStr != null)
                                                {
                                                    try
                                                    {
                                                        // Confirms that the server stored exactly the
                                                        // requested value. Example: sending 500 and getting
                                                        // "500" back gives true, while "400" gives false.
                                                        return Int64.Parse(sizeStr.ToString()) == size;
                                                    }
                                                    catch (Exception ice)
                                                    {
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception cold)
            {
            }
            GC.KeepAlive(this);
            return false;
        }
        /// <summary>
        /// Trial length in days. The constructor sets it to 14, and demoDaysLeft uses it both as
        /// the starting count and as the upper bound.
        /// </summary>
        private int qsl;
        /// <summary>
        /// Changing it affects later demoDaysLeft calls. Lowering it below an already stored count
        /// makes that count fall outside 0..qsl, and demoDaysLeft then returns 0.
        /// </summary>
        public int demoDaysLimit
        {
            get
            {
                return qsl;
            }
            set
            {
                qsl = value;
            }
        }

        /// <summary>
        /// Writes an offline activation request as a UTF-8, URL-encoded query string with the
        /// hardware ID, key, product ID and version. File I/O exceptions are not caught and reach
        /// the caller.
        /// </summary>
        public void saveOfflineRequest(string file)
        {
            System.Collections.Specialized.NameValueCollection values;
            byte[] arr;
            string v4;

            values = System.Web.HttpUtility.ParseQueryString(string.Empty);
            v4 = this.getHardwareID();
            values["hid"] = v4;
            values["license_key_code"] = m_key;
            values["product_id"] = m_productId;
            values["product_version"] = m_productVersion;
            string v3 = values.ToString();
            arr = System.Text.Encoding.UTF8.GetBytes(v3);
            // Overwrites any existing file at this path.
            System.IO.File.WriteAllBytes(file, arr);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Reads an offline activation reply from file, checks it with parseDic and returns the
        /// resulting status. BAD_PARAMS means identity or key is missing. NOT_ACTIVATED means the
        /// file yielded no dictionary, or parseDic left no cached activation data. A missing or
        /// unreadable file throws to the caller.
        /// </summary>
        public activationStatus loadOfflineResponse(string file)
        {
            // The file is read before the parameter check, so a missing file throws even when the
            // method would return BAD_PARAMS.
            byte[] arr = System.IO.File.ReadAllBytes(file);
            Claunia.PropertyList.NSDictionary nSDictionary;
            // Reset first, so a status from an earlier call cannot be returned when parseDic does
            // not set one.
            m_activation_result = activationStatus.ACTIVATION_FAILURE;
            if (m_productId == null || m_key == null || m_productVersion == null)
            {
                GC.KeepAlive(this);
                return activationStatus.BAD_PARAMS;
            }
            // The raw file bytes go through the same activationInfoFor used for the cached
            // registry blob.
            nSDictionary = activationInfoFor(arr);
            if (nSDictionary == null)
            {
                m_activation_result = activationStatus.NOT_ACTIVATED;
            }
            else
            {
                parseDic(nSDictionary, arr);
                // After parseDic runs, _activationData still being null is treated as not
                // activated, whatever m_activation_result holds.
                if (_activationData == null)
                {
                    m_activation_result = activationStatus.NOT_ACTIVATED;
                }
            }
            return m_activation_result;
        }
        /// <summary>
        /// Current licence key. Assigning a different value replaces the stored key and drops
        /// cached activation data tied to the old key.
        /// </summary>
        public string activationKey
        {
            get
            {
                return m_key;
            }
            set
            {
                if (m_key != value)
                {
                    // Activation data is cleared only when a previous key existed. On the very
                    // first assignment any loaded data is kept.
                    if (m_key != null)
                    {
                        _activationData = null;
                        regSet(null, "ActivationData");
                    }
                    m_key = value;
                    // A null value deletes the stored key, because regSet removes the value when
                    // the object is null.
                    regSet(value, "ActivationKey");
                }
            }
        }
        /// <summary>
        /// Status of the last activation check, reset by activateAsync and loadOfflineResponse
        /// before each attempt and read back after parseDic.
        /// </summary>
        private activationStatus m_activation_result;
    }
}
