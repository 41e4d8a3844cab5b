/*
 * Wraps PDH query and counter handles in SafeHandles that close the query or remove the counter on
 * release. Static helpers return PDH status codes instead of throwing. Each helper first resets
 * its out values. It rejects invalid or closed handles with PdhInvalidHandle and wraps a raw
 * handle only when the call succeeded and returned a non-zero handle. Callers therefore check both
 * the returned status and the out handle.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using Windows.Win32.Foundation;

namespace ResourceRadar.Hardware.Cpu;

internal sealed class PdhQuerySafeHandle : SafeHandleZeroOrMinusOneIsInvalid
{
    internal PdhQuerySafeHandle(nint preexistingHandle, bool ownsHandle)
        : base(ownsHandle)
    {
        SetHandle(preexistingHandle);
    }

    private PdhQuerySafeHandle()
        : base(ownsHandle: true)
    {
    }

    /// <summary>
    /// Release counts as successful only if PdhCloseQuery returns ERROR_SUCCESS.
    /// </summary>
    protected override bool ReleaseHandle()
    {
        return PdhNative.PdhCloseQuery(handle) == (uint)WIN32_ERROR.ERROR_SUCCESS;
    }
}

internal sealed class PdhCounterSafeHandle : SafeHandleZeroOrMinusOneIsInvalid
{
    internal PdhCounterSafeHandle(nint preexistingHandle, bool ownsHandle)
        : base(ownsHandle)
    {
        SetHandle(preexistingHandle);
    }

    private PdhCounterSafeHandle()
        : base(ownsHandle: true)
    {
    }

    /// <summary>
    /// Removing a counter detaches it from its query; this handle releases only the counter.
    /// </summary>
    protected override bool ReleaseHandle()
    {
        return PdhNative.PdhRemoveCounter(handle) == (uint)WIN32_ERROR.ERROR_SUCCESS;
    }
}

internal static class PdhSafeHandles
{
    /// <summary>
    /// Returned in place of calling PDH when the handle wrapper is unusable.
    /// </summary>
    private const uint PdhInvalidHandle = 0xC0000BBC;

    internal static uint OpenQuery(out PdhQuerySafeHandle? query)
    {
        query = null;
        // A null data source selects live, real-time data rather than a log file.
        var status = PdhNative.PdhOpenQuery(null, UIntPtr.Zero, out var rawHandle);
        // A success status with a zero handle returns that status but leaves query null, so
        // callers must check both.
        if (status != (uint)WIN32_ERROR.ERROR_SUCCESS || rawHandle == IntPtr.Zero)
        {
            return status;
        }

        query = new PdhQuerySafeHandle(rawHandle, ownsHandle: true);
        return (uint)WIN32_ERROR.ERROR_SUCCESS;
    }

    internal static uint AddCounter(
        PdhQuerySafeHandle query,
        string counterPath,
        bool useEnglishName,
        out PdhCounterSafeHandle? counter)
    {
        counter = null;
        if (query.IsInvalid || query.IsClosed)
        {
            return PdhInvalidHandle;
        }

        // PdhAddEnglishCounter accepts English counter paths on any display language, while
        // PdhAddCounter expects the localized names.
        var status = useEnglishName
            ? PdhNative.PdhAddEnglishCounter(
                query.DangerousGetHandle(),
                counterPath,
                UIntPtr.Zero,
                out var rawCounter)
            : PdhNative.PdhAddCounter(
                query.DangerousGetHandle(),
                counterPath,
                UIntPtr.Zero,
                out rawCounter);

        if (status != (uint)WIN32_ERROR.ERROR_SUCCESS || rawCounter == IntPtr.Zero)
        {
            return status;
        }

        counter = new PdhCounterSafeHandle(rawCounter, ownsHandle: true);
        return (uint)WIN32_ERROR.ERROR_SUCCESS;
    }

    internal static uint Collect(PdhQuerySafeHandle query)
    {
        if (query.IsInvalid || query.IsClosed)
        {
            return PdhInvalidHandle;
        }

        return PdhNative.PdhCollectQueryData(query.DangerousGetHandle());
    }

    internal static uint GetDoubleValue(
        PdhCounterSafeHandle counter,
        out double value,
        out uint counterStatus)
    {
        value = 0;
        counterStatus = 0;
        if (counter.IsInvalid || counter.IsClosed)
        {
            return PdhInvalidHandle;
        }

        // The counter-type output is discarded, and only the formatted double and its status are
        // used.
        var status = PdhNative.PdhGetFormattedCounterValue(
            counter.DangerousGetHandle(),
            PdhNative.PDH_FMT_DOUBLE,
            out _,
            out var formattedValue);

        if (status != (uint)WIN32_ERROR.ERROR_SUCCESS)
        {
            return status;
        }

        // CStatus is the status of this value and is separate from the call's result; the caller
        // checks it.
        counterStatus = formattedValue.CStatus;
        value = formattedValue.DoubleValue;
        return (uint)WIN32_ERROR.ERROR_SUCCESS;
    }
}
