/*
 * Wraps an unnamed Windows job object. The constructor creates it and applies extended limit
 * settings, Assign adds started processes, and Dispose closes the handle. Creation throws
 * job_creation_failed if either native call fails.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Aurora.Vpn;

public sealed class ProcessJob : IDisposable
{
    private readonly SafeFileHandle handle;
    public ProcessJob()
    {
        handle = CreateJobObject(IntPtr.Zero, null);
        var extended = new Extended { Basic = new Basic { Flags = 0x2000 } };
        // Short-circuiting keeps SetInformationJobObject from running on an invalid handle; the
        // length passed must equal Extended's marshalled size.
        if (handle.IsInvalid || !SetInformationJobObject(handle, 9, ref extended, (uint)Marshal.SizeOf<Extended>()))
        {
            handle.Dispose();
            throw new VpnException("job_creation_failed");
        }
    }
    public void Assign(System.Diagnostics.Process process)
    {
        // process.Handle needs a started process; a false native return becomes
        // job_assignment_failed.
        if (!AssignProcessToJobObject(handle, process.Handle))
        {
            throw new VpnException("job_assignment_failed");
        }
    }
    public void Dispose()
    {
        handle.Dispose();
    }

    /// <summary>
    /// Field order and the pointer-sized UIntPtr fields must match the native structure, so the
    /// marshalled size follows the process's pointer width.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Basic
    {
        public long ProcessTime;
        public long JobTime;
        public uint Flags;
        public UIntPtr MinimumWorkingSet;
        public UIntPtr MaximumWorkingSet;
        public uint ActiveProcessLimit;
        public UIntPtr Affinity;
        public uint Priority;
        public uint Scheduling;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Extended
    {
        public Basic Basic;
        public ulong ReadOps, WriteOps, OtherOps, ReadBytes, WriteBytes, OtherBytes;
        public UIntPtr ProcessMemory, JobMemory, PeakProcessMemory, PeakJobMemory;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateJobObject(IntPtr attributes, string? name);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetInformationJobObject(SafeFileHandle job, int type, ref Extended info, uint length);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AssignProcessToJobObject(SafeFileHandle job, IntPtr process);
}
