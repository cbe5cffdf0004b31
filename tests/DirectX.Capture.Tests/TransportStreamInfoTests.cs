/*
 * Tests of the MPEG-2 transport stream info classes, fed hand-built PSI sections. Sections
 * implements IMpeg2Data and ISectionList over byte arrays. Read lays a PAT into unmanaged memory
 * and hands it, with Sections, to AddPATSection. The parser then asks GetTable for the PMT of each
 * PID the PAT lists. Sections owns every block it allocates until Dispose, so each test holds it
 * in a using block while the info is in use.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using DirectShowLib;
using DirectX.Capture;
using Xunit;

namespace DirectX.Capture.Tests
{
    /// <summary>
    /// Hands sections in as DirectShow's MPEG-2 sections filter would: GetTable answers with the one
    /// section kept for that PID, laid out in unmanaged memory, and records the PIDs asked for.
    /// </summary>
    internal sealed class Sections : IMpeg2Data, ISectionList, IDisposable
    {
        /// <summary>
        /// One section per PID; Add overwrites an earlier section of the same PID.
        /// </summary>
        private readonly Dictionary<short, byte[]> _tables = new Dictionary<short, byte[]>();
        /// <summary>
        /// Every block Lay allocates, freed together in Dispose, so pointers handed to the parser
        /// stay readable after the call that returned them.
        /// </summary>
        private readonly List<IntPtr> _memory = new List<IntPtr>();
        /// <summary>
        /// Set by GetTable through TryGetValue, and null after a miss; GetSectionData lays out this
        /// array, so the list answers only for the latest request.
        /// </summary>
        private byte[] _table;

        /// <summary>
        /// PIDs in call order, duplicates kept, so a test can assert exactly which PMTs were
        /// requested.
        /// </summary>
        public readonly List<short> AskedPids = new List<short>();

        public Sections Add(short pid, byte[] section)
        {
            _tables[pid] = section;
            return this;
        }

        public IntPtr Lay(byte[] section)
        {
            // Each call makes a new unmanaged copy, even of the same array, because the parser
            // reads sections only through an IntPtr.
            IntPtr memory = Marshal.AllocHGlobal(section.Length);
            Marshal.Copy(section, 0, memory, section.Length);
            _memory.Add(memory);
            return memory;
        }

        public int GetTable(short pid, byte tid, MPEG2Filter pFilter, int dwTimeout, out ISectionList ppSectionList)
        {
            AskedPids.Add(pid);
            // The table id, filter and timeout are ignored, so only the PID picks the section. A
            // PID with nothing registered gives a null list and E_FAIL.
            ppSectionList = _tables.TryGetValue(pid, out _table) ? this : null;
            return ppSectionList == null ? unchecked((int)0x80004005) : 0;
        }

        public int GetNumberOfSections(out short pCount)
        {
            // Each registered table is a single section, so the section number in GetSectionData
            // is never looked at.
            pCount = 1;
            return 0;
        }

        public int GetSectionData(short sectionNumber, out int pdwRawPacketLength, out IntPtr ppSection)
        {
            // The length of the whole array: header, body and the four CRC bytes.
            pdwRawPacketLength = _table.Length;
            ppSection = Lay(_table);
            return 0;
        }

        public void Dispose()
        {
            foreach (IntPtr memory in _memory)
                Marshal.FreeHGlobal(memory);
        }
    }

    public class TransportStreamInfoTests
    {
        /// <summary>
        /// A PAT section with a programme (numbered from 1) for each PMT PID; CRC left zero.
        /// </summary>
        private static byte[] Pat(int transportStreamId, params int[] pmtPids)
        {
            // MPEG-2 PAT layout: table id 0, then 0xB0 with the section syntax bit set, then the
            // length byte. Nine covers the five header bytes after the length plus the CRC, and
            // four more come per programme. Pat(0x1234, 0x1000) gives 00 B0 0D 12 34 C1 00 00 00
            // 01 F0 00 and four zero bytes. 0xC1 marks version 0 as current.
            List<byte> pat = new List<byte> { 0x00, 0xB0, (byte)(9 + 4 * pmtPids.Length),
                (byte)(transportStreamId >> 8), (byte)transportStreamId, 0xC1, 0x00, 0x00 };
            // Programme numbers fill only the low byte, so they run up to 255. 0xE0 sets the
            // reserved bits above the 13-bit PID, because >> binds tighter than |.
            for (int i = 0; i < pmtPids.Length; i++)
                pat.AddRange(new byte[] { 0x00, (byte)(i + 1), (byte)(0xE0 | pmtPids[i] >> 8), (byte)pmtPids[i] });
            pat.AddRange(new byte[4]);
            return pat.ToArray();
        }

        /// <summary>
        /// A PMT section (PCR PID 0x100) with MPEG-2 video on videoPid and AC-3 audio on 0x101.
        /// </summary>
        private static byte[] Pmt(int videoPid)
        {
            // Section length 0x17 (23) counts the 23 bytes after the length field. That is PCR PID
            // 0x100, no programme descriptors, two 5-byte stream entries (type 0x02 on videoPid,
            // type 0x81 on 0x101) and four CRC bytes.
            return new byte[] { 0x02, 0xB0, 0x17, 0x00, 0x01, 0xC1, 0x00, 0x00, 0xE1, 0x00, 0xF0, 0x00,
                0x02, (byte)(0xE0 | videoPid >> 8), (byte)videoPid, 0xF0, 0x00,
                0x81, 0xE1, 0x01, 0xF0, 0x00, 0, 0, 0, 0 };
        }

        /// <summary>
        /// Sets a count of one PAT section, then adds section 0. The PAT's pointer comes from Lay,
        /// so it lives only as long as sections.
        /// </summary>
        private static EvmefenMpeg2TransportStreamInfo Read(Sections sections, byte[] pat)
        {
            EvmefenMpeg2TransportStreamInfo info = new EvmefenMpeg2TransportStreamInfo();
            // A local of the interface type, because a ref argument must match the parameter type
            // exactly.
            IMpeg2Data mpeg2Data = sections;
            info.SetPATCount(1);
            info.AddPATSection(0, sections.Lay(pat), ref mpeg2Data);
            return info;
        }

        [Fact]
        public void ProgrammeInfoIsReadFromThePatAndPmtSections()
        {
            using (Sections sections = new Sections().Add(0x1000, Pmt(0x100)))
            {
                EvmefenMpeg2TransportStreamInfo info = Read(sections, Pat(0x1234, 0x1000));

                EvmefenPATStreamInfo pat = info.GetPATStreamInfo(0);
                // 13 = 9 + 4 for the single programme, read from the PAT's length byte.
                Assert.Equal(13, pat.GetPATSectionLength());
                Assert.Equal(0x1234, pat.GetPATSectionTransportStreamId());
                Assert.Equal(1, pat.GetPMTCount());
                // The parser asked only for the PMT PID the PAT lists.
                Assert.Equal(new short[] { 0x1000 }, sections.AskedPids);

                EvmefenPMTStreamInfo pmt = pat.GetMPTStreamInfo(0);
                // GetProgramId gives the PMT PID 0x1000, not programme number 1 from the PAT.
                Assert.Equal(0x1000, pmt.GetProgramId());
                Assert.Equal(2, pmt.GetElementaryStreamCount());
                Assert.Equal(0x100, pmt.GetElementaryStreamPid(0));
                Assert.Equal(0x02, pmt.GetElementaryStreamType(0));
                Assert.Equal("Mpeg-2 Video", pmt.GetElementaryStreamTypeName(0));
                Assert.Equal(0x101, pmt.GetElementaryStreamPid(1));
                Assert.Equal(0x81, pmt.GetElementaryStreamType(1));
                Assert.Equal("ATSC AC-3 Audio", pmt.GetElementaryStreamTypeName(1));

                Assert.True(info.IsVideoPresentInStream());
                Assert.True(info.IsAudioPresentInStream());
                // These overloads narrow the check to a transport stream id, then also to a PMT
                // PID; an id the info lacks gives false.
                Assert.True(info.IsVideoPresentInStream(0x1234));
                Assert.True(info.IsAudioPresentInStream(0x1234));
                Assert.True(info.IsVideoPresentInStream(0x1234, 0x1000));
                Assert.True(info.IsAudioPresentInStream(0x1234, 0x1000));
                Assert.False(info.IsVideoPresentInStream(0x4321));
                Assert.False(info.IsAudioPresentInStream(0x4321));
            }
        }

        [Fact]
        public void ACopyComparesEqualAndADifferentStreamPidUnequal()
        {
            using (Sections sections = new Sections().Add(0x1000, Pmt(0x100)))
            using (Sections otherSections = new Sections().Add(0x1000, Pmt(0x102)))
            {
                EvmefenMpeg2TransportStreamInfo info = Read(sections, Pat(0x1234, 0x1000));
                EvmefenMpeg2TransportStreamInfo other = Read(otherSections, Pat(0x1234, 0x1000));
                EvmefenMpeg2TransportStreamInfo copy = new EvmefenMpeg2TransportStreamInfo();

                copy.Copy(ref info);

                Assert.True(copy.Compare(ref info));
                // other differs only in its video PID (0x102 against 0x100), so Compare must reach
                // down to elementary stream PIDs.
                Assert.False(other.Compare(ref info));
            }
        }

        [Fact]
        public void InfosWithDifferentProgrammeOrStreamCountsCompareUnequal()
        {
            byte[] videoOnly = Pmt(0x100);
            // 0x12 (18) is 23 minus one 5-byte stream entry, so the AC-3 entry falls outside the
            // parsed range and only video is read.
            videoOnly[2] = 0x12;
            using (Sections sections = new Sections().Add(0x1000, Pmt(0x100)).Add(0x1001, Pmt(0x100)))
            using (Sections videoOnlySections = new Sections().Add(0x1000, videoOnly))
            {
                EvmefenMpeg2TransportStreamInfo one = Read(sections, Pat(0x1234, 0x1000));
                // Reuses sections, which has PMTs for both 0x1000 and 0x1001.
                EvmefenMpeg2TransportStreamInfo two = Read(sections, Pat(0x1234, 0x1000, 0x1001));
                EvmefenMpeg2TransportStreamInfo fewerStreams = Read(videoOnlySections, Pat(0x1234, 0x1000));

                Assert.Equal(2, two.GetPATStreamInfo(0).GetPMTCount());
                Assert.Equal(1, fewerStreams.GetPATStreamInfo(0).GetMPTStreamInfo(0).GetElementaryStreamCount());
                // Both directions are checked, so Compare must fail whichever side holds more
                // programmes or streams.
                Assert.False(one.Compare(ref two));
                Assert.False(two.Compare(ref one));
                Assert.False(one.Compare(ref fewerStreams));
                Assert.False(fewerStreams.Compare(ref one));
            }
        }

        [Fact]
        public void APmtSectionShorterThanItsStatedLengthIsNotParsed()
        {
            byte[] pmt = Pmt(0x100);
            // 0x18 claims 24 bytes after the length field, one more than the 26-byte array holds,
            // so the PMT must not be parsed.
            pmt[2] = 0x18;
            using (Sections sections = new Sections().Add(0x1000, pmt))
            {
                EvmefenPATStreamInfo pat = Read(sections, Pat(0x1234, 0x1000)).GetPATStreamInfo(0);

                // The skipped PMT still has an entry in the PAT info, with no streams.
                Assert.Equal(0, pat.GetMPTStreamInfo(0).GetElementaryStreamCount());
            }
        }
    }
}
