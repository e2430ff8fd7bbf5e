/*
 * Reads a compound file read-only: Open checks the header, then Load builds the sector allocation
 * table, the directory entry list and the mini allocation table in that order, because each later
 * step reads its data through the table built before it. Streams are later fetched by following
 * allocation chains, either through regular sectors or, for small streams, through the mini stream
 * held inside the root entry's own chain, which is read once and cached. ChildrenOf turns a
 * storage's sibling tree into a name-keyed map. The instance owns the file handle until Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SelreRa.Core.Decut
{
    /// <summary>Read-only access to a compound file: its directory entries and the bytes of its streams.</summary>
    public sealed class CompoundFile : IDisposable
    {
        readonly FileStream _f;
        readonly int _sector;
        readonly int _miniSector;
        readonly int _cutoff;
        /// <summary>
        /// Cached bytes of the root entry's stream, filled by the first ReadStream call that needs
        /// a mini-sector stream.
        /// </summary>
        byte[]? _miniStream;

        const uint EndOfChain = 0xFFFFFFFE;
        const uint FreeSect = 0xFFFFFFFF;

        /// <summary>
        /// Load refuses a file whose entry 0 is missing or not a storage, so this is valid on any
        /// instance Open returns.
        /// </summary>
        public CfbEntry Root => _dir[0];

        uint[] _fat = Array.Empty<uint>();
        uint[] _miniFat = Array.Empty<uint>();
        readonly List<CfbEntry> _dir = new List<CfbEntry>();

        CompoundFile(FileStream f, int sector, int miniSector, int cutoff)
        {
            _f = f;
            _sector = sector;
            _miniSector = miniSector;
            _cutoff = cutoff;
        }

        /// <summary>
        /// If any check or read fails, the stream is disposed before the exception is rethrown, so
        /// a failed Open leaves no handle open. The cutoff between mini and regular streams comes
        /// from header offset 56.
        /// </summary>
        public static CompoundFile Open(string path)
        {
            var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.RandomAccess);
            try
            {
                var header = new byte[512];
                if (stream.Read(header, 0, 512) < 512 || BitConverter.ToUInt64(header, 0) != 0xE11AB1A1E011CFD0UL)
                    throw new InvalidDataException("This is not a compound file.");

                int sectorShift = BitConverter.ToUInt16(header, 30);
                int miniSectorShift = BitConverter.ToUInt16(header, 32);
                // A shift of 9 gives 512-byte sectors and 12 gives 4096-byte sectors; mini sectors
                // must be 64 bytes.
                bool supported = sectorShift == 9 || sectorShift == 12;
                if (!supported || miniSectorShift != 6)
                    throw new InvalidDataException("This compound file uses a sector size that is not supported.");

                var file = new CompoundFile(stream, 1 << sectorShift, 1 << miniSectorShift, (int)BitConverter.ToUInt32(header, 56));
                file.Load(header);
                return file;
            }
            catch
            {
                stream.Dispose();
                throw;
            }
        }

        public void Dispose() => _f.Dispose();

        /// <summary>
        /// The header takes the first sector-sized slot, so sector n starts at (n + 1) × size; with
        /// 512-byte sectors, sector 3 starts at byte 2048.
        /// </summary>
        long Offset(uint sector) => (sector + 1L) * _sector;

        byte[] ReadSector(uint sector)
        {
            var buffer = new byte[_sector];
            _f.Seek(Offset(sector), SeekOrigin.Begin);
            // Read may return fewer bytes than asked, so it loops until the buffer is full; a zero
            // return means the file ended early.
            int read = 0;
            while (read < buffer.Length)
            {
                int n = _f.Read(buffer, read, buffer.Length - read);
                if (n <= 0) throw new InvalidDataException("The compound file is truncated.");
                read += n;
            }
            return buffer;
        }

        void Load(byte[] header)
        {
            uint directoryStart = BitConverter.ToUInt32(header, 48);
            uint miniFatStart = BitConverter.ToUInt32(header, 60);
            uint miniFatCount = BitConverter.ToUInt32(header, 64);
            uint difatStart = BitConverter.ToUInt32(header, 68);
            uint difatCount = BitConverter.ToUInt32(header, 72);

            var fatSectors = new List<uint>();
            // The header itself lists up to 109 sectors of the allocation table, starting at
            // offset 76; free slots are skipped.
            for (int i = 0; i < 109; i++)
            {
                uint s = BitConverter.ToUInt32(header, 76 + 4 * i);
                if (s != FreeSect) fatSectors.Add(s);
            }

            long sectorsInFile = _f.Length / _sector;
            var difatSeen = new HashSet<uint>();
            uint next = difatStart;
            // Each extra list sector holds sector/4 − 1 table sector numbers (127 for 512-byte
            // sectors), and its last four bytes name the next one. The seen set and the file's
            // sector count stop looping or overlong chains.
            for (uint count = 0; count < difatCount && next != EndOfChain && next != FreeSect; count++)
            {
                if (!difatSeen.Add(next) || difatSeen.Count > sectorsInFile)
                    throw new InvalidDataException("The compound file has a broken sector chain.");
                var difat = ReadSector(next);
                int entries = _sector / 4 - 1;
                for (int i = 0; i < entries; i++)
                {
                    uint s = BitConverter.ToUInt32(difat, 4 * i);
                    if (s != FreeSect) fatSectors.Add(s);
                }
                next = BitConverter.ToUInt32(difat, _sector - 4);
            }

            if (fatSectors.Count > sectorsInFile)
                throw new InvalidDataException("The compound file has a broken sector chain.");

            // Each table sector adds sector/4 entries, so 3 sectors of 512 bytes give 384 entries.
            _fat = new uint[fatSectors.Count * (_sector / 4)];
            for (int i = 0; i < fatSectors.Count; i++)
                Buffer.BlockCopy(ReadSector(fatSectors[i]), 0, _fat, i * _sector, _sector);

            // The directory chain is read to its end, with no size limit, and split into 128-byte
            // entries.
            var directory = ReadChain(directoryStart, long.MaxValue);
            for (int at = 0; at + 128 <= directory.Length; at += 128)
            {
                int type = directory[at + 66];
                var entry = new CfbEntry { Owner = this, Sid = at / 128 };
                // Other entry types get Sid −2 but stay in the list, so each list index still
                // matches the index that Left, Right and Child links use.
                bool used = type == 1 || type == 2 || type == 5;
                if (used)
                {
                    // The length field counts bytes including the two-byte terminator; a value of
                    // 10 yields 8 bytes, which is 4 UTF-16 characters, and the result is capped at
                    // 62 bytes.
                    int nameBytes = Math.Max(0, BitConverter.ToUInt16(directory, at + 64) - 2);
                    entry.Name = global::System.Text.Encoding.Unicode.GetString(directory, at, Math.Min(nameBytes, 62));
                    entry.IsStorage = type != 2;
                    Array.Copy(directory, at + 80, entry.Clsid, 0, 16);
                    entry.Left = (int)BitConverter.ToUInt32(directory, at + 68);
                    entry.Right = (int)BitConverter.ToUInt32(directory, at + 72);
                    entry.Child = (int)BitConverter.ToUInt32(directory, at + 76);
                    entry.Start = BitConverter.ToUInt32(directory, at + 116);
                    entry.Size = (long)BitConverter.ToUInt64(directory, at + 120);
                    // With 512-byte sectors only the low 32 bits of the size count.
                    if (_sector == 512) entry.Size &= 0xFFFFFFFFL;
                }
                else
                {
                    entry.Sid = -2;
                }
                _dir.Add(entry);
            }

            if (_dir.Count == 0 || !_dir[0].IsStorage)
                throw new InvalidDataException("The compound file has no root entry.");

            if (miniFatCount > 0 && miniFatStart != EndOfChain)
            {
                var miniFat = ReadChain(miniFatStart, long.MaxValue);
                _miniFat = new uint[miniFat.Length / 4];
                Buffer.BlockCopy(miniFat, 0, _miniFat, 0, _miniFat.Length * 4);
            }
        }

        /// <summary>
        /// Whole sectors are appended until an end marker appears or enough bytes are gathered,
        /// then the result is trimmed; a size of 700 with 512-byte sectors reads 1024 bytes and
        /// returns 700. Counting steps past the table length catches cycles.
        /// </summary>
        byte[] ReadChain(uint start, long size)
        {
            var output = new MemoryStream();
            uint sector = start;
            int steps = 0;
            while (sector != EndOfChain && sector != FreeSect && output.Length < size)
            {
                if (sector >= _fat.Length || steps++ > _fat.Length)
                    throw new InvalidDataException("The compound file has a broken sector chain.");
                output.Write(ReadSector(sector));
                sector = _fat[(int)sector];
            }
            var bytes = output.ToArray();
            return size >= bytes.Length ? bytes : bytes[..(int)size];
        }

        internal byte[] ReadStream(CfbEntry e)
        {
            // The root's stream is the mini stream itself, so it always goes through regular
            // sectors, as do streams at or above the cutoff.
            if (e.Size >= _cutoff || ReferenceEquals(e, Root))
                return ReadChain(e.Start, e.Size);

            _miniStream ??= ReadChain(Root.Start, Root.Size);

            if (e.Size < 0 || e.Size > _miniStream.Length)
                throw new InvalidDataException("The compound file's mini stream is truncated.");

            var result = new byte[e.Size];
            uint sector = e.Start;
            int written = 0;
            int steps = 0;
            while (sector != EndOfChain && sector != FreeSect && written < result.Length)
            {
                if (sector >= _miniFat.Length || steps++ > _miniFat.Length)
                    throw new InvalidDataException("The compound file has a broken mini-sector chain.");
                // The last mini sector may be partly used: a 100-byte stream copies 64 bytes and
                // then 36.
                int count = Math.Min(_miniSector, result.Length - written);
                // Mini sector n lies at byte n × 64 within the cached mini stream.
                int from = (int)((long)sector * _miniSector);
                if (from + count > _miniStream.Length)
                    throw new InvalidDataException("The compound file's mini stream is truncated.");
                Buffer.BlockCopy(_miniStream, from, result, written, count);
                written += count;
                sector = _miniFat[(int)sector];
            }
            return result;
        }

        /// <summary>
        /// Walks the sibling tree under parent.Child in order (left branch, node, right branch)
        /// with an explicit stack, and the seen set stops cyclic links. An index outside the list,
        /// such as −1 from an all-ones link, ends that branch. On a duplicate name, the entry
        /// visited later replaces the earlier one.
        /// </summary>
        internal Dictionary<string, CfbEntry> ChildrenOf(CfbEntry parent)
        {
            var children = new Dictionary<string, CfbEntry>(StringComparer.Ordinal);
            if (!parent.IsStorage) return children;

            var pending = new Stack<int>();
            var seen = new HashSet<int>();
            int current = parent.Child;
            while ((current >= 0 && current < _dir.Count) || pending.Count > 0)
            {
                while (current >= 0 && current < _dir.Count && seen.Add(current))
                {
                    pending.Push(current);
                    current = _dir[current].Left;
                }
                if (pending.Count == 0) break;

                var entry = _dir[pending.Pop()];
                // Entries marked −2 by Load are skipped, but their links are still followed.
                if (entry.Sid >= 0) children[entry.Name] = entry;
                current = entry.Right;
            }
            return children;
        }
    }
}
