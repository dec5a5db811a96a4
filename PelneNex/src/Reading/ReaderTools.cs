/*
 * Finds and reads archives of fixed-size records in a seekable stream. Each archive's content is
 * framed by an AIVI record before it and an IVIA record after it, and the packages inside are
 * framed by PACK and KCAP records. FindArchiveRecord probes power-of-two offsets for a valid
 * record. GetArchiveIndex moves from that record to the archive's stored index, decodes it with
 * ReadArchiveIndex and checks it with CheckArchiveIndex. When either step fails, it rebuilds a
 * list through TryBuildArchiveIndex, which walks package headers forward or package footers
 * backward with the IterateArchive methods. Size checks use IsValidContentBytes, and string
 * results are error messages where null means success.
 */
using PelneNex.Common;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace PelneNex.Reading
{
    /// <summary>
    /// Methods that seek set stream.Position themselves and do not restore it afterwards.
    /// </summary>
    public static class ReaderTools
    {
        /// <summary>
        /// Tries each candidate offset from GetBackwardSearchIndicies in turn and returns the first
        /// record whose IsValid holds, together with its offset. By default the end-relative
        /// offsets are tried before the start-relative ones. Setting frontFirst swaps the two
        /// sequences, because the two calls always pass opposite flags. A record is only found if
        /// it starts exactly at one of these offsets.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static (long position, Record record) FindArchiveRecord(Stream stream, bool frontFirst = false)
        {
            // For a stream under 96 bytes, or one that is null or cannot seek, nothing is read and
            // -1 is returned with a default record.
            if (stream == null || !stream.CanSeek || stream.Length < 96)
                return (-1, default);

            var frontSearch = GetBackwardSearchIndicies(stream.Length, frontFirst);
            var backSearch = GetBackwardSearchIndicies(stream.Length, !frontFirst);

            var fallback = new Record();

            foreach (var i in backSearch.Concat(frontSearch))
            {
                stream.Position = i;
                var record = stream.ReadStruct<Record>();

                if (record.IsValid)
                    return (i, record);

                // The fallback is replaced until it holds a record that passes IsValidRecord. It
                // therefore ends as the first such record read, or as the last record read if none
                // passed.
                if (!fallback.IsValidRecord)
                    fallback = record;
            }

            // With no valid record, the position is stream.Length passed through
            // RoundUpToPowerOf2. The fallback record's IsValidRecord result lets GetArchiveIndex
            // choose between its not-found and unsupported-version messages.
            return (stream.Length.RoundUpToPowerOf2(), fallback);
        }

        /// <summary>
        /// Lists the container records of archives placed back to back in the stream, ordered by
        /// position. It walks forward from the record FindArchiveRecord found, appending pairs. It
        /// then returns to the first pair and walks backward, inserting IVIA records at the front.
        /// Local functions move the shared recordAddress and archiveRecord onto the next record to
        /// list, or return false to stop.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static List<(long position, Record record)> FindFileArchives(Stream stream)
        {
            var (recordAddress, archiveRecord) = ReaderTools.FindArchiveRecord(stream);

            // A start record that cannot be used gives an empty list rather than an error.
            if (!recordAddress.CanIndex(stream)
                || !archiveRecord.IsValid)
                return [];

            // The walks below step from container header to container footer and back, so archives
            // lacking either container record are rejected.
            if (!archiveRecord.IsContainerHeaderRequired
                || !archiveRecord.IsContainerFooterRequired)
                throw new NotSupportedException("Format not supported.");

            var pairs = new List<(long position, Record record)>();

            // When the found record is an AIVI header with a whole record before it, that earlier
            // record may be the IVIA footer of a preceding archive. If so, it is listed under the
            // found address.
            if (archiveRecord.IsRecordType(Constants.AIVI) && recordAddress >= Record.SizeOf)
            {
                stream.Position = recordAddress - Record.SizeOf;
                var preRecord = stream.ReadStruct<Record>();
                if (preRecord.IsRecordType(Constants.IVIA))
                    pairs.Add((recordAddress, preRecord));
            }

            // Each true result leaves the state on a record, which is appended. The loop then
            // steps one record further, which after an IVIA footer is where the next archive's
            // header would begin.
            while (MoveToNextArchive())
            {
                pairs.Add((recordAddress, archiveRecord));

                stream.Position = recordAddress += Record.SizeOf;
                // With fewer than 96 bytes left past the new address, a default record is used
                // instead of a read.
                archiveRecord = recordAddress + 96 > stream.Length
                    ? default : stream.ReadStruct<Record>();
            }

            (recordAddress, archiveRecord) = (pairs.FirstOrDefault());

            // The backward walk restarts from the first listed pair. When nothing was listed, it
            // starts from position zero with a default record.
            while (MoveToPreviousArchive())
            {
                // Each step backs up one record. Once less than a whole record lies before the
                // address, the record becomes default instead of being read.
                stream.Position = Math.Max(0, recordAddress -= Record.SizeOf);
                archiveRecord = recordAddress < Record.SizeOf
                    ? default : stream.ReadStruct<Record>();

                if (archiveRecord.IsRecordType(Constants.IVIA))
                    pairs.Insert(0, (recordAddress, archiveRecord));
            }

            return pairs;

            // An IVIA footer needs no move, because the loop itself appends it and steps past it.
            bool MoveToNextArchive()
            {
                if (archiveRecord.IsRecordType(Constants.IVIA))
                    return true;

                if (archiveRecord.IsRecordType(Constants.AIVI) && IsValidContentBytes(stream, recordAddress, archiveRecord))
                {
                    // Jumps over the header and content to the matching footer. For example, a
                    // header at 1000 with 500 content bytes puts the footer at 1000 +
                    // Record.SizeOf + 500.
                    stream.Position = recordAddress += Record.SizeOf + archiveRecord.ContentBytes;
                    archiveRecord = stream.ReadStruct<Record>();
                    return true;
                }

                // Otherwise the archive's end comes from its package index. The next record lies
                // after the highest-positioned package's content, plus one more record when
                // packages carry footers.
                var (index, error, _) = GetArchiveIndex(stream, recordAddress, archiveRecord, false);
                if (error == null && index.Any())
                {
                    var (position, record) = index.OrderBy(i => i.position).Last();
                    stream.Position = recordAddress = position + record.ContentBytes + (archiveRecord.IsPackageFooterRequired ? Record.SizeOf : 0);
                    archiveRecord = stream.ReadStruct<Record>();
                    return true;
                }

                return false;
            }

            bool MoveToPreviousArchive()
            {
                // An AIVI header needs no move, because the loop steps one record back from it to
                // reach the preceding archive's footer.
                if (archiveRecord.IsRecordType(Constants.AIVI))
                    return true;

                if (archiveRecord.IsRecordType(Constants.IVIA) && IsValidContentBytes(stream, recordAddress, archiveRecord))
                {
                    // From a consistent IVIA footer, steps back over the content and one record to
                    // land on the matching AIVI header.
                    stream.Position = recordAddress -= archiveRecord.ContentBytes + Record.SizeOf;
                    archiveRecord = stream.ReadStruct<Record>();
                    return true;
                }

                var (index, error, _) = GetArchiveIndex(stream, recordAddress, archiveRecord, false);
                if (error == null && index.Any())
                {
                    // The lowest package position is the first content byte. The archive header
                    // sits one record before it, or two records before when each package has its
                    // own header record.
                    stream.Position = recordAddress = index.Min(i => i.position) - Record.SizeOf * (archiveRecord.IsPackageHeaderRequired ? 2 : 1);
                    archiveRecord = stream.ReadStruct<Record>();
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Finds a start record and enumerates packages in address order, or in reverse when
        /// backward is set.
        /// </summary>
        public static IEnumerable<(long position, Record record)> IterateArchive(Stream stream, bool backward = false)
        {
            var (recordAddress, record) = FindArchiveRecord(stream);
            return backward
                ? IterateArchiveBackward(stream, recordAddress, record)
                : IterateArchiveForward(stream, recordAddress, record);
        }

        /// <summary>
        /// Yields each PACK header with the address of its content by hopping from header to
        /// header. Three cases fall back instead: packages have no headers, the start is a KCAP
        /// record, or an IVIA footer's size does not check out. In those cases it reads the
        /// archive's index without validation and returns it sorted by position.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static IEnumerable<(long position, Record record)> IterateArchiveForward(Stream stream, long recordAddress, Record startRecord)
        {
            if (!startRecord.IsPackageHeaderRequired
                || startRecord.IsRecordType(Constants.KCAP)
                || (startRecord.IsRecordType(Constants.IVIA) && !IsValidContentBytes(stream, recordAddress, startRecord)))
                return GetArchiveIndex(stream, recordAddress, startRecord, true)
                        .index
                        .OrderBy(i => i.position);

            // The first header is one record past an AIVI header, or ContentBytes before an IVIA
            // footer, since the content ends where the footer begins. Any other start record is
            // taken as a package header already.
            return _IterateArchive(stream, recordAddress
                                                        + (startRecord.IsRecordType(Constants.AIVI)
                                                            ? Record.SizeOf
                                                            : (startRecord.IsRecordType(Constants.IVIA)
                                                                ? -startRecord.ContentBytes
                                                                : 0)));

            // Nothing is read until enumeration. Each step sets stream.Position itself, so other
            // reads between items do not move the walk.
            static IEnumerable<(long, Record)> _IterateArchive(Stream stream, long next)
            {
                while (next >= 0 && next + Record.SizeOf <= stream.Length)
                {
                    stream.Position = next;
                    var record = stream.ReadStruct<Record>();
                    // The next header follows this package's records and content. For a header at
                    // 2000 with 300 content bytes, the next read is at 2000 + PackageRecordBytes +
                    // 300.
                    next += record.PackageRecordBytes + record.ContentBytes;
                    // The walk ends at the stream end, at any record that is not a PACK header, or
                    // at a negative size.
                    if (!record.IsRecordType(Constants.PACK) || !record.IsPackageHeaderRequired || record.ContentBytes < 0)
                        break;
                    // The position yielded is the stream position right after the header was read,
                    // which is where the package's content begins.
                    yield return (stream.Position, record);
                }
            }
        }

        /// <summary>
        /// Mirror of IterateArchiveForward that hops backward from KCAP footer to KCAP footer. It
        /// uses the same index fallback when packages have no footers, when the start is a PACK
        /// record, or when an AIVI header's size does not check out.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static IEnumerable<(long position, Record record)> IterateArchiveBackward(Stream stream, long recordAddress, Record startRecord)
        {
            if (!startRecord.IsPackageFooterRequired
                || startRecord.IsRecordType(Constants.PACK)
                || (startRecord.IsRecordType(Constants.AIVI) && !IsValidContentBytes(stream, recordAddress, startRecord)))
                return GetArchiveIndex(stream, recordAddress, startRecord, true)
                        .index
                        .OrderByDescending(i => i.position);

            // The last package footer is the record just before an IVIA footer. It is also found
            // ContentBytes past an AIVI header, the final record-sized slot of the content.
            return _IterateArchive(stream, recordAddress
                                                        + (startRecord.IsRecordType(Constants.IVIA)
                                                            ? -Record.SizeOf
                                                            : (startRecord.IsRecordType(Constants.AIVI)
                                                                ? startRecord.ContentBytes
                                                                : 0)));

            static IEnumerable<(long, Record)> _IterateArchive(Stream stream, long next)
            {
                while (next >= 0 && next + Record.SizeOf <= stream.Length)
                {
                    stream.Position = next;
                    var record = stream.ReadStruct<Record>();
                    // Moves next back by this package's records and content before the record is
                    // checked.
                    next -= record.PackageRecordBytes + record.ContentBytes;
                    if (!record.IsRecordType(Constants.KCAP) || !record.IsPackageFooterRequired || record.ContentBytes < 0)
                        break;
                    // Adding PackageRecordBytes back gives the footer address minus ContentBytes,
                    // the start of this package's content. Both directions therefore report the
                    // same positions: a footer at 5000 with 300 content bytes yields 4700.
                    yield return (next + record.PackageRecordBytes, record);
                }
            }
        }

        /// <summary>
        /// Overload that locates the start record with FindArchiveRecord.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static (
                            (long position, Record record)[] index,
                            string error,
                            List<string> warnings) GetArchiveIndex(Stream stream, bool skipValidation = false)
        {
            var (recordAddress, record) = FindArchiveRecord(stream);
            return GetArchiveIndex(stream, recordAddress, record, skipValidation);
        }

        /// <summary>
        /// First brings the start record to the last record inside the container content. It reads
        /// the stored index when that record describes one. Otherwise, or when the stored index
        /// fails its checks, it rebuilds the index by walking packages, and the earlier error is
        /// kept as a warning.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static (
                            (long position, Record record)[] index,
                            string error,
                            List<string> warnings) GetArchiveIndex(Stream stream, long recordAddress, Record startRecord, bool skipValidation)
        {
            // From an AIVI header whose archive has footers, jumping ContentBytes ahead lands on
            // the content's last record-sized slot. This is the same record the IVIA branch below
            // reaches.
            if (startRecord.IsRecordType(Constants.AIVI)
                && (startRecord.IsContainerFooterRequired || startRecord.IsPackageFooterRequired)
                && IsValidContentBytes(stream, recordAddress, startRecord))
            {
                recordAddress += startRecord.ContentBytes;
                stream.Position = recordAddress;
                startRecord = stream.ReadStruct<Record>();
            }

            var warnings = new List<string>();

            if (startRecord.IsRecordType(Constants.IVIA)
                && startRecord.IsPackageFooterRequired)
            {
                if (startRecord.IsContainerHeaderRequired && startRecord.ContentBytes > 0)
                {
                    // The header's size is read 16 bytes into the matching AIVI header. When that
                    // header would lie before the stream start, the sizes are treated as matching.
                    var preAddress = recordAddress - (Record.SizeOf + startRecord.ContentBytes);
                    var preBytes = preAddress < 0 ? startRecord.ContentBytes : stream.Read64From(preAddress + 16);
                    if (preBytes != startRecord.ContentBytes)
                        warnings.Add($"Bralelor archive size of {startRecord.ContentBytes} in footer does not match size of {preBytes} in header.");
                }

                // Steps back from the container footer to the record just before it.
                recordAddress -= Record.SizeOf;
                stream.Position = recordAddress;
                startRecord = stream.ReadStruct<Record>();
            }

            var index = Array.Empty<(long position, Record record)>();

            // An invalid record stops here. The message separates an unreadable stream, a missing
            // record and a record of an unsupported version.
            if (!startRecord.IsValid)
                return (index,
                        (stream == null || !stream.CanSeek)
                            ? "Unable to read from the stream."
                            : (!startRecord.IsValidRecord)
                                    ? "Bralelor archive not found."
                                    : $"Bralelor archive version {startRecord.Version.Type} not supported.", []);

            // Checks run in order and the first failure wins. A container index must be whole
            // 56-byte entries: 560 bytes is ten entries, while 500 is rejected. Sizes under one
            // entry or above the largest array length are unsupported.
            var error = (!startRecord.IsIndexType)
                          ? "Bralelor archive index not found."
                          : !startRecord.IsActive
                               ? "Bralelor archive index inactive."

                               : !IsValidContentBytes(stream, recordAddress, startRecord)
                                     ? "Bralelor archive index size malformed."

                                     : (startRecord.Type == PackageType.ContainerIndex && startRecord.ContentBytesUncompressed % 56 != 0)
                                          ? $"Bralelor archive index size of {startRecord.ContentBytesUncompressed} invalid."

                                          : (startRecord.ContentBytesUncompressed < 56 || startRecord.ContentBytesUncompressed > Array.MaxLength)
                                               ? $"Bralelor archive index size of {startRecord.ContentBytesUncompressed} not supported."

                                               : null;

            if (error == null)
            {
                // The index content follows a header record and precedes a footer record, so from
                // a footer it starts ContentBytes back.
                var indexTargetAddress = recordAddress + (startRecord.IsHeader ? Record.SizeOf : -startRecord.ContentBytes);
                var content = ReadContent(startRecord, stream, indexTargetAddress);

                if (content == null || content.Length == 0)
                    error = "Bralelor archive index empty.";
                else
                {
                    // The index's own entry is relocated to where it was actually found and given
                    // startRecord. Validation then requires every position to lie between zero and
                    // the content address.
                    index = ReadArchiveIndex(content, indexTargetAddress, startRecord);
                    if (!skipValidation)
                        error = CheckArchiveIndex(index, 0, indexTargetAddress, warnings);

                    if (error == null)
                        return (index, null, warnings);
                }
            }

            // Any failure, including a stored index that failed validation, becomes a warning and
            // the index is rebuilt from package records.
            warnings.Add(error);
            error = TryBuildArchiveIndex(stream, recordAddress, startRecord, out index);
            return (index, error, warnings);
        }

        /// <summary>
        /// Parses an index from an explicit byte range, relocating entries to start and validating
        /// them unless skipValidation is set. Any exception while reading, parsing or checking is
        /// returned as its message.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static string TryReadArchiveIndex(Stream stream, long start, long size, bool skipValidation, out (long position, Record record)[] result)
        {
            result = Array.Empty<(long position, Record record)>();
            // A negative size, or a range not inside the stream, is rejected before any read.
            if (size < 0 || !start.CanIndex(stream, default, size))
                return "Invalid size or location for the stream.";
            try
            {
                stream.Position = start;
                result = ReadArchiveIndex(stream.ReadArray(new byte[size]), start);

                // Validation gets a fresh warnings list, so its warnings are not returned.
                return skipValidation
                    ? null : CheckArchiveIndex(result, 0, start, []);
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        /// <summary>
        /// Decodes an index laid out column by column: all 8-byte addresses come first, then all
        /// records, at 56 bytes per entry in total. A 112-byte buffer holds two entries, with
        /// addresses in bytes 0 to 15 and records in bytes 16 to 111. Trailing bytes short of a
        /// whole entry are ignored.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static (long position, Record record)[] ReadArchiveIndex(ReadOnlySpan<byte> content, long indexTargetAddress = 0, Record indexReplacement = default)
        {
            var count = content.Length / 56;
            var addresses = new long[count];
            var records = new Record[count];

            content[..(count * 8)].CopyTo(MemoryMarshal.AsBytes(addresses.AsSpan()));

            // The record block is every entry's remaining 48 bytes, copied directly into the
            // Record array's memory.
            var remaining = count * 56 - count * 8;
            content.Slice(count * 8, remaining).CopyTo(MemoryMarshal.AsBytes(records.AsSpan()));

            var shift = 0L;
            // Scanning from the end, the last active index-type entry describes the index itself.
            // The gap between its stored address and indexTargetAddress is the shift applied to
            // every address; stored at 1000 and found at 1500 gives 500.
            for (int i = records.Length - 1; i >= 0; i--)
            {
                if (!records[i].IsActive || !records[i].IsIndexType)
                    continue;

                shift = indexTargetAddress - addresses[i];

                // The shift is kept even without a valid replacement record; only the record swap
                // is skipped.
                if (!indexReplacement.IsValid)
                    break;
                records[i] = indexReplacement;
                break;
            }

            // Addresses stay as stored when the target is zero or when no active index entry set a
            // shift.
            if (indexTargetAddress != 0 && shift != 0)
                for (int i = 0; i < addresses.Length; i++)
                    addresses[i] += shift;

            return Enumerable.Range(0, count).Select(i => (addresses[i], records[i])).ToArray();
        }

        /// <summary>
        /// Validates an index sorted by Identifier and returns the first error found, or null.
        /// Positions must lie within min and max, sizes must fit before max, and active entries
        /// must be valid with a valid codec. Active identifiers must increase, and packages up to
        /// the index entry must sit back to back. A bad parent link only adds a warning.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static string CheckArchiveIndex(IList<(long position, Record record)> index, long min, long max, List<string> warnings)
        {
            // check basic
            if (index.Count < 1)
                return "Bralelor archive index empty.";

            for (int i = 0; i < index.Count; i++)
            {
                if (index[i].position < min || index[i].position > max)
                    return $"Bralelor archive index contains invalid offset {index[i].position} at position {i}.";

                // The index's own active entry is exempt from this check. For other entries, a
                // package at 900 with max 999 may hold at most 100 bytes.
                if (!(index[i].record.IsActive && index[i].record.IsIndexType))
                    if (index[i].record.ContentBytes < 0 || index[i].record.ContentBytes > max + 1 - index[i].position)
                        return $"Bralelor archive index contains invalid size {index[i].record.ContentBytes} at position {i}.";

                if (index[i].record.IsActive && (!index[i].record.IsValid || !index[i].record.Content.Codec.IsValid))
                    return $"Bralelor archive index contains corrupt package at position {i}.";

                // Order and duplicates are compared only between adjacent entries that are both
                // active.
                if (index[i].record.IsActive && i > 0 && index[i - 1].record.Identifier > index[i].record.Identifier && index[i - 1].record.IsActive)
                    return $"Bralelor archive index out of order at position {i}.";

                if (index[i].record.IsActive && i > 0 && index[i - 1].record.Identifier == index[i].record.Identifier && index[i - 1].record.IsActive)
                    return $"Bralelor archive index contains a duplicate identifier at position {i}.";
            }

            // check parents
            for (int i = 0; i < index.Count; i++)
            {
                // A positive Link must name another entry. The lookup depends on the identifier
                // order checked above, and only the first bad link is reported.
                var pid = index[i].record.Link;
                if (index[i].record.IsActive && pid > 0 && (pid == index[i].record.Identifier || BinarySearch(index, pid) < 0))
                {
                    warnings.Add($"Bralelor archive index contains invalid parent link #{pid} at position {i}.");
                    break;
                }
            }

            // check position
            index = [ .. index.OrderBy(i => i.position) ];
            // Contiguity is checked on a copy sorted by position, so the caller's list is
            // unchanged. The check starts at the lowest position and stops at the index's own
            // entry.
            var position = index[0].position;
            for (int i = 0; i < index.Count; i++)
            {
                if (index[i].record.IsActive && index[i].record.IsIndexType)
                    break;

                if (index[i].position != position)
                    return $"Bralelor archive index contains non-contiguous package #{index[i].record.Identifier} with address {index[i].position}.";

                // Each package must start where the previous one ends: after a package at 100 with
                // 50 content bytes, the next must be at 150 + PackageRecordBytes.
                position += index[i].record.ContentBytes + index[i].record.PackageRecordBytes;
            }

            return null;
        }

        /// <summary>
        /// Binary search over entries sorted ascending by Identifier. It returns the match's slot,
        /// or the bitwise complement of the insertion slot when the identifier is absent. Searching
        /// for 6 in 2, 5, 9 ends with lo at 2 and returns ~2, which is -3.
        /// </summary>
        public static int BinarySearch(IList<(long position, Record record)> index, long id)
        {
            int lo = 0, hi = index.Count - 1;
            while (lo <= hi)
            {
                int i = lo + (hi - lo) / 2;
                int c = id.CompareTo(index[i].record.Identifier);
                if (c == 0)
                    return i;
                else if (c < 0)
                    hi = i - 1;
                else
                    lo = i + 1;
            }
            return ~lo;
        }

        /// <summary>
        /// Rebuilds an index by walking package records from inside the container. The result is
        /// then sorted by Identifier, the order CheckArchiveIndex and BinarySearch expect.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static string TryBuildArchiveIndex(Stream stream, long recordAddress, Record startRecord, out (long position, Record record)[] result)
        {
            result = Array.Empty<(long position, Record record)>();

            if (stream == null
                || !stream.CanSeek
                || stream.Length < 96)
                return "Invalid stream.";

            // Walking needs package headers to hop forward or package footers to hop backward.
            if (!startRecord.IsPackageHeaderRequired
                && !startRecord.IsPackageFooterRequired)
                return "Bralelor archive index building requires that either package headers or footers exist.";

            // From an AIVI header, the walk starts at the first package header just after it.
            // Without package headers, it starts at the last package footer, ContentBytes ahead.
            if (startRecord.IsRecordType(Constants.AIVI))
                recordAddress += startRecord.IsPackageHeaderRequired ? Record.SizeOf : startRecord.ContentBytes;

            // From an IVIA footer, the walk starts at the last package footer just before it.
            // Without package footers, it starts at the content start, ContentBytes back.
            if (startRecord.IsRecordType(Constants.IVIA))
                recordAddress -= startRecord.IsPackageFooterRequired ? Record.SizeOf : startRecord.ContentBytes;

            stream.Position = recordAddress;
            startRecord = stream.ReadStruct<Record>();

            if (!startRecord.IsValid)
                return $"Package record '{startRecord.Version.Codec}' version {startRecord.Version.Type} not supported.";

            // A PACK header is walked forward; any other record is walked backward.
            var packages = startRecord.IsRecordType(Constants.PACK)
                            ? IterateArchiveForward(stream, recordAddress, startRecord).ToList()
                            : IterateArchiveBackward(stream, recordAddress, startRecord).ToList();

            packages.Sort((a, b) => a.record.Identifier.CompareTo(b.record.Identifier));

            result = packages.ToArray();

            return null;
        }

        /// <summary>
        /// Checks that ContentBytes fits the stream. Where a matching record is expected on the
        /// other side of the content, it also checks that the size stored 16 bytes into that record
        /// equals ContentBytes or is -1. Records that are neither header nor footer are never
        /// valid.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsValidContentBytes(Stream stream, long recordAddress, Record record)
        {
            // A header must have itself and its content inside the stream; a footer only needs
            // itself inside.
            var size = Record.SizeOf + (record.IsHeader ? record.ContentBytes : 0);

            if (record.ContentBytes < 0
                || stream == null
                || !stream.CanSeek
                || !recordAddress.CanIndex(stream, default, size))
                return false;

            // A matching record is expected in four cases. An AIVI header needs container footers,
            // an IVIA footer needs container headers, a PACK header needs package footers, and any
            // other record needs package headers.
            var footer = record.IsRecordType(Constants.AIVI)
                            ? record.IsContainerFooterRequired
                            : record.IsRecordType(Constants.IVIA)
                                ? record.IsContainerHeaderRequired
                                : record.IsRecordType(Constants.PACK)
                                    ? record.IsPackageFooterRequired
                                    : record.IsPackageHeaderRequired;

            if (record.IsHeader)
            {
                // For a header at 0 with 100 content bytes, the matching footer starts at
                // Record.SizeOf + 100, and its size is read 16 bytes later.
                recordAddress += Record.SizeOf + record.ContentBytes;

                if (footer)
                {
                    // A footer that would run past the stream end gives null, which matches no
                    // size.
                    var footerBytes = recordAddress + Record.SizeOf <= stream.Length
                                        ? (long?)stream.Read64From(recordAddress + 16)
                                        : null;
                    return footerBytes == record.ContentBytes || footerBytes == -1;
                }

                // Without a matching footer, the content only has to end within the stream.
                return recordAddress <= stream.Length;
            }

            if (record.IsFooter)
            {
                if (footer)
                {
                    // The matching header sits one record plus ContentBytes before the footer.
                    recordAddress -= Record.SizeOf + record.ContentBytes;
                    var headerBytes = recordAddress < 0 ? (long?)null : stream.Read64From(recordAddress + 16);
                    return headerBytes == record.ContentBytes || headerBytes == -1;
                }

                // Without a matching header, the content only has to start at or after the stream
                // start.
                return recordAddress - record.ContentBytes >= 0;

            }

            return false;
        }

        /// <summary>
        /// Reads ContentBytes bytes at contentOffset. When the record marks them as compressed with
        /// ZSTD, it decodes them into a buffer of Uncompressed bytes and passes the result to
        /// Zstd.ThrowIfError. Returns null for a range it cannot read, and throws
        /// NotSupportedException for other codecs.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static byte[] ReadContent(this Record record, Stream stream, long contentOffset)
        {
            if (contentOffset < 0
                || record.ContentBytes < 0
                || stream == null
                || !stream.CanSeek
                || !contentOffset.CanIndex(stream, default, record.ContentBytes))
                return null;

            stream.Position = contentOffset;
            var content = stream.ReadArray(new byte[record.ContentBytes]);

            if (!record.IsCompressed)
                return content;

            if ((uint)record.Content.Codec == (uint)Constants.ZSTD)
            {
                var decoded = new byte[record.Uncompressed];
                Zstd.ThrowIfError(Zstd.Decompress(content, decoded), record.Uncompressed);
                return decoded;
            }
            else throw new NotSupportedException("Compression codec not supported.");
        }

        /// <summary>
        /// Checks a store map index: null or empty passes, and the length must equal seriesLength.
        /// Entries that pass CanIndex for rowCount must strictly increase, while the other entries
        /// are skipped. With rowCount 10, the entries 0, 5, 3 fail at position 2 if all three pass
        /// CanIndex.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static string CheckStoreMapIndex(IList<long> storeMapIndex, long seriesLength, long rowCount)
        {
            if (storeMapIndex == null
                || storeMapIndex.Count == 0)
                return null;

            if (storeMapIndex.Count != seriesLength)
                return $"Store map index length {storeMapIndex.Count} does not match series length {seriesLength}.";

            // Starting below zero lets a first entry of 0 pass.
            var last = -1L;

            for (int i = 0; i < storeMapIndex.Count; i++)
            {
                if (storeMapIndex[i].CanIndex(rowCount))
                {
                    if (storeMapIndex[i] < last)
                        return $"Store map index out of order at position {i}.";
                    else if (storeMapIndex[i] == last)
                        return $"Store map index contains a duplicate at position {i}.";
                    last = storeMapIndex[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Yields probe offsets for FindArchiveRecord at 0, 8, 16, 32 and so on. The highest
        /// exponent is Log2 of the length less one record. With backward set, each offset is
        /// subtracted from that reduced length instead, so the first probe is the last whole record
        /// in the stream.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static IEnumerable<long> GetBackwardSearchIndicies(long size, bool backward)
        {
            // Removing one record's size leaves room for a whole record at each backward probe.
            size -= Record.SizeOf;
            for (int searchExponent = 2; searchExponent <= size.Log2(); searchExponent++)
            {
                // Exponent 2 gives 4, which integer division by 8 turns into 0. From exponent 3
                // on, the value is the power of two itself.
                var position = ((long)Math.Pow(2, searchExponent) / 8) * 8;
                yield return backward ? size - position : position;
            }
        }
    }
}
