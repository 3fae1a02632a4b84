// Stand-in for the program's own usage-analytics service (the `.GA` telemetry namespace that the
// app reports scans, recoveries, upgrades and screen use to). Analytics servers are not rebuilt:
// this plain stand-in takes every call, keeps the session state that the app reads back
// (activation source, resumed scan, filters used...) and sends nothing; each event is only written
// to the debug trace.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace DiskDrill.GA
{
    public static class Telemetry
    {
        /// <summary>Where the user came from when an activation starts.</summary>
        public enum ActivationSource
        {
            NotSet,
            MenuActivate,
            MountingScanResults,
            LimitsWindow
        }

        /// <summary>How the results were shown.</summary>
        public enum FileViewMode
        {
            Default,
            Files,
            FilesIcons,
            Folders,
            FoldersIcons
        }

        private static readonly object sync = new object();

        private static ActivationSource activationSource = ActivationSource.NotSet;
        private static bool scanResumed;
        private static bool scanCancelledByUser;
        private static bool scanCancelledForBackup;
        private static bool scanCancelledForNewClusterParams;
        private static bool sessionLoaded;
        private static bool newScanStarted;
        private static string scanError;
        private static bool recoveryChancesFiltersUsed;
        private static bool recoveryChancesSortUsed;
        private static object backupParameters;
        private static double backupDurationSec;
        private static readonly HashSet<FileViewMode> visitedViewModes = new HashSet<FileViewMode>();

        private static void Event(string name, params object[] values)
        {
            Trace.WriteLine("telemetry (not sent): " + name + (values.Length > 0 ? " " + string.Join(", ", values) : string.Empty));
        }

        // Activation

        public static void setActivationSource(ActivationSource source)
        {
            lock (sync) activationSource = source;
        }

        public static bool isSetActivationSource()
        {
            lock (sync) return activationSource != ActivationSource.NotSet;
        }

        public static void SendActivation()
        {
            ActivationSource source;
            lock (sync)
            {
                source = activationSource;
                activationSource = ActivationSource.NotSet;
            }
            Event("activation", source);
        }

        public static void SendUpgrade()
        {
            Event("upgrade");
        }

        // Scans

        public static void setStartNewScan()
        {
            lock (sync)
            {
                newScanStarted = true;
                scanResumed = false;
                scanCancelledByUser = false;
                scanCancelledForBackup = false;
                scanCancelledForNewClusterParams = false;
                sessionLoaded = false;
                scanError = null;
            }
        }

        public static void setResumeScan()
        {
            lock (sync) scanResumed = true;
        }

        public static bool isScannResumed()
        {
            lock (sync) return scanResumed;
        }

        public static void setScanCancelledByUser()
        {
            lock (sync) scanCancelledByUser = true;
        }

        public static void setScanCancledByUserForBackup()
        {
            lock (sync)
            {
                scanCancelledByUser = true;
                scanCancelledForBackup = true;
            }
        }

        public static void setScanCancledByUserForNewClusterParams()
        {
            lock (sync)
            {
                scanCancelledByUser = true;
                scanCancelledForNewClusterParams = true;
            }
        }

        public static void setScanError(string error)
        {
            lock (sync) scanError = error;
        }

        public static void setSessionLoaded()
        {
            lock (sync) sessionLoaded = true;
        }

        public static void ScanDisk(string method, object disk)
        {
            Event("scan-disk", method, disk);
        }

        public static void SendScanDuration(object disk, double seconds)
        {
            Event("scan-duration", disk, seconds);
        }

        public static void setBackupParameters(object parameters, double durationSec)
        {
            lock (sync)
            {
                backupParameters = parameters;
                backupDurationSec = durationSec;
            }
        }

        /// <summary>Reports the scan or backup that just ended with the state gathered above.</summary>
        public static void sendScanStatistics()
        {
            lock (sync)
            {
                Event("scan-statistics",
                    "new=" + newScanStarted, "resumed=" + scanResumed, "cancelled=" + scanCancelledByUser,
                    "forBackup=" + scanCancelledForBackup, "forClusterParams=" + scanCancelledForNewClusterParams,
                    "session=" + sessionLoaded, "error=" + scanError,
                    "backup=" + backupParameters, "backupSec=" + backupDurationSec);
                newScanStarted = false;
                backupParameters = null;
                backupDurationSec = 0;
            }
        }

        // Recovery

        public static void SendRecovery(ulong size, bool cancelled, string error)
        {
            Event("recovery", size, cancelled, error);
        }

        public static void SendRecoveryChancesFiltersUsed()
        {
            lock (sync)
            {
                if (recoveryChancesFiltersUsed)
                    return;
                recoveryChancesFiltersUsed = true;
            }
            Event("recovery-chances-filters-used");
        }

        public static void SendRecoveryChancesSortUsed()
        {
            lock (sync)
            {
                if (recoveryChancesSortUsed)
                    return;
                recoveryChancesSortUsed = true;
            }
            Event("recovery-chances-sort-used");
        }

        public static void resetRecoveryChancesFiltersAndSortUsed()
        {
            lock (sync)
            {
                recoveryChancesFiltersUsed = false;
                recoveryChancesSortUsed = false;
            }
        }

        public static void SendRecoveryChancesStatusChanged(bool enabled)
        {
            Event("recovery-chances", enabled);
        }

        public static void SendAdaptiveIgnoreDirStructureStatusChanged(bool enabled)
        {
            Event("adaptive-ignore-dir-structure", enabled);
        }

        public static void setVisitedFileViewMode(FileViewMode mode)
        {
            lock (sync)
            {
                if (!visitedViewModes.Add(mode))
                    return;
            }
            Event("file-view-mode", mode);
        }

        // Other screens and tools

        public static void SendSmartStatusChanged(bool enabled)
        {
            Event("smart-monitoring", enabled);
        }

        public static void UseExtra(string extra)
        {
            Event("extra", extra);
        }

        public static void ga4HexEditorUsed()
        {
            Event("hex-editor");
        }

        public static void ga4ExtraTilesScanStart(object source)
        {
            Event("cleanup-scan-start", source);
        }

        public static void ga4ExtraTilesScanEnd(string result, TimeSpan duration, double size, double count)
        {
            Event("cleanup-scan-end", result, duration, size, count);
        }

        public static void ga4ExtraTilesScanEffect()
        {
            Event("cleanup-scan-effect");
        }
    }
}
