/*
 * Native window that watches for device changes. watch pumps messages on the calling thread until
 * stopWatch sets a flag and posts WM_CLOSE to wake it. reloadDevices queues a WM_DEVICECHANGE on
 * the window, and a timer tick calls the shared DisksEnumerator's __enumerate. Disposal
 * unregisters the device notification, destroys the window handle and stops the timer.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace NortaRo
{
    unsafe internal partial class DeviceChange : NativeWindow, IDisposable
    {
        private bool _isDisposed;
        private void* hDeviceNotify = null;
        private Timer timer;
        private bool _stopWatch;

        private void OnTimer(object sender, EventArgs e) {
            // Disabling the timer first means each start of it produces one enumeration.
            timer.Enabled = false;
            DisksEnumerator.shared.__enumerate();
            GC.KeepAlive(this);
        }

        void __del_refs() {
            __del_refs_internal();
        }

        void __del_refs_internal() {
            // The flag makes cleanup run only once, whichever Dispose path reaches it first.
            if (!_isDisposed) {
                void* device = hDeviceNotify;
                if (device != null) {
                    PInvoke.UnregisterDeviceNotification(device);
                }
                hDeviceNotify = null;

                DestroyHandle();

                _isDisposed = true;
                GC.SuppressFinalize(this);

                timer.Stop();
                timer = null;
            }
        }

        public void watch() {
            if (!_stopWatch) {
                do {
                    Application.DoEvents();
                    // WaitMessage blocks until a new message arrives, so the loop rechecks
                    // _stopWatch only after some message comes in, such as the WM_CLOSE from
                    // stopWatch.
                    PInvoke.WaitMessage();
                } while (!_stopWatch);
            }

            GC.KeepAlive(this);
        }

        public void stopWatch() {
            _stopWatch = true;
            var hWnd = Handle;
            PInvoke.PostMessageW((HWND__*)hWnd.ToPointer(), (uint)WindowMessage.WM_CLOSE, 0, 0);

            GC.KeepAlive(this);
        }

        public void reloadDevices() {
            var hWnd = Handle;
            PInvoke.PostMessageW((HWND__*)hWnd.ToPointer(), (uint)WindowMessage.WM_DEVICECHANGE, 0, 0);

            GC.KeepAlive(this);
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool A_0) {
            if (A_0) {
                __del_refs_internal();
            } else {
                __del_refs();
            }
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);

            GC.KeepAlive(this);
        }
    }
}
