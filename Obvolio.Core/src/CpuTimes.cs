/*
 * Holds snapshots of memory and CPU time counters and serializes each struct with BinaryWriter and
 * BinaryReader in a fixed field order. CalculateDelta turns two CPU snapshots into the time spent
 * between them, and the load properties turn such a delta into percentages. Sequential layout
 * keeps the fields in memory in their declared order.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Obvolio.Core
{

    [StructLayout(LayoutKind.Sequential)]
    public struct MEMORYCOUNTERS
    {
        /// <summary>
        /// Write emits these three fields as 8 + 8 + 4 bytes, so one record takes 20 bytes in the
        /// stream.
        /// </summary>
        public UInt64 WorkingSetSize;
        public UInt64 MemoryUsage;
        public UInt32 PageFaultsTotal;

        public void Write(BinaryWriter b)
        {
            b.Write(WorkingSetSize);
            b.Write(MemoryUsage);
            b.Write(PageFaultsTotal);
        }

        /// <summary>
        /// Reads the fields in the same order that Write emits them, so reordering either method
        /// makes stored data unreadable.
        /// </summary>
        public void Read(BinaryReader b, int version)
        {
            WorkingSetSize = b.ReadUInt64();
            MemoryUsage = b.ReadUInt64();
            PageFaultsTotal = b.ReadUInt32();
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct CPUTIMES
    {
        public UInt64 SystemIdleTime;
        public UInt64 SystemKernelTime;
        public UInt64 SystemUserTime;
        public UInt64 ProcessKernelTime;
        public UInt64 ProcessUserTime;

        /// <summary>
        /// Gives the process share of all kernel plus user time as a percentage. For example,
        /// process times of 10 + 30 over system times of 100 + 300 give 40 * 100 / 400 = 10.
        /// </summary>
        public double ProcessCpuLoad
        {
            get
            {
                // The division is done in double, so zero system totals yield NaN or infinity
                // instead of throwing.
                return (ProcessKernelTime + ProcessUserTime) * 100.0 / (SystemUserTime + SystemKernelTime);
            }
        }
        public double SystemCpuLoad
        {
            get
            {
                // Subtracts idle time from the kernel plus user total. For example, kernel 100,
                // user 300 and idle 50 give (400 - 50) * 100 / 400 = 87.5.
                return (SystemKernelTime + SystemUserTime - SystemIdleTime) * 100.0 / (SystemUserTime + SystemKernelTime);
            }
        }

        /// <summary>
        /// Subtracts each field as UInt64, so every field of current is expected to be at or above
        /// prev.
        /// </summary>
        public static CPUTIMES CalculateDelta(CPUTIMES prev, CPUTIMES current)
        {
            var delta = new CPUTIMES();
            delta.ProcessKernelTime = current.ProcessKernelTime - prev.ProcessKernelTime;
            delta.ProcessUserTime = current.ProcessUserTime - prev.ProcessUserTime;
            delta.SystemIdleTime = current.SystemIdleTime - prev.SystemIdleTime;
            delta.SystemKernelTime = current.SystemKernelTime - prev.SystemKernelTime;
            delta.SystemUserTime = current.SystemUserTime - prev.SystemUserTime;
            return delta;
        }

        /// <summary>
        /// The field order here must match Read exactly.
        /// </summary>
        public void Write(BinaryWriter b)
        {
            b.Write(SystemIdleTime);
            b.Write(SystemKernelTime);
            b.Write(SystemUserTime);
            b.Write(ProcessKernelTime);
            b.Write(ProcessUserTime);
        }

        public void Read(BinaryReader b, int version)
        {
            SystemIdleTime = b.ReadUInt64();
            SystemKernelTime = b.ReadUInt64();
            SystemUserTime = b.ReadUInt64();
            ProcessKernelTime = b.ReadUInt64();
            ProcessUserTime = b.ReadUInt64();
        }
    }
}
