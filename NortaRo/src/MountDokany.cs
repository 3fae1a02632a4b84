/*
 * Implements the Dokan file system callbacks for a volume mounted read-only: most calls that would
 * change data are refused with AccessDenied or NotImplemented, and lookups and reads find nothing.
 * __mount runs the mount with write-protection, removable-drive and mount-manager options, absorbs
 * any exception and then sets unmounted to 1. getUnusedDriveLetter picks the first free letter
 * from C to Z, and mountPath turns a stored single letter into a drive root. Most callbacks route
 * their status through Trace, which hands it back unchanged, so each callback's result is the
 * constant it passes in.
 */
using Claunia.PropertyList;
using DokanNet;
using DokanNet.Logging;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows;
using FileAccess = DokanNet.FileAccess;

namespace NortaRo
{
	internal partial class MountDokany : IDokanOperations
	{
		/// <summary>
		/// Mount target as stored; mountPath reads it under lock(this) and expands a single letter
		/// to a drive root.
		/// </summary>
		internal string _mountPath;

		/// <summary>
		/// Set to 1 by __mount once the mount call has returned or thrown.
		/// </summary>
		internal int unmounted;

		/// <summary>
		/// Formats any value through FormatProviders.DefaultFormatProvider with a "{0}" pattern; a
		/// null value yields an empty string.
		/// </summary>
		internal string _f(object o)
		{
			string result = string.Format(FormatProviders.DefaultFormatProvider, "{0}", o);
			GC.KeepAlive(this);
			return result;
		}

		/// <summary>
		/// Returns result unchanged and ignores the other arguments, so a callback written as
		/// return Trace(..., status) simply returns that status.
		/// </summary>
		internal NtStatus Trace(string method, string fileName, IDokanFileInfo info, NtStatus result, params object[] parameters)
		{
			return result;
		}

		/// <summary>
		/// Overload taking CreateFile's arguments; it also passes result straight through.
		/// </summary>
		internal NtStatus Trace(string method, string fileName, IDokanFileInfo info, FileAccess access, FileShare share, FileMode mode, FileOptions options, FileAttributes attributes, NtStatus result)
		{
			return result;
		}

		/// <summary>
		/// m must be the mount path as a string; any other type makes the cast throw
		/// InvalidCastException, which the catch blocks below absorb like any other failure.
		/// </summary>
		internal virtual void __mount(object m)
		{
			try
			{
				NullLogger logger = new NullLogger();
				string mountPath = (string)m;
				// WriteProtection, together with ReadOnlyVolume reported by GetVolumeInformation,
				// keeps the volume read-only; the NullLogger discards Dokan's log output.
				dokanMount(mountPath, DokanOptions.WriteProtection | DokanOptions.RemovableDrive | DokanOptions.MountManager, logger);
			}
			catch (DokanException)
			{
			}
			catch (Exception)
			{
			}
			// Reached after a normal return and after any caught exception alike, so it marks only
			// that the mount attempt is over, not that it succeeded.
			unmounted = 1;
		}

		//
		//  Возвращает неиспользуемый символ для буквы имени диска.
		//
		internal static string getUnusedDriveLetter()
		{
			int index;

			ArrayList list;
			list = new ArrayList(24);
			// Candidate letters are char codes 67 to 90, that is 'C' through 'Z', 24 in all,
			// matching the initial capacity.
			index = 67;

			do
			{
				list.Add(Convert.ToChar(index));
				index++;
			}
			while (index < 91);

			string[] drives = Directory.GetLogicalDrives();
			index = 0;

			if (0 < drives.Length)
			{
				do
				{
					string path;

					path = drives[index];
					// path[0] is the letter of a root such as "D:\"; ArrayList.Remove compares
					// boxed chars by value and ignores letters not in the list, such as 'A'.
					list.Remove(path[0]);

					++index;
				}
				while (index < drives.Length);
			}

			// Example: with C, D and E in use the list starts at 'F', so "F" is returned; if every
			// letter from C to Z is taken the result is null.
			if (list.Count > 0)
			{
				return list[0].ToString();
			}

			return null;
		}

