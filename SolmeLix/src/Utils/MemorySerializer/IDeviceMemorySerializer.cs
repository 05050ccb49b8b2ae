/*
 * Moves device memory between raw bytes and MemoryEntry records: it reads and writes numbered
 * segments through BaseComms, parses a segment's bytes into entries with a ref flag, and encodes
 * entries back to bytes.
 */
using SolmeLix.Utils.Trigno;
using SolmeLix.Utils.Trigno.MemoryManager;
using System.Runtime.CompilerServices;

namespace SolmeLix.Utils.MemorySerializer
{
    internal interface IDeviceMemorySerializer
    {
        byte[] ReadMemory(BaseComms device, int SegmentNumber);

        bool WriteMemory(BaseComms device, int Segment, byte[] Data);

        byte[] GetMemorySensorData(MemoryEntry memoryEntry);

        MemoryEntry[] ConvertToMemoryEntries(byte[] data, int SegmentNumber, ref bool qFlag);

        byte[] ConvertToBytes(MemoryEntry memoryEntry);
    }
}
