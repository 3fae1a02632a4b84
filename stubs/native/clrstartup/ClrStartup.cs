// Stand-in for the C++/CLI mixed-module startup (the CRT's msilexception/mstartup support): the
// exceptions it throws when a module fails to load, the uninitializer that runs cleanup when the
// process ends, the placement-new tags, the RawDllMain hook and the startup state the generated
// code reads. In a managed build there is no native DllMain: the state says so.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

/// <summary>Thrown when a mixed module fails to initialize.</summary>
public class ModuleLoadException : Exception
{
    public ModuleLoadException(string message) : base(message) { }

    public ModuleLoadException(string message, Exception innerException) : base(message, innerException) { }
}

/// <summary>Thrown when the handler of a failed module load itself fails.</summary>
public class ModuleLoadExceptionHandlerException : ModuleLoadException
{
    public ModuleLoadExceptionHandlerException(string message, Exception innerException, object nestedException)
        : base(message, innerException)
    {
        NestedException = nestedException as Exception;
    }

    public Exception NestedException { get; }
}

/// <summary>Runs the registered module cleanup handlers, newest first, when the process exits.</summary>
public sealed class ModuleUninitializer
{
    public static readonly ModuleUninitializer _ModuleUninitializer = new ModuleUninitializer();

    private readonly Stack<EventHandler> handlers = new Stack<EventHandler>();

    private ModuleUninitializer()
    {
        AppDomain.CurrentDomain.ProcessExit += OnExit;
        AppDomain.CurrentDomain.DomainUnload += OnExit;
    }

    public void AddHandler(EventHandler handler)
    {
        lock (handlers)
        {
            handlers.Push(handler);
        }
    }

    private void OnExit(object sender, EventArgs e)
    {
        while (true)
        {
            EventHandler handler;
            lock (handlers)
            {
                if (handlers.Count == 0)
                {
                    return;
                }
                handler = handlers.Pop();
            }
            handler(null, EventArgs.Empty);
        }
    }
}

/// <summary>The tag type that selects the CLR placement new/delete.</summary>
public struct __clr_placement_new_t { }

namespace q
{
    /// <summary>The placement tag as the translator named it in another unit.</summary>
    public struct __clr_placement_new_t { }
}

/// <summary>The object whose construction runs RawDllMain for process attach; held by pointer only.</summary>
public unsafe struct PostRawDllMain { }

/// <summary>A Win32 critical section; held by pointer only.</summary>
public unsafe struct _RTL_CRITICAL_SECTION { }

/// <summary>Where native startup of the module stands.</summary>
internal enum __scrt_native_startup_state
{
    uninitialized,
    initializing,
    initialized,
}

internal partial class Module1
{
    /// <summary>
    /// The DllMain reason being processed: none, since a managed build has no native DllMain
    /// (0 and 1 would be process detach and attach).
    /// </summary>
    internal static uint __scrt_native_dllmain_reason = uint.MaxValue;

    /// <summary>Native startup never runs in a managed build.</summary>
    internal static __scrt_native_startup_state __scrt_current_native_startup_state = __scrt_native_startup_state.uninitialized;

    private static readonly Stack<IntPtr> atexitFunctions = new Stack<IntPtr>();

    /// <summary>
    /// The hook a mixed module calls around DllMain for process attach (1) and detach (0). No
    /// native code hangs on it in a managed build, so there is nothing to notify: it reports success.
    /// </summary>
    internal static unsafe int RawDllMain(void* instance, uint reason, void* reserved)
    {
        return 1;
    }

    /// <summary>Registers a function to run when the module unloads, newest first (atexit for managed code).</summary>
    internal static unsafe int _atexit_m(delegate*<void> function)
    {
        lock (atexitFunctions)
        {
            if (atexitFunctions.Count == 0)
            {
                ModuleUninitializer._ModuleUninitializer.AddHandler(RunAtexitFunctions);
            }
            atexitFunctions.Push((IntPtr)function);
        }
        return 0;
    }

    private static unsafe void RunAtexitFunctions(object sender, EventArgs e)
    {
        while (true)
        {
            IntPtr function;
            lock (atexitFunctions)
            {
                if (atexitFunctions.Count == 0)
                {
                    return;
                }
                function = atexitFunctions.Pop();
            }
            ((delegate*<void>)function)();
        }
    }
}
