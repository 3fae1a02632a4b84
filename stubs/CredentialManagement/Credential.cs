// Stand-in for CredentialManagement (not served by the package registry): the Credential and
// CredentialType that the code uses, over the Windows Credential Manager (advapi32 CredReadW,
// CredWriteW and CredDeleteW), which is the host.
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace CredentialManagement
{
    public enum CredentialType : uint
    {
        None = 0,
        Generic = 1,
        DomainPassword = 2,
        DomainCertificate = 3,
        DomainVisiblePassword = 4
    }

    /// <summary>
    /// One stored credential, named by its target; Load reads it, Save writes it, Delete removes
    /// it.
    /// </summary>
    public class Credential : IDisposable
    {
        private const uint CRED_PERSIST_LOCAL_MACHINE = 2;
        private const int ERROR_NOT_FOUND = 1168;

        public Credential()
            : this(null, null, null, CredentialType.Generic)
        {
        }

        public Credential(string username, string password, string target, CredentialType type)
        {
            Username = username;
            Password = password;
            Target = target;
            Type = type;
        }

        public string Username { get; set; }
        public string Password { get; set; }
        public string Target { get; set; }
        public CredentialType Type { get; set; }

        /// <summary>
        /// Reads the credential of Target and Type; false when none is stored.
        /// </summary>
        public bool Load()
        {
            if (string.IsNullOrEmpty(Target))
                throw new InvalidOperationException("Target must be specified to load a credential.");
            IntPtr ptr;
            if (!CredReadW(Target, Type, 0, out ptr))
            {
                int err = Marshal.GetLastWin32Error();
                if (err == ERROR_NOT_FOUND)
                    return false;
                throw new Win32Exception(err);
            }
            try
            {
                var cred = Marshal.PtrToStructure<NativeCredential>(ptr);
                Username = cred.UserName;
                Password = cred.CredentialBlobSize > 0 && cred.CredentialBlob != IntPtr.Zero
                    ? Marshal.PtrToStringUni(cred.CredentialBlob, (int)cred.CredentialBlobSize / 2)
                    : string.Empty;
            }
            finally
            {
                CredFree(ptr);
            }
            return true;
        }

        public bool Exists()
        {
            var probe = new Credential(null, null, Target, Type);
            return probe.Load();
        }

        public bool Save()
        {
            if (string.IsNullOrEmpty(Target))
                throw new InvalidOperationException("Target must be specified to save a credential.");
            byte[] blob = Encoding.Unicode.GetBytes(Password ?? string.Empty);
            IntPtr blobPtr = Marshal.AllocHGlobal(Math.Max(blob.Length, 1));
            try
            {
                Marshal.Copy(blob, 0, blobPtr, blob.Length);
                var cred = new NativeCredential
                {
                    Type = Type,
                    TargetName = Target,
                    UserName = Username,
                    CredentialBlob = blobPtr,
                    CredentialBlobSize = (uint)blob.Length,
                    Persist = CRED_PERSIST_LOCAL_MACHINE
                };
                if (!CredWriteW(ref cred, 0))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            finally
            {
                Marshal.FreeHGlobal(blobPtr);
            }
            return true;
        }

        public bool Delete()
        {
            if (string.IsNullOrEmpty(Target))
                throw new InvalidOperationException("Target must be specified to delete a credential.");
            if (!CredDeleteW(Target, Type, 0))
            {
                int err = Marshal.GetLastWin32Error();
                if (err == ERROR_NOT_FOUND)
                    return false;
                throw new Win32Exception(err);
            }
            return true;
        }

        public void Dispose()
        {
            Password = null;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NativeCredential
        {
            public uint Flags;
            public CredentialType Type;
            public string TargetName;
            public string Comment;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
            public uint CredentialBlobSize;
            public IntPtr CredentialBlob;
            public uint Persist;
            public uint AttributeCount;
            public IntPtr Attributes;
            public string TargetAlias;
            public string UserName;
        }

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredReadW(string target, CredentialType type, int reservedFlag, out IntPtr credential);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredWriteW([In] ref NativeCredential credential, uint flags);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredDeleteW(string target, CredentialType type, int flags);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern void CredFree(IntPtr buffer);
    }
}
