using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;

namespace NortaRo
{
  public partial class ExistingFolder
  {
    /// <summary>
    /// Reads the folder tree below this folder into its children: files as ExistingFile, folders
    /// as ExistingFolder (links and junctions are listed but not followed), with sizes and counts
    /// added up through addObject. Each object is also put in files/folders by its full path when
    /// those are given. progress gets the folder just read and the bytes found so far, and
    /// returns false to stop. Returns false when stopped.
    /// </summary>
    public bool Walk(Func<ExistingFolder, ulong, bool> progress,
      ConcurrentDictionary<string, AbstractFSObject> files,
      ConcurrentDictionary<string, AbstractFSObject> folders)
    {
      var pending = new Stack<ExistingFolder>();
      pending.Push(this);
      if (folders != null) folders[fileName] = this;
      while (pending.Count > 0)
      {
        ExistingFolder folder = pending.Pop();
        string folderPath = folder.fileName;
        uint error;
        List<Win32_Find_Data> entries = Kernel32_Methods.FindEntries(folderPath, out error);
        if (error != 0)
        {
          folder._error = new System.ComponentModel.Win32Exception(ConvertToHRESULT(error) & 0xFFFF).Message;
        }
        foreach (Win32_Find_Data entry in entries)
        {
          if (Win32_Find_Data.IsDirectory(entry.attr))
          {
            var sub = new ExistingFolder(entry);
            sub.parent = folder;
            sub._isHidden = Win32_Find_Data.IsHidden(entry.attr);
            sub._isSystem = Win32_Find_Data.IsSystem(entry.attr);
            sub._readOnly = Win32_Find_Data.IsReadOnly(entry.attr);
            sub._dwReserved0 = (int)entry.dwReserved0;
            folder.addObject(sub);
            if (folders != null) folders[sub.fileName] = sub;
            if (!Win32_Find_Data.IsSymLink(entry.attr, entry.dwReserved0))
            {
              pending.Push(sub);
            }
          }
          else
          {
            var file = new ExistingFile(entry);
            file.parent = folder;
            file._isHidden = Win32_Find_Data.IsHidden(entry.attr);
            file._isSystem = Win32_Find_Data.IsSystem(entry.attr);
            file._readOnly = Win32_Find_Data.IsReadOnly(entry.attr);
            file._dwReserved0 = (int)entry.dwReserved0;
            folder.addObject(file);
            if (files != null) files[file.fileName] = file;
          }
        }
        if (progress != null && !progress(folder, _rawSize))
        {
          return false;
        }
      }
      GC.KeepAlive(this);
      return true;
    }
  }
}
