using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Claunia.PropertyList;

namespace NortaRo
{
    /// <summary>
    /// The other half of WinActivator: the machine's hardware id, the synchronous activation, and
    /// reading the licence server's replies. A reply is a sequence of blocks signed with the
    /// server's private key; each is opened with the embedded public key (Module1.opn) and the
    /// text they hold is a query string (Module1.opl). A reply that does not open, or that names
    /// another machine or product, does not activate.
    /// </summary>
    public partial class WinActivator
    {
        private const int WarningDays = 7;

        /// <summary>
        /// Hex MD5 of the text's UTF-8 bytes, in lower case.
        /// </summary>
        public static string Md5(string text)
        {
            byte[] hash = MD5.HashData(Encoding.UTF8.GetBytes(text ?? ""));
            return Convert.ToHexString(hash).ToLowerInvariant();
        }

        /// <summary>
        /// An id of this computer that stays the same across runs: the MD5 of the machine's
        /// installation id (the Windows MachineGuid, or /etc/machine-id elsewhere) and its name.
        /// </summary>
        public string getHardwareID()
        {
            string machineId = null;
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    using Microsoft.Win32.RegistryKey key = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                    machineId = key?.GetValue("MachineGuid") as string;
                }
                else if (File.Exists("/etc/machine-id"))
                {
                    machineId = File.ReadAllText("/etc/machine-id").Trim();
                }
            }
            catch (Exception)
            {
            }
            GC.KeepAlive(this);
            return Md5((machineId ?? "") + "/" + Environment.MachineName).ToUpperInvariant();
        }

        /// <summary>
        /// Activates the key online and waits for the answer. A key of the wrong form is refused
        /// before any request is made.
        /// </summary>
        public activationStatus activate()
        {
            m_activation_result = activationStatus.ACTIVATION_FAILURE;
            if (m_productId == null || m_key == null || m_productVersion == null)
            {
                return activationStatus.BAD_PARAMS;
            }
            if (!checkIsValid(m_key))
            {
                m_activation_result = activationStatus.key_invalid;
                return m_activation_result;
            }
            string error = null;
            byte[] data = activateWith(getHardwareID(), ref error, false);
            if (data == null)
            {
                m_activation_result = error == null ? activationStatus.online_connection_error : activationStatus.online_error;
                return m_activation_result;
            }
            NSDictionary dic = activationInfoFor(data);
            if (dic == null)
            {
                m_activation_result = activationStatus.NOT_ACTIVATED;
                return m_activation_result;
            }
            parseDic(dic, data);
            GC.KeepAlive(this);
            return m_activation_result;
        }

        /// <summary>
        /// The end of activateAsync's request: reads the reply, and gives the outcome to the
        /// waiting callback.
        /// </summary>
        private void OnTaskComlete(Task<HttpResponseMessage> task)
        {
            activationStatus status = activationStatus.online_connection_error;
            try
            {
                if (task.Status == TaskStatus.RanToCompletion && task.Result != null)
                {
                    HttpResponseMessage response = task.Result;
                    if (!response.IsSuccessStatusCode || response.Content == null)
                    {
                        status = activationStatus.online_error;
                    }
                    else
                    {
                        string b64 = response.Content.ReadAsStringAsync().Result;
                        byte[] data = Convert.FromBase64String(b64);
                        NSDictionary dic = activationInfoFor(data);
                        if (dic == null)
                        {
                            status = activationStatus.NOT_ACTIVATED;
                        }
                        else
                        {
                            parseDic(dic, data);
                            status = m_activation_result;
                        }
                    }
                }
            }
            catch (Exception)
            {
                status = activationStatus.online_error;
            }
            m_activation_result = status;
            ActivatorCompleteCallback complete = @delegate;
            @delegate = null;
            complete?.Invoke(status);
        }

        /// <summary>
        /// Opens a reply of the licence server with the embedded public key. The reply is the
        /// signed blocks themselves or their base64 text. Returns null when it does not open.
        /// </summary>
        private NSDictionary activationInfoFor(byte[] data)
        {
            if (data == null || data.Length == 0)
            {
                return null;
            }
            try
            {
                using RSA rsa = RSA.Create();
                rsa.ImportFromPem(A_public_key);
                int k = rsa.KeySize / 8;
                if (data.Length % k != 0)
                {
                    data = Convert.FromBase64String(Encoding.ASCII.GetString(data).Trim());
                    if (data.Length == 0 || data.Length % k != 0)
                    {
                        return null;
                    }
                }
                MemoryStream text = new MemoryStream();
                for (int i = 0; i < data.Length; i += k)
                {
                    byte[] block = new byte[k];
                    Buffer.BlockCopy(data, i, block, 0, k);
                    byte[] plain = Module1.opn(rsa, block);
                    if (plain == null)
                    {
                        return null;
                    }
                    text.Write(plain, 0, plain.Length);
                }
                NSDictionary dic = Module1.opl(Encoding.UTF8.GetString(text.ToArray()));
                if (dic == null || !dic.ContainsKey("errorCode"))
                {
                    return null;
                }
                return dic;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Takes the outcome from an opened reply into m_activation_result. A successful reply is
        /// kept as the activation data when data is given.
        /// </summary>
        private void parseDic(NSDictionary dic, byte[] data)
        {
            activationStatus status = statusFromCode(stringFor(dic, "errorCode"));
            if (status == activationStatus.ok)
            {
                string hid = stringFor(dic, "hid");
                string product = stringFor(dic, "product_id");
                if (hid != null && !string.Equals(hid, getHardwareID(), StringComparison.OrdinalIgnoreCase))
                {
                    status = activationStatus.online_pc_hw_id_not_match;
                }
                else if (product != null && product != m_productId)
                {
                    status = activationStatus.key_wrong_app;
                }
            }
            if (status == activationStatus.ok)
            {
                DateTime now = DateTime.Now;
                DateTime? next = dateFor(dic, "nextActivation");
                if (next.HasValue && next.Value < now)
                {
                    status = activationStatus.NOT_ACTIVATED;
                }
                else if (isSubscriptionIn(dic))
                {
                    DateTime? expires = subscriptionExpirationIn(dic);
                    if (expires.HasValue && expires.Value < now)
                    {
                        status = activationStatus.subscription_expired;
                    }
                }
            }
            if (status == activationStatus.ok && data != null)
            {
                activationData = data;
            }
            m_activation_result = status;
            GC.KeepAlive(this);
        }

        private static activationStatus statusFromCode(string code)
        {
            if (code == null)
            {
                return activationStatus.NO_ERROR_CODE;
            }
            if (int.TryParse(code, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n))
            {
                return Enum.IsDefined(typeof(activationStatus), n) ? (activationStatus)n : activationStatus.ACTIVATION_FAILURE;
            }
            return Enum.TryParse(code, false, out activationStatus named) ? named : activationStatus.ACTIVATION_FAILURE;
        }

        private static string stringFor(NSDictionary dic, string key)
        {
            NSObject v;
            if (dic != null && dic.TryGetValue(key, out v) && v != null)
            {
                return v.ToString();
            }
            return null;
        }

        private static DateTime? dateFor(NSDictionary dic, string key)
        {
            NSObject v;
            if (dic == null || !dic.TryGetValue(key, out v) || v == null)
            {
                return null;
            }
            if (v is NSDate d)
            {
                return d.Date;
            }
            if (DateTime.TryParseExact(v.ToString(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime t))
            {
                return t;
            }
            return null;
        }

        private static NSDictionary optionsIn(NSDictionary dic)
        {
            NSObject v;
            if (dic != null && dic.TryGetValue("key_options", out v))
            {
                return v as NSDictionary;
            }
            return null;
        }

        private static bool isSubscriptionIn(NSDictionary dic)
        {
            return stringFor(optionsIn(dic), "subscription") == "1";
        }

        private static DateTime? subscriptionExpirationIn(NSDictionary dic)
        {
            return dateFor(optionsIn(dic), "expiration_date");
        }

        /// <summary>
        /// True when the stored activation is for an expert licence.
        /// </summary>
        public bool isExpert
        {
            get
            {
                return stringFor(optionsIn(activationInfo()), "expert") == "1";
            }
        }

        /// <summary>
        /// True when the stored activation is for a subscription.
        /// </summary>
        public bool isSubscription
        {
            get
            {
                return isSubscriptionIn(activationInfo());
            }
        }

        /// <summary>
        /// When the subscription ends; DateTime.MinValue when there is none.
        /// </summary>
        public DateTime subscriptionExpirationDate
        {
            get
            {
                return subscriptionExpirationIn(activationInfo()) ?? DateTime.MinValue;
            }
        }

        /// <summary>
        /// Whether the host has shown the warning that the subscription is offline.
        /// </summary>
        public bool SubscriptionWarning1
        {
            get
            {
                return regGet("SubscriptionWarning1") is string s && s == bool.TrueString;
            }
            set
            {
                regSet(value.ToString(), "SubscriptionWarning1");
            }
        }

        /// <summary>
        /// Whether the host has shown the warning that the subscription has expired.
        /// </summary>
        public bool SubscriptionWarning2
        {
            get
            {
                return regGet("SubscriptionWarning2") is string s && s == bool.TrueString;
            }
            set
            {
                regSet(value.ToString(), "SubscriptionWarning2");
            }
        }
    }
}
