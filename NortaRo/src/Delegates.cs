/*
 * Declares a callback delegate taking one boolean flag, for interop use.
 */
using System.Runtime.InteropServices;

#pragma warning disable IDE1006, CA1051

/// <summary>
/// U1 marshals the bool as one byte instead of the default four-byte BOOL.
/// </summary>
public delegate void ScanStopEnableCallback([MarshalAs(UnmanagedType.U1)] bool enable);
