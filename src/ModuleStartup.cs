// Module1's start-up and exit state, the exit lists and the module's type constructor.
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using CrtImplementationDetails;

internal partial class Module1
{
    /// <summary>
    /// FixedAddressValueType gives each of these statics one address for the life of the domain, so
    /// pointers taken to them stay valid; both reason fields start at uint.MaxValue.
    /// </summary>
    [FixedAddressValueType] internal static uint __native_dllmain_reason = uint.MaxValue;

    [FixedAddressValueType] internal static uint __native_vcclrit_reason = uint.MaxValue;

    [FixedAddressValueType] internal static __enative_startup_state __native_startup_state;

    [FixedAddressValueType] internal static bool initializedPerProcess;

    [FixedAddressValueType] internal static bool enteredDefaultDomain;

    [FixedAddressValueType] internal static bool initializedNative;

    [FixedAddressValueType] internal static bool ownsNativeStartup;

    [FixedAddressValueType] internal static int domainCount;

    /// <summary>
    /// The begin and end of the per-process exit list, an unmanaged block of function pointers that
    /// is filled from begin and run back from end by _exit_callback.
    /// </summary>
    [FixedAddressValueType] internal static unsafe delegate*<void>* __onexitbegin_m;

    [FixedAddressValueType] internal static unsafe delegate*<void>* __onexitend_m;

    [FixedAddressValueType] internal static uint __exit_list_size;

    /// <summary>
    /// The LanguageSupport lives on this stack frame and is destroyed in finally, so it is torn
    /// down even when Initialize throws.
    /// </summary>
    static unsafe Module1()
    {
        LanguageSupport support;
        ConstructLanguageSupport(&support);
        try
        {
            Initialize(&support);
        }
        finally
        {
            DestructLanguageSupport(&support);
        }
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool HasPerProcess()
    {
        return true;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool HasNative()
    {
        return false;
    }

    /// <summary>
    /// The steps run in a fixed order: appDomainInitState reads Started while the domain exit list
    /// is created and registered, and it reads Completed only after that, so a throw in between
    /// leaves it at Started.
    /// </summary>
    [DebuggerStepThrough]
    internal static unsafe void InitializeDomain(LanguageSupport* support)
    {
        isDefaultDomain = AppDomain.CurrentDomain.IsDefaultAppDomain();
        if (NeedsInitialization())
        {
            InitializeDefaultAppDomain(support);
        }

        SetHandleTarget((gcroot*)support, "The C++ module failed to load during appdomain initialization.\n");
        appDomainInitState = Progress.State.Started;
        _initatexit_app_domain();
        RegisterAppDomainExit();
        appDomainInitState = Progress.State.Completed;
        domainInitialized = 1;
        InitializeUninitializer(support);
    }

    /// <summary>
    /// enteredDefaultDomain is set on every call, but the per-process exit list is built only once,
    /// guarded by initializedPerProcess.
    /// </summary>
    internal static void InitializePerProcess()
    {
        enteredDefaultDomain = true;
        if (!initializedPerProcess)
        {
            processInitState = Progress.State.Started;
            _initatexit_m();
            processInitState = Progress.State.Completed;
            initializedPerProcess = true;
        }
    }

    internal static unsafe void UninitializeIfNeeded()
    {
        if (NeedsUninitialization())
        {
            UninitializeDefaultDomain(null);
        }
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool HasModuleRoot()
    {
        fixed (ModuleRoot* root = &moduleRoot)
        {
            return GetRootTarget(root) != null;
        }
    }

    internal static unsafe void CreateModuleRoot()
    {
        fixed (ModuleRoot* root = &moduleRoot)
        {
            ConstructRoot(root, new object());
        }
    }

    /// <summary>
    /// The root's first pointer-sized word holds a GCHandle as an integer. Zero means there is no
    /// handle yet, so one is allocated; otherwise the existing handle is retargeted, so repeated
    /// calls keep one handle.
    /// </summary>
    [DebuggerStepThrough]
    internal static unsafe void SetRootTarget(ModuleRoot* root, object value)
    {
        if (*(nint*)root == 0)
        {
            *(nint*)root = (IntPtr)GCHandle.Alloc(value);
        }
        else
        {
            GCHandle gcHandle = GCHandle.FromIntPtr(*(nint*)root);
            gcHandle.Target = value;
        }
    }

    internal static unsafe void FreeModuleRoot()
    {
        fixed (ModuleRoot* root = &moduleRoot)
        {
            DestructHandle((gcroot*)root);
        }
    }

    /// <summary>
    /// Appends func to the domain exit list. When the list is full, ReAllocHGlobal doubles the
    /// block and may move it, so end is rebuilt from the new begin plus the old count: 4 entries in
    /// a 4-slot block become 4 in an 8-slot block, with end at begin + 4.
    /// </summary>
    internal static unsafe int _atexit_m_appdomain(delegate*<void> func)
    {
        uint count = (uint)(__onexitend_app_domain - __onexitbegin_app_domain);
        if (count >= __exit_list_size_app_domain)
        {
            uint size = __exit_list_size_app_domain * 2u;
            IntPtr handle = Marshal.ReAllocHGlobal((IntPtr)__onexitbegin_app_domain, (IntPtr)(size * sizeof(delegate*<void>)));
            __onexitbegin_app_domain = (delegate*<void>*)handle.ToPointer();
            __onexitend_app_domain = __onexitbegin_app_domain + count;
            __exit_list_size_app_domain = size;
        }

        *__onexitend_app_domain = func;
        __onexitend_app_domain = __onexitend_app_domain + 1;
        return 0;
    }

    internal static unsafe void _app_exit_callback()
    {
        RunExitList(ref __onexitbegin_app_domain, ref __onexitend_app_domain);
        // The capacity is cleared to match the list that RunExitList has just freed.
        __exit_list_size_app_domain = 0;
    }

    internal static unsafe void _exit_callback()
    {
        RunExitList(ref __onexitbegin_m, ref __onexitend_m);
        __exit_list_size = 0;
    }

    /// <summary>
    /// The caller's begin and end are set to null before any function runs, so a second call finds
    /// an empty list. The functions run last-registered first and then the block is freed; a null
    /// begin runs nothing.
    /// </summary>
    internal static unsafe void RunExitList(ref delegate*<void>* begin, ref delegate*<void>* end)
    {
        delegate*<void>* first = begin;
        delegate*<void>* last = end;
        begin = null;
        end = null;
        if (first != null)
        {
            while (last > first)
            {
                last = last - 1;
                (*last)();
            }

            Marshal.FreeHGlobal((IntPtr)first);
        }
    }
}
