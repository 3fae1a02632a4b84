/*
 * Carries one SSH connection request and runs it on the calling thread: it reuses or refreshes
 * disks, connects, builds disks and optionally saves the password and URL, then reports the result
 * through complete.
 */
using System;
using System.Threading;
using Claunia.PropertyList;
using msclr;

namespace NortaRo
{
  internal class SSHConnectObjectEx
  {
    public CompleteDiskCallback complete;

    public SSHConnection connection;

    public bool saveToKeychain;

    public DiskInfo refreshDisk;

    public void _connect()
    {
      int i;
      DiskInfo diskInfo;
      NSArray nSArray;
      DiskInfo[] children;
      Uri uri;
      string sshError = null;
      @lock busyLock = null;
      // Polls once per second with no timeout until the known SSH list has been loaded.
      if (!DisksEnumerator.knownSSHsLoadded)
      {
        while (!DisksEnumerator.knownSSHsLoadded)
        {
          Thread.Sleep(1000);
        }
      }
      uri = connection.url();
      DiskInfo value;
      DiskInfo diskInfo2 = refreshDisk;
      @lock lock2;
      DiskInfo diskInfo3;
      // A new connection first looks for an existing disk. An already connected one is reported at
      // once, and that return skips the isSSHBusy reset at the end. A disconnected one is torn
      // down before reconnecting. A refresh instead detaches the old disk's children first.
      if (diskInfo2 == null)
      {
        diskInfo = DisksEnumerator.shared.sshDisk(uri);
        if (diskInfo != null)
        {
          DiskType diskType = diskInfo.diskType;
          if (diskType == DiskType.DTSSH)
          {
            complete(null, diskInfo);
            GC.KeepAlive(this);
            return;
          }
          if (diskType == DiskType.DTSSHDisconnected)
          {
            diskInfo.disconnectSSH();
          }
        }
      }
      else
      {
        children = diskInfo2.children;
        for (i = 0; i < children.Length; i = checked(i + 1))
        {
          diskInfo3 = children[i];
          DisksEnumerator.shared._DetachDisk(diskInfo3);
        }
      }
      sshError = null;
      value = null;
      DisksEnumerator.shared.detectionStart();
      // On a refresh, a stored password is enough to build disks even when connect fails, and the
      // connect error is then dropped.
      if (connection.connect(ref sshError) || (refreshDisk != null && connection.hasStoredPassword()))
      {
        sshError = null;
        value = connection.makeDisks();
        if (saveToKeychain)
        {
          connection.savePassword();
          nSArray = DisksEnumerator.loadSSHList();
          // The URL is appended to the saved list only when missing, so repeated saves add no
          // duplicates.
          if (!nSArray.ContainsObject(uri.ToString()))
          {
            nSArray.Add(uri.ToString());
            DisksEnumerator.saveSSHList(nSArray);
          }
        }
      }
      if (refreshDisk != null)
      {
        // The old refresh disk is detached only after the new disks are built, inside the
        // detection window.
        DisksEnumerator.shared._DetachDisk(refreshDisk);
      }
      DisksEnumerator.shared.detectionEnd();
      // On failure, complete receives connect's error and null disks.
      complete(sshError, value);
      // isSSHBusy is cleared under the connection's lock only after complete returns.
      lock2 = new @lock(connection);
      try
      {
        busyLock = lock2;
        connection.isSSHBusy = false;
      }
      finally
      {
        busyLock.Dispose();
      }
    }
  }
}
