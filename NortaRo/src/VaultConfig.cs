/*
 * Holds the vault configuration of one disk, identified by its device path, as a native
 * _basket_value_t_ pointer. restoreDefaults frees any held configuration and takes the defaults
 * from DisksEnumerator.m_AdminAccess.DDServ. It keeps those defaults and applies them to the
 * volume at path. Both Dispose paths end in _clearConf.
 */
using System;
using msclr;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using NortaRo;

namespace NortaRo
{
    public partial class VaultConfig: IDisposable
    {
        private unsafe void* vaultConf;

        /// <summary>
        /// Frees the value through the rod obtained from its basket frame, then nulls vaultConf so
        /// that a repeated call frees nothing.
        /// </summary>
        private unsafe void _clearConf()
        {
            void* value = vaultConf;
            if (value != null)
            {
                Module1.demolish__basket_rod(Module1.getRod__basket_frame((_basket_value_t_*)value));
            }
            vaultConf = null;
        }

        public void restoreDefaults()
        {
            unsafe {
                // The old value is freed before vaultConf is overwritten; otherwise it could no
                // longer be reached to free.
                _clearConf();
                _basket_value_t_* defaults = DisksEnumerator.m_AdminAccess.DDServ.getDefaults();
                vaultConf = defaults;
                DisksEnumerator.m_AdminAccess.DDServ.setConfForVolume(path, defaults);
            }
            _updateInfo();
        }

        public void resetRV()
        {
            DisksEnumerator.m_AdminAccess.DDServ.resetRV(path);
            GC.KeepAlive(this);
        }

        private string path;

        public bool isActive;

        public unsafe VaultConfig(DiskInfo disk)
        {
            path = disk.DevicePath;
            vaultConf = null;
            _updateInfo();
        }

        /// <summary>
        /// Both branches call OnDispose, so finalization and explicit disposal release the
        /// configuration the same way.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                OnDispose();
                return;
            }
            OnDispose();
        }

        private void OnDispose()
        {
            _clearConf();
        }

        private void OnFinalize()
        {
            OnDispose();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }
}
