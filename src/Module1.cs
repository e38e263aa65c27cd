/*
 * Holds two groups of static helpers: start-up and shut-down bookkeeping for a module that mixes
 * native and managed code, and parsers for position, weather and telemetry reports held in
 * NUL-terminated byte strings. Initialize raises the shared domain count and runs domain setup. If
 * setup fails it calls Cleanup, which lowers the count and runs full uninitialisation when the
 * last domain is gone; DomainUnload does the same once per domain when the unload or process-exit
 * event fires. The parsers write results at fixed byte offsets into caller-supplied structs, which
 * the init_ methods first fill with sentinel values, and several of them change the input buffer
 * in place.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using CrtImplementationDetails;

internal partial class Module1
{
    /// <summary>
    /// Set to 1 by the first DomainUnload call through Interlocked.Exchange, so later calls for the
    /// same domain do nothing; ResetDomainUninitialized returns it to 0. Like every field here,
    /// FixedAddressValueType keeps it at one address that native code can point to.
    /// </summary>
    [FixedAddressValueType] internal static int domainUninitialized;

    /// <summary>
    /// Each Progress.State field here is put back to Wait by its matching Reset method.
    /// </summary>
    [FixedAddressValueType] internal static Progress.State vtableInitState;

    [FixedAddressValueType] internal static bool isDefaultDomain;

    [FixedAddressValueType] internal static Progress.State nativeInitState;

    /// <summary>
    /// DomainUnload does its work only while this is non-zero.
    /// </summary>
    [FixedAddressValueType] internal static int domainInitialized;

    /// <summary>
    /// Capacity of the app-domain exit list; _initatexit_app_domain sets it to 32 slots.
    /// </summary>
    [FixedAddressValueType] internal static uint __exit_list_size_app_domain;

    [FixedAddressValueType] internal static Progress.State processInitState;

    [FixedAddressValueType] internal static Progress.State appDomainInitState;

    /// <summary>
    /// Begin and end of the app-domain exit list. Both point at the same slot right after
    /// _initatexit_app_domain, which means the list is empty.
    /// </summary>
    [FixedAddressValueType] internal static unsafe delegate*<void>* __onexitbegin_app_domain;

    [FixedAddressValueType] internal static unsafe delegate*<void>* __onexitend_app_domain;

    [FixedAddressValueType] internal static ModuleRoot moduleRoot;

    /// <summary>
    /// A reason of uint.MaxValue means no DllMain call is in progress, so any other value counts as
    /// being inside DllMain.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsInDllMain()
    {
        return __native_dllmain_reason != uint.MaxValue;
    }

    /// <summary>
    /// Reason 1 is the Windows process-attach notification.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsInProcessAttach()
    {
        return __native_dllmain_reason == 1;
    }

    /// <summary>
    /// Reason 0 is the Windows process-detach notification.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsInProcessDetach()
    {
        return __native_dllmain_reason == 0;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsInVcclrit()
    {
        return __native_vcclrit_reason != uint.MaxValue;
    }

    /// <summary>
    /// Returns false only while process attach (1) or detach (0) is in progress and no vcclrit
    /// reason is set; every other state counts as usable for managed code.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsSafeForManagedCode()
    {
        if (__native_dllmain_reason == uint.MaxValue)
        {
            return true;
        }

        if (__native_vcclrit_reason != uint.MaxValue)
        {
            return true;
        }

        return __native_dllmain_reason != 1 && __native_dllmain_reason != 0;
    }

    /// <summary>
    /// Ignores the cookie and always reports 0, so it can stand in where a callback that takes a
    /// cookie is expected.
    /// </summary>
    internal static unsafe int DoNothing(void* cookie)
    {
        GC.KeepAlive(int.MaxValue);
        return 0;
    }

    [DllImport("msvcr80.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* _getFiberPtrId();

    [DllImport("msvcr80.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void __security_init_cookie();

    [DllImport("Kernel32.dll", ExactSpelling = true, PreserveSig = true, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void Sleep(uint milliseconds);

    [DllImport("msvcr80.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void _amsg_exit(int reason);

    /// <summary>
    /// Managed overload that always throws, wrapping the stage message and the exception that
    /// caused the failure.
    /// </summary>
    internal static void ThrowModuleLoadException(string message, Exception innerException)
    {
        throw new Exception(message, innerException);
    }

    [DllImport("DalroVia.Aprs.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void ThrowModuleLoadException(string message);

    [DllImport("DalroVia.Aprs.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void ho();

    /// <summary>
    /// Keeps the first failure as the inner exception and attaches the failure raised during
    /// cleanup under the "NestedException" data key, so neither is lost.
    /// </summary>
    internal static void ThrowNestedModuleLoadException(Exception innerException, Exception nestedException)
    {
        Exception exception = new Exception("A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n", innerException);
        exception.Data["NestedException"] = nestedException;
        throw exception;
    }

    /// <summary>
    /// The same handler is subscribed to both events; DomainUnload's exchange guard makes sure its
    /// work runs only once, whichever event fires first.
    /// </summary>
    internal static void RegisterModuleUninitializer(EventHandler handler)
    {
        AppDomain.CurrentDomain.DomainUnload += handler;
        AppDomain.CurrentDomain.ProcessExit += handler;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool NeedsInitialization()
    {
        // True when per-process setup exists but has not run, or when native setup exists, has not
        // run and native startup is still uninitialised.
        return HasPerProcess() && !initializedPerProcess || HasNative() && !initializedNative && __native_startup_state == __enative_startup_state.__uninitialized;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool NeedsUninitialization()
    {
        return enteredDefaultDomain;
    }

    internal static void ResetDomainInitialized()
    {
        domainInitialized = 0;
    }

    internal static void ResetDomainUninitialized()
    {
        domainUninitialized = 0;
    }

    internal static void ResetIsDefaultDomain()
    {
        isDefaultDomain = false;
    }

    internal static void ResetProcessInitState()
    {
        processInitState = Progress.State.Wait;
    }

    internal static void ResetNativeInitState()
    {
        nativeInitState = Progress.State.Wait;
    }

    internal static void ResetAppDomainInitState()
    {
        appDomainInitState = Progress.State.Wait;
    }

    internal static void ResetVtableInitState()
    {
        vtableInitState = Progress.State.Wait;
    }

    /// <summary>
    /// Stores the stage message before the work starts, so a failure in InitializePerProcess is
    /// reported under this stage.
    /// </summary>
    internal static unsafe void InitializeDefaultAppDomain(LanguageSupport* support)
    {
        SetHandleTarget((gcroot*)support, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
        InitializePerProcess();
    }

    [DebuggerStepThrough]
    internal static unsafe void InitializeUninitializer(LanguageSupport* support)
    {
        SetHandleTarget((gcroot*)support, "The C++ module failed to load during registration for the unload events.\n");
        RegisterModuleUninitializer(new EventHandler(DomainUnload));
    }

    internal static void UninitializeAppDomain()
    {
        _app_exit_callback();
    }

    /// <summary>
    /// Runs the exit callbacks and clears the per-process flag. It calls _cexit and resets the
    /// native startup state only when this module owns native startup, so native shutdown runs only
    /// for the owner. Always returns 0.
    /// </summary>
    internal static unsafe int UninitializeDefaultDomain(void* cookie)
    {
        _exit_callback();
        initializedPerProcess = false;
        if (ownsNativeStartup)
        {
            _cexit();
            __native_startup_state = __enative_startup_state.__uninitialized;
            ownsNativeStartup = false;
        }

        initializedNative = false;
        return 0;
    }

    [DllImport("DalroVia.Aprs.dll", ExactSpelling = true, PreserveSig = true, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int __FrameUnwindFilter(_EXCEPTION_POINTERS* exceptionPointers);

    /// <summary>
    /// Only the first call per domain passes the exchange. The count is decremented before the app
    /// exit callbacks run, and the full uninitialisation runs only when the count reaches zero,
    /// which is the last domain to leave.
    /// </summary>
    [System.Runtime.ConstrainedExecution.ReliabilityContract(System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, System.Runtime.ConstrainedExecution.Cer.Success)]
    [System.Runtime.ConstrainedExecution.PrePrepareMethod]
    internal static void DomainUnload(object source, EventArgs arguments)
    {
        if (domainInitialized != 0 && System.Threading.Interlocked.Exchange(ref domainUninitialized, 1) == 0)
        {
            bool isLastDomain = System.Threading.Interlocked.Decrement(ref domainCount) == 0;
            _app_exit_callback();
            if (isLastDomain)
            {
                UninitializeIfNeeded();
            }
        }
    }

    /// <summary>
    /// Undoes the count taken in Initialize. Any exception raised here is rethrown with the
    /// original load failure as its inner exception, so the first cause is kept.
    /// </summary>
    [DebuggerStepThrough]
    [System.Runtime.ConstrainedExecution.ReliabilityContract(System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, System.Runtime.ConstrainedExecution.Cer.Success)]
    internal static unsafe void Cleanup(LanguageSupport* support, Exception innerException)
    {
        try
        {
            bool isLastDomain = System.Threading.Interlocked.Decrement(ref domainCount) == 0;
            UninitializeAppDomain();
            if (isLastDomain)
            {
                UninitializeIfNeeded();
            }
        }
        catch (Exception ex)
        {
            ThrowNestedModuleLoadException(innerException, ex);
        }
        catch
        {
            ThrowNestedModuleLoadException(innerException, null);
        }
    }

    [DebuggerStepThrough]
    [System.Runtime.ConstrainedExecution.ReliabilityContract(System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, System.Runtime.ConstrainedExecution.Cer.Success)]
    internal static unsafe void Initialize(LanguageSupport* support)
    {
        // Records whether the domain count was raised, so a failure only decrements what was
        // incremented.
        bool counted = false;
        System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
        try
        {
            // The message in the handle names the current load stage. Later stages overwrite it,
            // and the catch blocks read it back to report where loading stopped.
            SetHandleTarget((gcroot*)support, "The C++ module failed to load.\n");
            System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
            // The increment sits in a finally block, so it cannot be cut off by an asynchronous
            // abort between the increment and setting counted.
            try
            {
            }
            finally
            {
                System.Threading.Interlocked.Increment(ref domainCount);
                counted = true;
            }

            InitializeDomain(support);
        }
        catch (Exception ex)
        {
            if (counted)
            {
                Cleanup(support, ex);
            }

            // Cleanup runs first and may throw a nested exception itself; otherwise this always
            // throws.
            ThrowModuleLoadException(GetHandleString((gcroot*)support), ex);
        }
        catch
        {
            if (counted)
            {
                Cleanup(support, null);
            }

            ThrowModuleLoadException(GetHandleString((gcroot*)support), null);
        }
    }

    /// <summary>
    /// The first pointer-sized slot of the support block holds the GC handle that the stage
    /// messages use, so this must run before Initialize and be paired with DestructLanguageSupport.
    /// </summary>
    internal static unsafe LanguageSupport* ConstructLanguageSupport(LanguageSupport* support)
    {
        ConstructHandle((gcroot*)support);
        return support;
    }

    internal static unsafe void DestructLanguageSupport(LanguageSupport* support)
    {
        DestructHandle((gcroot*)support);
    }

    /// <summary>
    /// Allocates a normal handle with no target and writes its IntPtr value into the first
    /// pointer-sized slot at the given address.
    /// </summary>
    [DebuggerStepThrough]
    internal static unsafe gcroot* ConstructHandle(gcroot* handle)
    {
        *(nint*)handle = (IntPtr)GCHandle.Alloc(null);
        return handle;
    }

    /// <summary>
    /// Frees the handle and zeroes the slot. It must run exactly once for each ConstructHandle.
    /// </summary>
    [DebuggerStepThrough]
    internal static unsafe void DestructHandle(gcroot* handle)
    {
        GCHandle gcHandle = GCHandle.FromIntPtr(*(nint*)handle);
        gcHandle.Free();
        *(nint*)handle = 0;
    }

    [DebuggerStepThrough]
    internal static unsafe gcroot* SetHandleTarget(gcroot* handle, string target)
    {
        GCHandle gcHandle = GCHandle.FromIntPtr(*(nint*)handle);
        gcHandle.Target = target;
        return handle;
    }

    /// <summary>
    /// Reads the handle target back and casts it to string; after SetHandleTarget this is the last
    /// message stored.
    /// </summary>
    internal static unsafe string GetHandleString(gcroot* handle)
    {
        GCHandle gcHandle = GCHandle.FromIntPtr(*(nint*)handle);
        return (string)gcHandle.Target;
    }

    internal static unsafe void RegisterAppDomainExit()
    {
        _atexit_m_appdomain(&FreeModuleRoot);
    }

    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool EnsureInitialized()
    {
        // Creates the module root only when it is missing, then checks again, so the result
        // reports whether the root exists after the attempt.
        if (!HasModuleRoot())
        {
            CreateModuleRoot();
        }

        return HasModuleRoot();
    }

    /// <summary>
    /// Allocates room for 32 function pointers from unmanaged memory, with begin equal to end
    /// meaning an empty list. Returns 1 on success and 0 when the module root is unavailable, in
    /// which case nothing is allocated.
    /// </summary>
    [DebuggerStepThrough]
    internal static unsafe int _initatexit_m()
    {
        int result = 0;
        if (EnsureInitialized())
        {
            IntPtr handle = System.Runtime.InteropServices.Marshal.AllocHGlobal(32 * sizeof(delegate*<void>));
            __onexitbegin_m = (delegate*<void>*)handle.ToPointer();
            __onexitend_m = __onexitbegin_m;
            __exit_list_size = 32u;
            result = 1;
        }

        return result;
    }

    /// <summary>
    /// Same 32-slot setup as _initatexit_m but for the app-domain list. It returns 1 even when
    /// EnsureInitialized fails and nothing is allocated.
    /// </summary>
    [DebuggerStepThrough]
    internal static unsafe int _initatexit_app_domain()
    {
        if (EnsureInitialized())
        {
            IntPtr handle = System.Runtime.InteropServices.Marshal.AllocHGlobal(32 * sizeof(delegate*<void>));
            __onexitbegin_app_domain = (delegate*<void>*)handle.ToPointer();
            __onexitend_app_domain = __onexitbegin_app_domain;
            __exit_list_size_app_domain = 32;
        }

        return 1;
    }

    /// <summary>
    /// Zeroes the handle slot before setting the target.
    /// </summary>
    [DebuggerStepThrough]
    internal static unsafe void ConstructRoot(ModuleRoot* root, object value)
    {
        *(nint*)root = 0;
        SetRootTarget(root, value);
    }

    /// <summary>
    /// Returns the handle itself, boxed as a GCHandle, and not its target. It returns null when the
    /// slot is zero.
    /// </summary>
    [DebuggerStepThrough]
    internal static unsafe ValueType GetRootTarget(ModuleRoot* root)
    {
        nint handle = *(nint*)root;
        if (handle != 0)
        {
            return GCHandle.FromIntPtr(handle);
        }

        return null;
    }

    [DebuggerStepThrough]
    internal static ModuleHandle GetThisModuleHandle()
    {
        return typeof(ThisModule).Module.ModuleHandle;
    }

    /// <summary>
    /// Treats the pointer value as a metadata method token, resolves it within this module and
    /// returns the method's native entry point.
    /// </summary>
    [DebuggerStepThrough]
    internal static unsafe delegate*<void*> ResolveFunctionPointer(delegate*<void*> methodToken)
    {
        RuntimeMethodHandle methodHandle = GetThisModuleHandle().ResolveMethodHandle((int)methodToken);
        IntPtr functionPointer = methodHandle.GetFunctionPointer();
        return (delegate*<void*>)functionPointer.ToPointer();
    }

    internal static unsafe sbyte* strchr(sbyte* _Str, int _Ch)
    {
        return crt_strchr(_Str, _Ch);
    }

    internal static unsafe sbyte* strstr(sbyte* _Str, sbyte* _SubStr)
    {
        return crt_strstr(_Str, _SubStr);
    }

    /// <summary>
    /// Maps the plain C names onto the 64-bit time functions.
    /// </summary>
    internal static unsafe int gmtime_s(tm* _Tm, long* _Time)
    {
        return _gmtime64_s(_Tm, _Time);
    }

    internal static unsafe long mktime(tm* _Tm)
    {
        return _mktime64(_Tm);
    }

    internal static unsafe long time(long* _Time)
    {
        return _time64(_Time);
    }

    /// <summary>
    /// Integer-power overloads route to PowInt so a whole-number exponent never goes through the
    /// floating-point pow.
    /// </summary>
    internal static double pow(double _X, int _Y)
    {
        return PowInt(_X, _Y);
    }

    internal static float pow(float _X, int _Y)
    {
        return PowInt(_X, _Y);
    }

    [DllImport("msvcr80.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void _cexit();

    [DllImport("msvcr80.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe long _time64(long* time);

    [DllImport("msvcr80.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int strncpy_s(sbyte* destination, uint destinationLength, sbyte* source, uint length);

    /// <summary>
    /// Turns degrees and minutes written as DDD.MM into decimal degrees by dividing the minutes
    /// part by 0.6. For example, 45.30 gives 45 + 0.30/0.6 = 45.5. Values of zero or below go
    /// through ceil, so -45.30 gives -45 + (-0.30/0.6) = -45.5; zero gives 0.
    /// </summary>
    internal static double dm2dd(double dm)
    {
        double result;
        if (dm > 0.0)
        {
            double whole = System.Math.Floor(dm);
            result = (dm - whole) / 0.6 + whole;
        }
        else
        {
            double fraction = (dm - ceil(dm)) / 0.6;
            result = ceil(dm) + fraction;
        }

        return result;
    }

    /// <summary>
    /// Copies size bytes and always writes a NUL at dest[size], so dest must hold at least size + 1
    /// bytes.
    /// </summary>
    internal static unsafe void substr(sbyte* dest, sbyte* src, int size)
    {
        strncpy_s(dest, (uint)(size + 1), src, (uint)size);
        *(dest + size) = 0;
    }

    /// <summary>
    /// Removes leading spaces in place by copying the rest of the string, including its NUL, back
    /// to the start, and returns the original pointer. Only character 32 counts as a space, not
    /// tabs. Null and empty input are returned unchanged, and a string made only of spaces keeps
    /// its content because the copy is skipped.
    /// </summary>
    internal static unsafe sbyte* ltrim(sbyte* s)
    {
        sbyte* result = s;
        if (s != null)
        {
            sbyte* end = s;
            sbyte c = *s;
            if (c != 0)
            {
                do
                {
                    end = end + 1;
                } while (*end != 0);
            }

            // Checks for a non-empty string: end has moved past s only when the first character is
            // not NUL.
            if (end - s != 0)
            {
                while (c == 32)
                {
                    s = s + 1;
                    c = *s;
                }

                if (c != 0)
                {
                    sbyte* tail = s;
                    do
                    {
                        tail = tail + 1;
                    } while (*tail != 0);

                    uint length = (uint)(tail - s);
                    strcpy_s(result, length + 1u, s);
                }

                return result;
            }
        }

        return s;
    }

    /// <summary>
    /// Removes trailing spaces in place by writing a NUL after the last non-space character. For
    /// example, "ab  " becomes "ab". A string made only of spaces ends with last one before s and
    /// becomes empty; an empty string is left unchanged.
    /// </summary>
    internal static unsafe sbyte* rtrim(sbyte* s)
    {
        sbyte* end = s;
        if (*s != 0)
        {
            do
            {
                end = end + 1;
            } while (*end != 0);
        }

        if (end - s != 0)
        {
            sbyte* last = end - 1;
            while (last >= s && *last == 32)
            {
                last = last - 1;
            }

            *(last + 1) = 0;
        }

        return s;
    }

    [DllImport("DalroVia.Aprs.dll", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, PreserveSig = true, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int strncat_s(sbyte* destination, uint destinationLength, sbyte* source, uint length);

    [DllImport("DalroVia.Aprs.dll", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, PreserveSig = true, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int strncmp(sbyte* s1, sbyte* s2, uint maxCount);

    [DllImport("msvcr80.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int _gmtime64_s(tm* Tm, long* Time);

    [DllImport("msvcr80.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe long _mktime64(tm* tm);

    [DllImport("msvcr80.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe double atof(sbyte* str);

    [DllImport("msvcr80.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int strcat_s(sbyte* destination, uint size, sbyte* source);

    [DllImport("msvcr80.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int isupper(int c);

    [DllImport("msvcr80.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern double floor(double x);

    [DllImport("msvcr80.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int isdigit(int c);

    [DllImport("msvcr80.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int strcpy_s(sbyte* destination, uint size, sbyte* source);

    [DllImport("msvcr80.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int isalnum(int c);

    [DllImport("msvcr80.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int atoi(sbyte* str);

    [DllImport("msvcr80.dll", EntryPoint = "strchr", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe sbyte* crt_strchr(sbyte* str, int ch);

    [DllImport("msvcr80.dll", EntryPoint = "strstr", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe sbyte* crt_strstr(sbyte* str, sbyte* subStr);

    [DllImport("msvcr80.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int isspace(int c);

    [DllImport("msvcr80.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern double ceil(double x);

    [DllImport("msvcr80.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int isprint(int c);

    /// <summary>
    /// Fills a telemetry record from a string and returns 0 on success or 1 for a null record or
    /// input shorter than 34 characters. It writes NULs into the input, so the caller's buffer is
    /// changed. Offset 12 gets the sequence number, offsets 16 to 32 get five analog values, and
    /// offset 36 gets an 8-bit digital value.
    /// </summary>
    internal static unsafe int parse_telemetry(telemetry* telem, sbyte* p)
    {
        if (telem == null)
        {
            return 1;
        }
        int bit = 7;
        sbyte* end = p;
        if (*p != 0)
        {
            do
            {
                end = end + 1;
            } while (*end != 0);
        }

        // 34 is the exact span read: 2 skipped characters, a 3-digit sequence plus separator (4),
        // five 3-digit values plus separators (20) and 8 bit characters.
        if (end - p < 34L)
        {
            return 1;
        }

        // The sequence occupies p[0..2]. The separator at p[3] is overwritten with NUL so atoi
        // stops after three digits; a non-digit first character gives 0.
        p = p + 2;
        *(p + 3) = 0;
        if (isdigit(*p) == 0)
        {
            *(int*)((byte*)telem + 12) = 0;
        }
        else
        {
            *(int*)((byte*)telem + 12) = atoi(p);
        }

        // Each pass cuts the next three characters off with a NUL and steps 4, so after five
        // values p points at the bit field.
        p = p + 4;
        int* analog = (int*)((byte*)telem + 16);
        uint remaining = 5u;
        do
        {
            *(p + 3) = 0;
            *analog = atoi(p);
            p = p + 4;
            analog = analog + 1;
            remaining--;
        } while (remaining > 0);

        *(int*)((byte*)telem + 36) = 0;
        // Reads the 8 bit characters with the first as the most significant bit; each '1' (49)
        // adds 2^bit. For example, "10000001" gives 128 + 1 = 129. Any other character counts as
        // 0.
        int index = 0;
        do
        {
            if (49 == *(index + p))
            {
                float d = PowInt(2f, bit);
                *(int*)((byte*)telem + 36) = *(int*)((byte*)telem + 36) + (int)d;
            }

            index++;
            bit--;
        } while (bit > -1);

        return 0;
    }

    /// <summary>
    /// Scans weather text in which each letter or symbol is followed by a number. A number is
    /// stored when the next non-digit arrives, under the key character that came before it. The
    /// loop runs up to and including the terminating NUL, which stores the last number. The return
    /// value is a bit mask of the fields filled, and 0 for a null record.
    /// </summary>
    internal static unsafe int parse_wx(weather* wx, sbyte* p)
    {
        int found = 0;
        int value = 0;
        // Starts as '_' (95), so digits before any key character are stored as the '_' value at
        // offset 16.
        sbyte key = 95;
        sbyte* end = p;
        if (*p != 0)
        {
            do
            {
                end = end + 1;
            } while (*end != 0);
        }

        int digits = 0;
        int negative = 0;
        if (wx == null)
        {
            return 1;
        }

        if ((nuint)p < (nuint)end)
        {
            sbyte c;
            do
            {
                c = *p;
                // A '-' anywhere in a number makes the stored value negative. It is cleared after
                // each store.
                if (c == 45)
                {
                    negative = 1;
                }
                else if (c >= 48 && c <= 57)
                {
                    value = c + (value * 10) - 48;
                    digits++;
                }
                else
                {
                    if (negative != 0)
                    {
                        value = -value;
                    }

                    // The case labels are key minus 35. 0 is '#', 12 '/', 41 'L', 45 'P', 60 '_',
                    // 63 'b', 64 'c', 68 'g', 69 'h', 73 'l', 77 'p', 79 'r', 80 's' and 81 't'.
                    // Every case needs at least one digit and, except 'c', keeps only the first
                    // value of its kind.
                    switch (key - 35)
                    {
                        case 0:
                            if (0 == (found & 0x800) && digits != 0)
                            {
                                *(int*)((byte*)wx + 64) = value;
                                found |= 2048;
                            }

                            break;
                        case 12:
                            // Multiplies by 1.609 and truncates, so 10 becomes 16.
                            if (0 == (found & 2) && digits != 0)
                            {
                                *(int*)((byte*)wx + 20) = (int)(value * 1.609f);
                                found |= 2;
                            }

                            break;
                        case 41:
                            if (0 == (found & 0x400) && digits != 0)
                            {
                                *(int*)((byte*)wx + 60) = value;
                                found |= 1024;
                            }

                            break;
                        case 45:
                            // Hundredths are divided by 100 and scaled by 2.54, so 125 becomes
                            // 3.175. Cases 'p' and 'r' below use the same formula for offsets 40
                            // and 36.
                            if (0 == (found & 0x40) && digits != 0)
                            {
                                *(float*)((byte*)wx + 44) = (float)(value / 100.0 * 2.54f);
                                found |= 64;
                            }

                            break;
                        case 60:
                            if (0 == (found & 1) && digits != 0)
                            {
                                *(int*)((byte*)wx + 16) = value;
                                found |= 1;
                            }

                            break;
                        case 63:
                            if (0 == (found & 0x100) && digits != 0)
                            {
                                *(float*)((byte*)wx + 56) = value / 10f;
                                found |= 256;
                            }

                            break;
                        case 64:
                            // 'c' writes offset 16 without checking bit 1, so it overwrites a
                            // value stored there earlier.
                            if (digits != 0)
                            {
                                *(int*)((byte*)wx + 16) = value;
                                found |= 1;
                            }

                            break;
                        case 68:
                            if (0 == (found & 4) && digits != 0)
                            {
                                *(int*)((byte*)wx + 24) = (int)(value * 1.609f);
                                found |= 4;
                            }

                            break;
                        case 69:
                            if (0 == (found & 0x80) && digits != 0)
                            {
                                *(int*)((byte*)wx + 52) = value;
                                found |= 128;
                            }

                            break;
                        case 73:
                            // 'l' shares offset 60 and bit 0x400 with 'L' but adds 1000, so
                            // whichever comes first wins.
                            if (0 == (found & 0x400) && digits != 0)
                            {
                                *(int*)((byte*)wx + 60) = value + 1000;
                                found |= 1024;
                            }

                            break;
                        case 77:
                            if (0 == (found & 0x20) && digits != 0)
                            {
                                *(float*)((byte*)wx + 40) = (float)(value / 100.0 * 2.54f);
                                found |= 32;
                            }

                            break;
                        case 79:
                            if (0 == (found & 0x10) && digits != 0)
                            {
                                *(float*)((byte*)wx + 36) = (float)(value / 100.0 * 2.54f);
                                found |= 16;
                            }

                            break;
                        // Stores the converted value at offset 28 and also copies it to offset 20
                        // when that slot is still 0. A slot left at init_weather's -1 is not
                        // filled.
                        case 80:
                            if (0 == (found & 0x200) && digits != 0)
                            {
                                int speed = (int)(value * 1.609f);
                                *(int*)((byte*)wx + 28) = speed;
                                if (0 == *(int*)((byte*)wx + 20))
                                {
                                    *(int*)((byte*)wx + 20) = speed;
                                }

                                found |= 512;
                            }

                            break;
                        case 81:
                            if (0 == (found & 8) && digits != 0)
                            {
                                *(int*)((byte*)wx + 32) = F_TO_C(value);
                                found |= 8;
                            }

                            break;
                    }

                    value = 0;
                    digits = 0;
                    negative = 0;
                    // The non-digit that ended this number becomes the key for the next one.
                    key = *p;
                }

                p = p + 1;
            } while ((nuint)p <= (nuint)end);
        }

        return found;
    }

    /// <summary>
    /// XORs every character after the first '$' and before the first '*'. '*' is excluded because
    /// its flag is set before the XOR check, and '$' because its flag is set after it. For example,
    /// "$AB*" gives 0x41 ^ 0x42 = 0x03.
    /// </summary>
    internal static unsafe byte nmea_0183_checksum(sbyte* p)
    {
        int afterStar = 0;
        int afterDollar = 0;
        int checksum = 0;
        sbyte c = *p;
        if (c != 0)
        {
            do
            {
                if (c == 42)
                {
                    afterStar = 1;
                }

                if (1 == afterDollar && 0 == afterStar)
                {
                    checksum ^= c;
                }

                if (c == 36)
                {
                    afterDollar = 1;
                }

                p = p + 1;
                c = *p;
            } while (c != 0);
        }

        return (byte)checksum;
    }

    /// <summary>
    /// Turns a 4- or 6-character grid locator at the start of square into latitude (offset 32) and
    /// longitude (offset 40), then shifts the rest of the string left over it. Reads square[0..5],
    /// so the string needs that many characters.
    /// </summary>
    internal static unsafe void extract_gridsquare(position* pos, sbyte* square)
    {
        sbyte* end = square;
        sbyte first = *square;
        if (first != 0)
        {
            do
            {
                end = end + 1;
            } while (*end != 0);
        }

        int length = (int)(end - square);
        double* longitude = (double*)((byte*)pos + 40);
        *longitude = (first - 74) * 20;
        sbyte second = *(square + 1);
        double* latitude = (double*)((byte*)pos + 32);
        *latitude = (second - 74) * 10;
        *latitude = *(square + 3) - 48 + *latitude;
        *longitude = *(square + 2) * 2 - 96 + *longitude;
        // Two upper-case letters at positions 4 and 5 add a 1/24-degree latitude step and a
        // 1/12-degree longitude step, plus half a step to reach the centre. The shift then skips 7
        // characters.
        if (isupper(*(square + 4)) != 0 && isupper(*(square + 5)) != 0)
        {
            *latitude = (*(square + 5) - 65) * 0.0416666 + 0.0208333 + *latitude;
            *longitude = (*(square + 4) - 65) * 0.0833333 + 0.0416666 + *longitude;
            int last = length - 7;
            for (int i = 0; i <= last; i++)
            {
                *(square + i) = *(square + i + 7);
            }
        }
        else
        {
            *latitude = *latitude + 0.5;
            *longitude = *longitude + 1.0;
            int last = length - 5;
            // The loop runs to i = length - 5 so the terminating NUL is moved too.
            for (int i = 0; i <= last; i++)
            {
                *(square + i) = *(square + i + 5);
            }
        }
    }

    /// <summary>
    /// Reads a compressed position whose characters follow info[0]. It returns -1 if any of
    /// info[2..9] is outside 33..123 and 0 otherwise. The index 12 test never matches because the
    /// loop stops below 9, and index 9 is skipped, so only info[2..8] are checked.
    /// </summary>
    internal static unsafe int extract_comp_position(position* pos, status* stat, sbyte* info, uint packet_id)
    {
        sbyte courseByte = *(info + 1 + 10);
        int index = 1;
        do
        {
            if (9 != index && 12 != index)
            {
                sbyte c = *(info + 1 + index);
                if (c < 33 || c > 123)
                {
                    return -1;
                }
            }

            index++;
        } while (index < 9);

        // The text after the compressed block (from info[14]) goes to offset 16. info[1] is stored
        // at offset 292 and info[10] at offset 293.
        strncpy_s((sbyte*)stat + 16, 256u, info + 14, 256u);
        *((sbyte*)stat + 292) = *(info + 1);
        *((sbyte*)stat + 293) = *(info + 1 + 9);
        *(double*)((byte*)pos + 32) = 90.0 - (*(info + 1 + 4) + ((*(info + 1 + 1) * 91 + *(info + 1 + 2)) * 91 + *(info + 1 + 3)) * 91 - 25144152) / 380926.0;
        *(double*)((byte*)pos + 40) = (*(info + 1 + 8) + ((*(info + 1 + 5) * 91 + *(info + 1 + 6)) * 91 + *(info + 1 + 7)) * 91 - 25144152) / 190463.0 - 180.0;
        // A space as info[11] means no course, speed or altitude is stored.
        if (32 != courseByte)
        {
            // When bits 0x18 of info[13] equal 0x10, the two characters form a base-91 value (3036
            // = 33 * 91 + 33) and offset 56 gets 1.002 raised to it.
            if (16 == (*(info + 1 + 12) & 0x18))
            {
                *(float*)((byte*)pos + 56) = (float)PowInt(1.002, *(info + 1 + 11) + (courseByte * 91) - 3036);
            }
            else if (courseByte >= 33 && courseByte <= 122)
            {
                *(float*)((byte*)pos + 52) = (courseByte - 33) * 4;
                *(float*)((byte*)pos + 48) = (float)((PowInt(1.08, *(info + 1 + 11) - 33) - 1.0) * 1.853);
            }
        }

        return 0;
    }

    /// <summary>
    /// Checks that data starts with type and is long enough, then copies characters 1 to datalen -
    /// 1 into temp and returns 1. Only digits, '.' and 'V' are accepted. For example, "t072" with
    /// type 't' and datalen 4 gives "072". On a bad character it returns 0, and temp keeps the
    /// characters copied so far, NUL-terminated at datalen - 1.
    /// </summary>
    internal static unsafe int extract_weather_item(sbyte* data, sbyte type, int datalen, sbyte* temp)
    {
        int found = 0;
        sbyte* end = data;
        sbyte first = *data;
        if (first != 0)
        {
            do
            {
                end = end + 1;
            } while (*end != 0);
        }

        if (first == type)
        {
            sbyte* tail = data;
            if (first != 0)
            {
                do
                {
                    tail = tail + 1;
                } while (*tail != 0);
            }

            // The length plus one must reach datalen, so the item's datalen - 1 payload characters
            // are present.
            if (tail - data + 1 >= datalen)
            {
                found = 1;
                int i = 1;
                if (1 < datalen)
                {
                    do
                    {
                        if (isdigit(*(i + data)) == 0)
                        {
                            sbyte c = *(i + data);
                            if (c != 46 && c != 86)
                            {
                                found = 0;
                                break;
                            }
                        }

                        *(temp + i - 1) = *(i + data);
                        i++;
                    } while (i < datalen);
                }

                *(datalen - 1 + temp) = 0;
            }
        }

        return found;
    }

    /// <summary>
    /// Copies up to 10 bytes of the source as the record's first field and zeroes the sequence, the
    /// five analog values and the bit field.
    /// </summary>
    internal static unsafe void init_telemetry(telemetry* telem, sbyte* source)
    {
        strncpy_s((sbyte*)telem, 10u, source, 10u);
        *(int*)((byte*)telem + 12) = 0;
        *(int*)((byte*)telem + 16) = 0;
        *(int*)((byte*)telem + 20) = 0;
        *(int*)((byte*)telem + 24) = 0;
        *(int*)((byte*)telem + 28) = 0;
        *(int*)((byte*)telem + 32) = 0;
        *(int*)((byte*)telem + 36) = 0;
    }

    /// <summary>
    /// Marks every weather value as unset: -1 for most, -100 for the temperature slots at 32 and
    /// 72, and 0 for counters. parse_wx only overwrites the fields it finds.
    /// </summary>
    internal static unsafe void init_weather(weather* wx, sbyte* source)
    {
        strncpy_s((sbyte*)wx, 10u, source, 10u);
        *(int*)((byte*)wx + 16) = -1;
        *(int*)((byte*)wx + 20) = -1;
        *(int*)((byte*)wx + 24) = -1;
        *(int*)((byte*)wx + 28) = -1;
        *(int*)((byte*)wx + 32) = -100;
        *(float*)((byte*)wx + 36) = -1f;
        *(float*)((byte*)wx + 40) = -1f;
        *(float*)((byte*)wx + 44) = -1f;
        *(int*)((byte*)wx + 52) = 0;
        *(float*)((byte*)wx + 56) = -1f;
        *(int*)((byte*)wx + 60) = -1;
        *(int*)((byte*)wx + 64) = 0;
        *(int*)((byte*)wx + 68) = 0;
        *(int*)((byte*)wx + 72) = -100;
        *(int*)((byte*)wx + 76) = 0;
    }

    internal static unsafe void init_status(status* stat, sbyte* source)
    {
        strncpy_s((sbyte*)stat, 10u, source, 10u);
        *(sbyte*)((byte*)stat + 316) = 0;
        *(int*)((byte*)stat + 272) = 0;
        *(int*)((byte*)stat + 276) = 0;
        *(float*)((byte*)stat + 280) = 0f;
        *(int*)((byte*)stat + 284) = -1;
        *(int*)((byte*)stat + 288) = 0;
        *(sbyte*)((byte*)stat + 292) = 0;
        *(sbyte*)((byte*)stat + 293) = 0;
    }

    /// <summary>
    /// Latitude, longitude and the value at offset 56 start at -1000000.0, so a value left at that
    /// number means it was never parsed.
    /// </summary>
    internal static unsafe void init_position(position* pos, sbyte* source)
    {
        strncpy_s((sbyte*)pos, 10u, source, 10u);
        *(int*)((byte*)pos + 24) = 0;
        *(double*)((byte*)pos + 32) = -1000000.0;
        *(double*)((byte*)pos + 40) = -1000000.0;
        *(float*)((byte*)pos + 56) = -1000000f;
        *(float*)((byte*)pos + 48) = 0f;
        *(float*)((byte*)pos + 52) = 0f;
        *(int*)((byte*)pos + 60) = 0;
        *(sbyte*)((byte*)pos + 16) = 0;
        *(sbyte*)((byte*)pos + 64) = 0;
        *(float*)((byte*)pos + 68) = 0f;
        *(int*)((byte*)pos + 72) = 0;
        *(int*)((byte*)pos + 76) = 0;
        *(float*)((byte*)pos + 80) = 0f;
        *(float*)((byte*)pos + 84) = 0f;
        *(float*)((byte*)pos + 88) = 0f;
        *(int*)((byte*)pos + 92) = 0;
    }

    /// <summary>
    /// Raises _X to an integer power by squaring. It multiplies into the product for each set bit
    /// of the exponent's magnitude and takes the reciprocal for negative exponents. For example,
    /// 2^5 uses bits 101: product 2, then 2 * 16 = 32. An exponent of 0 gives 1.
    /// </summary>
    internal static double PowInt(double _X, int _Y)
    {
        uint exponent;
        if (_Y >= 0)
        {
            exponent = (uint)_Y;
        }
        else
        {
            exponent = (uint)(-_Y);
        }

        double product = 1.0;
        while (true)
        {
            if ((exponent & 1u) != 0)
            {
                product *= _X;
            }

            exponent >>= 1;
            if (exponent == 0u)
            {
                break;
            }

            _X *= _X;
        }

        double result;
        if (_Y < 0)
        {
            result = 1.0 / product;
        }
        else
        {
            result = product;
        }

        return result;
    }

    /// <summary>
    /// Float version of the same square-and-multiply loop.
    /// </summary>
    internal static float PowInt(float _X, int _Y)
    {
        uint exponent = ((_Y >= 0) ? ((uint)_Y) : ((uint)(-_Y)));
        float product = 1f;
        while (true)
        {
            if ((exponent & 1u) != 0)
            {
                product *= _X;
            }

            exponent >>= 1;
            if (exponent == 0u)
            {
                break;
            }

            _X *= _X;
        }

        float result;
        if (_Y < 0)
        {
            result = 1f / product;
        }
        else
        {
            result = product;
        }

        return result;
    }

    /// <summary>
    /// Converts Fahrenheit to Celsius rounded half away from zero. For example, 72 gives 22.2,
    /// which becomes 22, and -40 gives -40.
    /// </summary>
    internal static int F_TO_C(int f)
    {
        double num = (f - 32.0) * 0.5555555555555556;
        if (num > 0.0)
        {
            return (int)(num + 0.5);
        }

        return (int)(num - 0.5);
    }

    /// <summary>
    /// Combines two upper-case hex characters into one byte value. For example, 'A' and 'F' give
    /// 0xAF = 175. Lower-case letters or other characters add 0 for that nibble.
    /// </summary>
    internal static uint HexPairToValue(byte high, byte low)
    {
        uint value = 0u;
        if (high >= 48 && high <= 57)
        {
            value = (high - 48u) << 4;
        }
        else if (high >= 65 && high <= 70)
        {
            value = (high - 55u) << 4;
        }

        if (low >= 48 && low <= 57)
        {
            value = low + value - 48u;
        }
        else if (low >= 65 && low <= 70)
        {
            value = low + value - 55u;
        }

        return value;
    }

    /// <summary>
    /// Reads upper-case hex digits until the first other character and returns the value. For
    /// example, "1F" gives 31. More than 8 digits wrap around in the unsigned total before the cast
    /// to int.
    /// </summary>
    internal static unsafe int axtoi(sbyte* digits)
    {
        uint value = 0u;
        sbyte* cursor = digits;
        while (true)
        {
            sbyte c = *cursor;
            if ((c < 48 || c > 57) && (c < 65 || c > 70))
            {
                break;
            }

            value *= 16u;
            int digit;
            if (c > 57)
            {
                digit = c - 55;
            }
            else
            {
                digit = c - 48;
            }

            value = (uint)digit + value;
            cursor = cursor + 1;
        }

        return (int)value;
    }
}