		//
		// Возвращает присоединённый путь.
		//
		public string mountPath
		{
			get
			{
				string path;

				lock (this)
				{
					path = _mountPath;

					// Example: "E" becomes "E:\"; longer paths and null are returned as stored.
					if ((path != null) && (path.Length == 1))
					{
						path += ":\\";
					}

					GC.KeepAlive(this);
				}

				return path;
			}
		}

		public virtual NtStatus CreateFile(string fileName, FileAccess access, FileShare share, FileMode mode, FileOptions options, FileAttributes attributes, IDokanFileInfo info)
		{
			// Every open or create request is refused, so no handle on this volume can be obtained
			// through this callback.
			return Trace(nameof(CreateFile), fileName, info, access, share, mode, options, attributes, DokanResult.AccessDenied);
		}

		public virtual void Cleanup(string fileName, IDokanFileInfo info)
		{
			Trace(nameof(Cleanup), fileName, info, DokanResult.Success);
		}

		public virtual void CloseFile(string fileName, IDokanFileInfo info)
		{
			// Drops whatever per-handle object was kept in info.Context.
			info.Context = null;
			Trace(nameof(CloseFile), fileName, info, DokanResult.Success);
		}

		public virtual NtStatus ReadFile(string fileName, byte[] buffer, out int bytesRead, long offset, IDokanFileInfo info)
		{
			bytesRead = 0;
			// Reports failure with zero bytes read, whatever the offset.
			Trace(nameof(ReadFile), fileName, info, DokanResult.Error, "out " + bytesRead, offset.ToString(CultureInfo.InvariantCulture));
			return DokanResult.Error;
		}

		public virtual NtStatus WriteFile(string fileName, byte[] buffer, out int bytesWritten, long offset, IDokanFileInfo info)
		{
			bytesWritten = 0;
			return Trace(nameof(WriteFile), fileName, info, DokanResult.AccessDenied);
		}

		public virtual NtStatus FlushFileBuffers(string fileName, IDokanFileInfo info)
		{
			return Trace(nameof(FlushFileBuffers), fileName, info, DokanResult.Success);
		}

		public virtual NtStatus GetFileInformation(string fileName, out FileInformation fileInfo, IDokanFileInfo info)
		{
			fileInfo = default(FileInformation);

			// Every path is reported as not found, and fileInfo holds only default values.
			return DokanResult.FileNotFound;
		}

		public virtual NtStatus FindFiles(string fileName, out IList<FileInformation> files, IDokanFileInfo info)
		{
			// Returns Error with a null list, whereas FindFilesWithPattern gives an empty list
			// with NotImplemented.
			files = null;
			NtStatus result;

			result = DokanResult.Error;

			return result;
		}

		public virtual NtStatus FindFilesWithPattern(string fileName, string searchPattern, out IList<FileInformation> files, IDokanFileInfo info)
		{
			files = new List<FileInformation>();

			return Trace("FindFilesWithPattern", fileName, info, DokanResult.NotImplemented);
		}

		public virtual NtStatus SetFileAttributes(string fileName, FileAttributes attributes, IDokanFileInfo info)
		{
			return Trace(nameof(SetFileAttributes), fileName, info, DokanResult.AccessDenied, attributes.ToString());
		}

		public virtual NtStatus SetFileTime(string fileName, DateTime? creationTime, DateTime? lastAccessTime, DateTime? lastWriteTime, IDokanFileInfo info)
		{
			return Trace(nameof(SetFileTime), fileName, info, DokanResult.AccessDenied, creationTime, lastAccessTime, lastWriteTime);
		}

		public virtual NtStatus DeleteFile(string fileName, IDokanFileInfo info)
		{
			return Trace(nameof(DeleteFile), fileName, info, DokanResult.AccessDenied);
		}

		public virtual NtStatus DeleteDirectory(string fileName, IDokanFileInfo info)
		{
			return Trace(nameof(DeleteDirectory), fileName, info, DokanResult.AccessDenied);
		}

		public virtual NtStatus MoveFile(string oldName, string newName, bool replace, IDokanFileInfo info)
		{
			return Trace(nameof(MoveFile), oldName, info, DokanResult.AccessDenied, newName, replace.ToString(CultureInfo.InvariantCulture));
		}

