using System;
using msclr;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using NortaRo;

namespace NortaRo
{
    // Token: 0x0200000D RID: 13
    public partial class VaultConfig: IDisposable
    {
        private unsafe void* vaultConf;

        // Token: 0x0600004E RID: 78 RVA: 0x000056A0 File Offset: 0x000038A0
        private unsafe void _clearConf()
        {
            // The rod is taken from the held basket frame and demolished. The field is nulled in
            // every case, so calling again is harmless.
            void* value = vaultConf;
            if (value != null)
            {
                Module1.demolish__basket_rod(Module1.getRod__basket_frame((_basket_value_t_*)value));
            }
            vaultConf = null;
        }

        // Token: 0x06000050 RID: 80 RVA: 0x000056DC File Offset: 0x000038DC
        public void restoreDefaults()
        {
            unsafe {
                // The old configuration is freed before defaults are fetched, so at most one
                // native configuration is held at a time.
                _clearConf();
                _basket_value_t_* defaults = DisksEnumerator.m_AdminAccess.DDServ.getDefaults();
                vaultConf = defaults;
                // The defaults pointer passed to the service is the one kept in vaultConf. It is
                // released by the next _clearConf or by disposal.
                DisksEnumerator.m_AdminAccess.DDServ.setConfForVolume(path, defaults);
            }
            // _updateInfo runs after the service has applied the defaults, so the state it reads
            // reflects them.
            _updateInfo();
        }

        // Token: 0x06000051 RID: 81 RVA: 0x00005718 File Offset: 0x00003918
        public void resetRV()
        {
            // This acts only through the service by device path and does not touch vaultConf.
            DisksEnumerator.m_AdminAccess.DDServ.resetRV(path);
            GC.KeepAlive(this);
        }

        private string path;

        // Token: 0x04000033 RID: 51
        public bool isActive;

        // Token: 0x0600004B RID: 75
        public unsafe VaultConfig(DiskInfo disk)
        {
            // The device path is captured once. Every later service call addresses the volume by
            // this path.
            path = disk.DevicePath;
            vaultConf = null;
            _updateInfo();
        }

        // Token: 0x0600004F RID: 79 RVA: 0x00005560 File Offset: 0x00003760
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                OnDispose();
                return;
            }
            // The finalizer path also goes through OnDispose, so the native configuration is
            // released either way.
            OnDispose();
        }

        // Token: 0x06000054 RID: 84 RVA: 0x000055AC File Offset: 0x000037AC
        private void OnDispose()
        {
            _clearConf();
        }

        // Token: 0x06000055 RID: 85 RVA: 0x00005768 File Offset: 0x00003968
        private void OnFinalize()
        {
            OnDispose();
        }

        // Token: 0x06000056 RID: 86 RVA: 0x00005450 File Offset: 0x00003650
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }
}
