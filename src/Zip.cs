using System;
using System.IO;
using System.Text;

namespace CyneRex.WebSetup
{
    /// <summary>
    /// Helpers over a ZIP central-directory record: the rows of a component index keep such a
    /// record for every entry, and the pack is written from them.
    /// </summary>
    internal static class Zip
    {
        public const uint LocalSignature = 0x04034b50;
        public const uint CentralSignature = 0x02014b50;
        public const uint EndSignature = 0x06054b50;
        private const int CdFixed = 46;
        private const int LocalFixed = 30;

        public static byte[] Name(byte[] cd)
        {
            byte[] name = new byte[BitConverter.ToUInt16(cd, 28)];
            Buffer.BlockCopy(cd, CdFixed, name, 0, name.Length);
            return name;
        }

        public static uint Crc(byte[] cd) { return BitConverter.ToUInt32(cd, 16); }

        public static long Csize(byte[] cd) { return BitConverter.ToUInt32(cd, 20); }

        public static long Usize(byte[] cd) { return BitConverter.ToUInt32(cd, 24); }

        /// <summary>
        /// The local header that goes in front of the entry's data in the pack. It carries no
        /// extra field, so its length follows from the name alone.
        /// </summary>
        public static byte[] LocalHeaderFromCd(byte[] cd)
        {
            int nameLength = BitConverter.ToUInt16(cd, 28);
            byte[] head = new byte[LocalFixed + nameLength];
            BitConverter.GetBytes(LocalSignature).CopyTo(head, 0);
            // Version needed, flags, method, time, date, CRC and both sizes lie in the same order
            // in both records: 22 bytes from offset 6 of the central record.
            Buffer.BlockCopy(cd, 6, head, 4, 22);
            BitConverter.GetBytes((ushort)nameLength).CopyTo(head, 26);
            Buffer.BlockCopy(cd, CdFixed, head, LocalFixed, nameLength);
            return head;
        }

        /// <summary>The local header plus the stored data of an entry.</summary>
        public static long RecordLength(byte[] cd)
        {
            return LocalFixed + BitConverter.ToUInt16(cd, 28) + Csize(cd);
        }

        public static byte[] SetCdOffset(byte[] cd, long offset)
        {
            byte[] copy = (byte[])cd.Clone();
            BitConverter.GetBytes((uint)offset).CopyTo(copy, 42);
            return copy;
        }

        public static string RelativePath(byte[] cd)
        {
            return PathFromName(Name(cd), BitConverter.ToUInt16(cd, 8));
        }

        // Bit 11 of the flags marks a UTF-8 name; without it ZIP names are in code page 437.
        public static string PathFromName(byte[] name, ushort flags)
        {
            Encoding encoding = (flags & 0x800) != 0 ? Encoding.UTF8 : Encoding.GetEncoding(437);
            return encoding.GetString(name).Replace('/', Path.DirectorySeparatorChar);
        }

        public static void ReadAt(FileStream file, long offset, byte[] buffer, int count)
        {
            file.Position = offset;
            int done = 0;
            while (done < count)
            {
                int n = file.Read(buffer, done, count - done);
                if (n <= 0) throw new EndOfStreamException(file.Name + ": unexpected end of file");
                done += n;
            }
        }

        /// <summary>Writes the end of central directory record at the current position.</summary>
        public static void WriteEnd(FileStream file, long count, long cdOffset, long cdSize)
        {
            byte[] end = new byte[22];
            BitConverter.GetBytes(EndSignature).CopyTo(end, 0);
            BitConverter.GetBytes((ushort)count).CopyTo(end, 8);
            BitConverter.GetBytes((ushort)count).CopyTo(end, 10);
            BitConverter.GetBytes((uint)cdSize).CopyTo(end, 12);
            BitConverter.GetBytes((uint)cdOffset).CopyTo(end, 16);
            file.Write(end, 0, end.Length);
        }
    }

    /// <summary>The CRC-32 that ZIP records carry (polynomial 0xEDB88320).</summary>
    internal sealed class Crc32
    {
        private static readonly uint[] Table = MakeTable();
        private uint crc = 0xFFFFFFFF;

        public uint Value { get { return ~crc; } }

        public void Update(byte[] buffer, int offset, int count)
        {
            uint c = crc;
            for (int i = offset; i < offset + count; i++)
                c = Table[(c ^ buffer[i]) & 0xFF] ^ (c >> 8);
            crc = c;
        }

        private static uint[] MakeTable()
        {
            uint[] table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                    c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                table[n] = c;
            }
            return table;
        }
    }
}