		public virtual NtStatus SetEndOfFile(string fileName, long length, IDokanFileInfo info)
		{
			// Reports success for any length without changing anything, unlike WriteFile and the
			// other write-style callbacks, which return AccessDenied; SetAllocationSize behaves
			// the same way.
			return Trace(nameof(SetEndOfFile), fileName, info, DokanResult.Success, length.ToString(CultureInfo.InvariantCulture));
		}

		public virtual NtStatus SetAllocationSize(string fileName, long length, IDokanFileInfo info)
		{
			return Trace(nameof(SetAllocationSize), fileName, info, DokanResult.Success, length.ToString(CultureInfo.InvariantCulture));
		}

		public virtual NtStatus LockFile(string fileName, long offset, long length, IDokanFileInfo info)
		{
			return Trace(nameof(LockFile), fileName, info, DokanResult.NotImplemented, offset.ToString(CultureInfo.InvariantCulture), length.ToString(CultureInfo.InvariantCulture));
		}

		public virtual NtStatus UnlockFile(string fileName, long offset, long length, IDokanFileInfo info)
		{
			return Trace(nameof(UnlockFile), fileName, info, DokanResult.NotImplemented, offset.ToString(CultureInfo.InvariantCulture), length.ToString(CultureInfo.InvariantCulture));
		}

		public virtual NtStatus GetDiskFreeSpace(out long freeBytesAvailable, out long totalNumberOfBytes, out long totalNumberOfFreeBytes, IDokanFileInfo info)
		{
			freeBytesAvailable = 0L;
			totalNumberOfFreeBytes = 0L;
			// The volume size comes from the shared session's totalSize; both free counts stay
			// zero, in line with the read-only volume.
			totalNumberOfBytes = (long)SessionManager.shared.totalSize;

			GC.KeepAlive(this);

			return DokanResult.Success;
		}

		public virtual NtStatus GetVolumeInformation(out string volumeLabel, out FileSystemFeatures features, 
			out string fileSystemName, out uint maximumComponentLength, IDokanFileInfo info)
		{
			// Component names may be up to 256 characters; the label is empty and the file system
			// name is null.
			maximumComponentLength = 256u;
			// ReadOnlyVolume matches the WriteProtection option that __mount passes when mounting.
			features = FileSystemFeatures.CaseSensitiveSearch | FileSystemFeatures.UnicodeOnDisk | FileSystemFeatures.SupportsRemoteStorage | FileSystemFeatures.ReadOnlyVolume;
			volumeLabel = "";
			fileSystemName = null;

			Trace(nameof(GetVolumeInformation), null, info, DokanResult.Success, "out " + volumeLabel, "out " + features.ToString(), "out " + fileSystemName);

			return DokanResult.Success;
		}

		public virtual NtStatus GetFileSecurity(string fileName, out FileSystemSecurity security, AccessControlSections sections, IDokanFileInfo info)
		{
			security = null;

			return Trace(nameof(GetFileSecurity), fileName, info, DokanResult.NotImplemented);
		}

		public virtual NtStatus SetFileSecurity(string fileName, FileSystemSecurity security, AccessControlSections sections, IDokanFileInfo info)
		{
			return Trace(nameof(SetFileSecurity), fileName, info, DokanResult.NotImplemented);
		}

		public virtual NtStatus Mounted(string mountPoint, IDokanFileInfo info)
		{
			// Trace2 receives an empty parameter array, and the callback reports success.
			return Trace2(nameof(Mounted), null, info, DokanResult.Success, new object[0]);
		}

		public virtual NtStatus Unmounted(IDokanFileInfo info)
		{
			return Trace2(nameof(Unmounted), null, info, DokanResult.Success, new object[0]);
		}

		public virtual NtStatus FindStreams(string fileName, out IList<FileInformation> streams, IDokanFileInfo info)
		{
			// Alternate data streams are not listed: the callback returns an empty list with
			// NotImplemented.
			streams = new List<FileInformation>();

			return Trace(nameof(FindStreams), fileName, info, DokanResult.NotImplemented);
		}
	}
}
