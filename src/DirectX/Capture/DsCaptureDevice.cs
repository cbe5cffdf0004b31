using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using DirectShowLib;

namespace DirectX.Capture
{
    /// <summary>
    /// Holds no state; its only member is a parameterless constructor.
    /// </summary>
    public class EvmefenESStreamInfo
    {
        public EvmefenESStreamInfo(){}
    }

    /// <summary>
    /// Holds one Program Map Table for a single programme, parsed from raw section memory by
    /// ProcessSection, and answers questions about its elementary streams by index into the parsed
    /// descriptor array.
    /// </summary>
    public class EvmefenPMTStreamInfo
    {
        /// <summary>
        /// Parsed PMT header fields plus the m_ESDescriptor array, which ProcessSection rebuilds on
        /// each call.
        /// </summary>
        private PMT_Section _pmtSection;
        /// <summary>
        /// Set from the PAT entry by EvmefenPATStreamInfo.ProcessSection rather than from the PMT
        /// itself.
        /// </summary>
        private short _nProgramNumber;
        /// <summary>
        /// The PID this PMT was fetched from, also taken from the PAT entry; Compare and the PAT's
        /// per-PID queries match on it.
        /// </summary>
        private short _nProgramId;
        /// <summary>
        /// Must equal the length of _pmtSection.m_ESDescriptor, because every loop over streams
        /// runs up to this count and indexes that array.
        /// </summary>
        private int _nESDescriptorCount;
        /// <summary>
        /// Indexed directly by the stream-type byte in GetElementaryStreamTypeName, so an entry's
        /// position must match the value of the ElementaryStreamTypes member it names.
        /// </summary>
        private string[] arrESStringNames = { "Unknown", "Mpeg-1 Video", "Mpeg-2 Video", "Mpeg-1 Audio", 
				"Mpeg-2 Audio", "Mpeg-2 Private Table Sections", "Mpeg-2 PES Private Data",
				"Mpeg-2 MHEG Packets", "Mpeg-2 Annex A DsmCC", "H_222_1", "13818_6 Type A",
				"13818_6 Type B", "13818_6 Type C", "13818_6 Type D", "13818_1 Mpeg-2 Auxiliary",
				"13818_7 Audio ADTS Syntax", "14496_2 MPEG-4 Visual", "14496_3 Audio LATM",
				"14496_SL Packets In PES", "14496_SL Packets In 14496", "138186 SDP", 
				"Meta Data In PES", "Meta Data In Meta Data Section" };

        /// <summary>
        /// Drops the name table and the descriptor array when the object is finalized.
        /// </summary>
        ~EvmefenPMTStreamInfo()
        {
            arrESStringNames = null;
            _pmtSection.m_ESDescriptor = null;
        }

        /// <summary>
        /// Takes over the source's section data, then gives this object a new descriptor array of
        /// the source's count and fills it element by element, so the two objects do not share one
        /// array.
        /// </summary>
        public void Copy(ref EvmefenPMTStreamInfo evmefenPMTStreamInfo)
        {
            _pmtSection.m_ESDescriptor = null;
            _pmtSection = evmefenPMTStreamInfo._pmtSection;
            _pmtSection.m_ESDescriptor = new ES_Descriptor[evmefenPMTStreamInfo._nESDescriptorCount];
            _nProgramId = evmefenPMTStreamInfo._nProgramId;
            _nProgramNumber = evmefenPMTStreamInfo._nProgramNumber;
            _nESDescriptorCount = evmefenPMTStreamInfo._nESDescriptorCount;

            for (int i = 0; (i < evmefenPMTStreamInfo._nESDescriptorCount); i++)
            {
                _pmtSection.m_ESDescriptor[i] = evmefenPMTStreamInfo._pmtSection.m_ESDescriptor[i];
            }
        }

        public int GetElementaryStreamCount()
        {
            return _nESDescriptorCount;
        }
        /// <summary>
        /// nIndex must be below GetElementaryStreamCount(); there is no range check, so an
        /// out-of-range index throws from the array access.
        /// </summary>
        public byte GetElementaryStreamType(int nIndex)
        {
            return (_pmtSection.m_ESDescriptor[nIndex].m_nStreamType);
        }
        /// <summary>
        /// H.264 and AC-3 are tested first; any other type inside the enum range from eMpeg1Video
        /// to eMetaDataInMetaDataSection is looked up by its byte value in arrESStringNames, and
        /// anything else gives "Unknown Type".
        /// </summary>
        public string GetElementaryStreamTypeName(int nIndex)
        {
            if (_pmtSection.m_ESDescriptor[nIndex].m_nStreamType == (byte)ElementaryStreamTypes.eH264Video)
            {
                return "H.264 Video";
            }
            else if (_pmtSection.m_ESDescriptor[nIndex].m_nStreamType == (byte)ElementaryStreamTypes.eATSCAC3Audio)
            {
                return "ATSC AC-3 Audio";
            }
            else if ((_pmtSection.m_ESDescriptor[nIndex].m_nStreamType >= (byte)ElementaryStreamTypes.eMpeg1Video)
                && (_pmtSection.m_ESDescriptor[nIndex].m_nStreamType <= (byte)ElementaryStreamTypes.eMetaDataInMetaDataSection))
            {
                // The stream-type byte is used as the array index, so the table order is what ties
                // a value to its name.
                return (arrESStringNames[_pmtSection.m_ESDescriptor[nIndex].m_nStreamType]);
            }
            else
            {
                return "Unknown Type";
            }
        }
        /// <summary>
        /// Returns the 13-bit elementary PID that ProcessSection masked out with 0x1FFF.
        /// </summary>
        public short GetElementaryStreamPid(int nIndex)
        {
            return (_pmtSection.m_ESDescriptor[nIndex].m_nElementaryPID);
        }
        /// <summary>
        /// Returns the 12-bit ES_info_length; ProcessSection skips that many descriptor bytes after
        /// each entry.
        /// </summary>
        public short GetElementaryStreamInfoLength(int nIndex)
        {
            return (_pmtSection.m_ESDescriptor[nIndex].m_nESInfoLength);
        }
        /// <summary>
        /// Only MPEG-1, MPEG-2 and H.264 video types count; other video-like types in the name
        /// table return false.
        /// </summary>
        public bool IsElementaryStreamTypeVideo(int nIndex)
        {
            if (((_pmtSection.m_ESDescriptor[nIndex].m_nStreamType == (byte)ElementaryStreamTypes.eMpeg1Video)
                || (_pmtSection.m_ESDescriptor[nIndex].m_nStreamType == (byte)ElementaryStreamTypes.eMpeg2Video)
                || (_pmtSection.m_ESDescriptor[nIndex].m_nStreamType == (byte)ElementaryStreamTypes.eH264Video)))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Only MPEG-1 audio, MPEG-2 audio, ADTS AAC and ATSC AC-3 count as audio.
        /// </summary>
        public bool IsElementaryStreamTypeAudio(int nIndex)
        {
            if (((_pmtSection.m_ESDescriptor[nIndex].m_nStreamType == (byte)ElementaryStreamTypes.eMpeg1Audio)
                || (_pmtSection.m_ESDescriptor[nIndex].m_nStreamType == (byte)ElementaryStreamTypes.eMpeg2Audio)
                || (_pmtSection.m_ESDescriptor[nIndex].m_nStreamType == (byte)ElementaryStreamTypes.e13818_7AudioADTSSyntax)
                || (_pmtSection.m_ESDescriptor[nIndex].m_nStreamType == (byte)ElementaryStreamTypes.eATSCAC3Audio)))
            {
                return true;
            }
            return false;
        }
        public short GetProgramNumber()
        {
            return _nProgramNumber;
        }
        public short GetProgramId()
        {
            return _nProgramId;
        }
        /// <summary>
        /// Called by the PAT parser before the PMT is fetched, so the number comes from the PAT
        /// entry and not from the PMT body.
        /// </summary>
        public void SetProgramNumber(short sValue)
        {
            _nProgramNumber = sValue;
        }
        public void SetProgramId(short sValue)
        {
            _nProgramId = sValue;
        }
        /// <summary>
        /// Parses a PMT section laid out as in MPEG-2 systems (ISO/IEC 13818-1): a fixed 12-byte
        /// header, skipped programme descriptors, then a run of 5-byte stream entries each followed
        /// by its own descriptors. The entries are walked twice, first to count them and size the
        /// array, then to fill it. Any exception from a memory read is swallowed, leaving whatever
        /// was parsed up to that point.
        /// </summary>
        public void ProcessSection(IntPtr pSection)
        {
            const int StreamTypeLength = 8;
            // Masks the low 12 bits used by the section_length, program_info_length and
            // ES_info_length fields.
            const int readTwelveBits = 0xFFF;
            int nStart = 0;

            try
            {
                byte tabBuf;
                ushort tempVal;

                // nStart is the running byte offset into the section and must advance in step with
                // every read.
                tabBuf = Marshal.ReadByte(pSection, nStart);
                nStart = nStart + 1;
                _pmtSection.m_nTableId = tabBuf;

                // The 16-bit field is big-endian in the stream; NetworkToHostOrder swaps it to
                // host order, and the cast to ushort keeps the bit masks below free of sign
                // extension.
                tempVal = (ushort)(System.Net.IPAddress.NetworkToHostOrder(Marshal.ReadInt16(pSection, nStart)));
                nStart = nStart + 2;
                // section_length counts the bytes that follow this field, including the 4-byte CRC
                // at the end.
                _pmtSection.m_nSectionLength = (short)(tempVal & readTwelveBits);
                _pmtSection.m_nReserved1 = (byte)((tempVal & 0x3000) >> 12);
                _pmtSection.m_nZero = (byte)((tempVal & 0x4000) >> 14);
                _pmtSection.m_nSectionSyntaxInd = (byte)((tempVal & 0x8000) >> 15);

                tempVal = (ushort)(System.Net.IPAddress.NetworkToHostOrder(Marshal.ReadInt16(pSection, nStart)));
                nStart = nStart + 2;
                _pmtSection.m_nProgramNumber = (short)tempVal;

                // This byte packs current_next_indicator in bit 0 and the 5-bit version number in
                // bits 1 to 5.
                tabBuf = Marshal.ReadByte(pSection, nStart);
                nStart = nStart + 1;
                _pmtSection.m_nCurrentNextInd = (byte)((tabBuf & 0x1));
                _pmtSection.m_nVersionNumber = (byte)((tabBuf & 0x3E) >> 1);
                _pmtSection.m_nReserved2 = (byte)((tabBuf & 0xC0));

                tabBuf = Marshal.ReadByte(pSection, nStart);
                nStart = nStart + 1;
                _pmtSection.m_nSectionNumber = tabBuf;

                tabBuf = Marshal.ReadByte(pSection, nStart);
                nStart = nStart + 1;
                _pmtSection.m_nLastSectionNumber = tabBuf;

                // The PCR PID is assembled big-endian by hand, which gives the same result as
                // NetworkToHostOrder above.
                tabBuf = Marshal.ReadByte(pSection, nStart);
                nStart = nStart + 1;
                tempVal = (ushort)(tabBuf << 8);
                tabBuf = Marshal.ReadByte(pSection, nStart);
                nStart = nStart + 1;
                tempVal = (ushort)(tempVal | tabBuf);
                _pmtSection.m_PCRDescriptor.m_nPCR_PID = (short)(tempVal & 0x1FFF);
                _pmtSection.m_PCRDescriptor.m_nReserved3 = (short)(tempVal & 0xE000);

                // program_info_length, the size of the programme-level descriptors that come
                // before the first stream entry.
                tabBuf = Marshal.ReadByte(pSection, nStart);
                nStart = nStart + 1;
                tempVal = (ushort)(tabBuf << 8);
                tabBuf = Marshal.ReadByte(pSection, nStart);
                nStart = nStart + 1;
                tempVal = (ushort)(tempVal | tabBuf);
                _pmtSection.m_PCRDescriptor.m_nProgramInfoLength = (short)(tempVal & readTwelveBits);
                _pmtSection.m_PCRDescriptor.m_nReserved4 = (short)(tempVal & 0xF000);

                // Programme descriptors are not parsed; nStart jumps over them so it points at the
                // first stream entry, and it stays there until the fill loop below.
                nStart = nStart + _pmtSection.m_PCRDescriptor.m_nProgramInfoLength;

                int CRCLen = 4;
                // The section ends section_length + 3 bytes from the start (table id plus the
                // length field), and the last 4 of those are the CRC, so stream entries must end
                // by nSectionEnd. Example: section_length 23 gives nSectionEnd 22.
                int nProgramLength = _pmtSection.m_nSectionLength + 3;
                nProgramLength = nProgramLength - CRCLen;
                int nSectionEnd = nProgramLength;
                // Bytes left for stream entries. Continuing the example with no programme
                // descriptors, nStart is 12, so 10 bytes remain: two 5-byte entries with no
                // descriptors.
                nProgramLength = nProgramLength - nStart;

                int j = nStart;
                _nESDescriptorCount = 0;
                tempVal = 0;

                // Counting pass: j walks the entries while nStart is kept for the fill pass. With
                // the example, the first entry reads bytes 15 and 16, ends at j 17 and leaves 5
                // bytes; the second ends at j 22 and leaves 0, giving a count of 2.
                while (nProgramLength > 0)
                {
                    // An entry needs at least its 5 fixed bytes before nSectionEnd; a shorter tail
                    // is ignored.
                    if (j + 5 > nSectionEnd)
                    {
                        break;
                    }

                    // Skips stream_type and the elementary PID to reach ES_info_length.
                    j += 3;

                    tabBuf = Marshal.ReadByte(pSection, j);
                    j++;
                    // Masking after the shift keeps only the low 4 bits of the high byte, so the
                    // value read is the 12-bit length.
                    tempVal = (ushort)(tabBuf << StreamTypeLength);
                    tempVal = (ushort)(tempVal & readTwelveBits);

                    tabBuf = Marshal.ReadByte(pSection, j);
                    j++;
                    tempVal = (ushort)(tempVal | tabBuf);

                    // Each entry uses its 5 fixed bytes plus its descriptor bytes.
                    nProgramLength -= tempVal;
                    nProgramLength -= 5;
                    j += tempVal;

                    // An entry whose descriptors would run past nSectionEnd is not counted, so
                    // every counted entry ends inside the section.
                    if (j > nSectionEnd)
                    {
                        break;
                    }

                    _nESDescriptorCount++;
                }

                // The array is sized from the counting pass and replaces any earlier one, so
                // _nESDescriptorCount and the array length agree.
                _pmtSection.m_ESDescriptor = new ES_Descriptor[_nESDescriptorCount];

                // Fill pass: walks the same entries again from nStart, reading only the entries
                // the counting pass already found to lie within nSectionEnd.
                for (int ii = 0; ii < _nESDescriptorCount; ii++)
                {
                    _pmtSection.m_ESDescriptor[ii] = new ES_Descriptor();

                    tabBuf = Marshal.ReadByte(pSection, nStart);
                    nStart = nStart + 1;
                    _pmtSection.m_ESDescriptor[ii].m_nStreamType = tabBuf;

                    tabBuf = Marshal.ReadByte(pSection, nStart);
                    nStart = nStart + 1;
                    tempVal = (ushort)(tabBuf << StreamTypeLength);
                    tabBuf = Marshal.ReadByte(pSection, nStart);
                    nStart = nStart + 1;
                    tempVal = (ushort)(tempVal | tabBuf);
                    // Low 13 bits are the PID; the top 3 reserved bits are stored unshifted.
                    _pmtSection.m_ESDescriptor[ii].m_nElementaryPID = (short)(tempVal & 0x1FFF);
                    _pmtSection.m_ESDescriptor[ii].m_nReserved = (short)(tempVal & 0xE000);

                    tabBuf = Marshal.ReadByte(pSection, nStart);
                    nStart = nStart + 1;
                    tempVal = (ushort)(tabBuf << StreamTypeLength);
                    tabBuf = Marshal.ReadByte(pSection, nStart);
                    nStart = nStart + 1;
                    tempVal = (ushort)(tempVal | tabBuf);
                    _pmtSection.m_ESDescriptor[ii].m_nESInfoLength = (short)(tempVal & readTwelveBits);
                    _pmtSection.m_ESDescriptor[ii].m_nReserved2 = (short)(tempVal & 0xF000);

                    // Skips this entry's descriptors so nStart lands on the next entry's
                    // stream_type byte.
                    if (_pmtSection.m_ESDescriptor[ii].m_nESInfoLength > 0)
                    {
                        nStart += _pmtSection.m_ESDescriptor[ii].m_nESInfoLength;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Two PMTs are equal when the PMT PID, the stream count and, position by position, every
        /// stream's PID and type agree; the same streams listed in a different order compare
        /// unequal. Programme number and descriptor lengths are not compared.
        /// </summary>
        public bool Compare(ref EvmefenPMTStreamInfo pmtStreamInfo)
        {
            bool bRetValue = (_nProgramId == pmtStreamInfo._nProgramId)
                && (GetElementaryStreamCount() == pmtStreamInfo.GetElementaryStreamCount());

            if (!bRetValue)
            {
                return bRetValue;
            }

            // Stops at the first mismatch; with zero streams on both sides the result stays true.
            for (int i = 0; i < GetElementaryStreamCount(); i++)
            {
                bRetValue = ((GetElementaryStreamPid(i) == pmtStreamInfo.GetElementaryStreamPid(i)));
                if (bRetValue)
                {
                    bRetValue = ((GetElementaryStreamType(i) == pmtStreamInfo.GetElementaryStreamType(i)));
                }

                if (!bRetValue)
                {
                    break;
                }
            }

            return bRetValue;
        }

        /// <summary>
        /// True as soon as any stream passes IsElementaryStreamTypeVideo; false for a PMT with no
        /// streams.
        /// </summary>
        public bool IsVideoPresentInStream()
        {
            for (int i = 0; (i < GetElementaryStreamCount()); i++)
            {
                if (IsElementaryStreamTypeVideo(i))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Same early-return scan as for video, using IsElementaryStreamTypeAudio.
        /// </summary>
        public bool IsAudioPresentInStream()
        {
            for (int i = 0; i < GetElementaryStreamCount(); i++)
            {
                if (IsElementaryStreamTypeAudio(i))
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Parses a Program Association Table section and, for each programme listed, fetches and
    /// parses that programme's PMT through IMpeg2Data, keeping one EvmefenPMTStreamInfo per PAT
    /// entry.
    /// </summary>
    public class EvmefenPATStreamInfo
    {
        private PAT_Section _patSection;
        /// <summary>
        /// Slot i holds the PMT object for the i-th PAT entry, in PAT order.
        /// </summary>
        private EvmefenPMTStreamInfo[] _arrPMTStreamInfo;
        /// <summary>
        /// Number of slots in _arrPMTStreamInfo that loops may read; the catch in ProcessSection
        /// lowers it so that it never covers a null slot.
        /// </summary>
        private int _nPMTCount;

        public int GetPMTCount()
        {
            return _nPMTCount;
        }

        /// <summary>
        /// Returns the stored instance itself, so changes made through it change this PAT's data;
        /// nIndex must be below GetPMTCount().
        /// </summary>
        public EvmefenPMTStreamInfo GetMPTStreamInfo(int nIndex)
        {
            return _arrPMTStreamInfo[nIndex];
        }

        /// <summary>
        /// When the object is finalized, clears each PMT reference and then the array.
        /// </summary>
        ~EvmefenPATStreamInfo()
        {
            for (int i = 0; i < _nPMTCount; i++)
            {
                _arrPMTStreamInfo[i] = null;
            }
            _arrPMTStreamInfo = null;
        }

        /// <summary>
        /// Clears the PMT references and sets the count to zero, so loops over GetPMTCount() do
        /// nothing until the next ProcessSection or Copy.
        /// </summary>
        public void Dispose()
        {
            for (int i = 0; i < _nPMTCount; i++)
            {
                _arrPMTStreamInfo[i] = null;
            }
            _arrPMTStreamInfo = null;
            _nPMTCount = 0;
        }

        /// <summary>
        /// Dispose runs first so the old PMT array is dropped before the new one is built; each
        /// slot then gets a fresh PMT object filled by the PMT's own Copy.
        /// </summary>
        public void Copy(ref EvmefenPATStreamInfo evmefenPATStreamInfo)
        {
            Dispose();
            _patSection = evmefenPATStreamInfo._patSection;
            _nPMTCount = evmefenPATStreamInfo.GetPMTCount();
            _arrPMTStreamInfo = new EvmefenPMTStreamInfo[_nPMTCount];

            for (int i = 0; (i < _nPMTCount); i++)
            {
                _arrPMTStreamInfo[i] = new EvmefenPMTStreamInfo();
                _arrPMTStreamInfo[i].Copy(ref evmefenPATStreamInfo._arrPMTStreamInfo[i]);
            }
        }

        /// <summary>
        /// Parses the 8-byte PAT header, sizes the PMT array from section_length, then reads each
        /// 4-byte programme entry and asks mpeg2Data for that programme's PMT sections. The graph
        /// feeding mpeg2Data has to be running while this runs, because each PMT is fetched live.
        /// </summary>
        public void ProcessSection(IntPtr pSection, IMpeg2Data mpeg2Data)
        {
            int nStart = 0;
            try
            {
                byte tabBuf;
                ushort tempVal;
                tabBuf = Marshal.ReadByte(pSection, nStart);
                _patSection.m_nTableId = tabBuf;
                nStart = nStart + 1;

                // Big-endian 16-bit field read and swapped to host order; the low 12 bits are
                // section_length.
                tempVal = (ushort)(System.Net.IPAddress.NetworkToHostOrder(Marshal.ReadInt16(pSection, nStart)));
                _patSection.m_nSectionLength = (short)(tempVal & 0xFFF);
                _patSection.m_nReserved1 = (byte)((tempVal & 0x3000) >> 12);
                _patSection.m_nZero = (byte)((tempVal & 0x4000) >> 14);
                _patSection.m_nSectionSyntaxInd = (byte)((tempVal & 0x8000) >> 15);
                nStart = nStart + 2;

                tempVal = (ushort)(System.Net.IPAddress.NetworkToHostOrder(Marshal.ReadInt16(pSection, nStart)));
                _patSection.m_nTransportStreamId = (short)tempVal;
                nStart = nStart + 2;

                tabBuf = Marshal.ReadByte(pSection, nStart);
                _patSection.m_nCurrentNextInd = (byte)((tabBuf & 0x1));
                _patSection.m_nVersionNumber = (byte)((tabBuf & 0x3E) >> 1);
                _patSection.m_nReserved2 = (byte)((tabBuf & 0xC0));
                nStart = nStart + 1;

                tabBuf = Marshal.ReadByte(pSection, nStart);
                _patSection.m_nSectionNumber = tabBuf;
                nStart = nStart + 1;

                tabBuf = Marshal.ReadByte(pSection, nStart);
                _patSection.m_nLastSectionNumber = tabBuf;
                nStart = nStart + 1;

                // section_length covers 5 header bytes, 4n entry bytes and a 4-byte CRC, so it
                // equals 4n + 9; subtracting nStart (8) leaves 4n + 1, and integer division gives
                // n. Example: section_length 17 gives 9 / 4 = 2 programmes.
                _nPMTCount = ((_patSection.m_nSectionLength - (nStart))) / 4;
                // The array and the count are set together; the catch below relies on the slots
                // still being null for programmes not yet reached.
                _arrPMTStreamInfo = new EvmefenPMTStreamInfo[_nPMTCount];

                // Each entry is program_number followed by a 13-bit PID, both assembled big-endian
                // from two bytes.
                for (int i = 0; (i < _nPMTCount); i++)
                {
                    _arrPMTStreamInfo[i] = new EvmefenPMTStreamInfo();

                    tabBuf = Marshal.ReadByte(pSection, nStart);
                    tempVal = (ushort)(tabBuf << 8);
                    nStart = nStart + 1;
                    tabBuf = Marshal.ReadByte(pSection, nStart);
                    tempVal = (ushort)(tempVal | tabBuf);
                    _arrPMTStreamInfo[i].SetProgramNumber((short)tempVal);
                    nStart = nStart + 1;

                    tabBuf = Marshal.ReadByte(pSection, nStart);
                    tempVal = (ushort)(tabBuf << 8);
                    nStart = nStart + 1;
                    tabBuf = Marshal.ReadByte(pSection, nStart);
                    tempVal = (ushort)(tempVal | tabBuf);
                    // Drops the 3 reserved bits, leaving the PMT PID.
                    tempVal = (ushort)(tempVal & 0x1FFF);
                    nStart = nStart + 1;
                    _arrPMTStreamInfo[i].SetProgramId((short)tempVal);
                    

					// The PMT for this programme is requested by its PID and table id 0x02, the
					// MPEG-2 PMT table id.
					short pid = (short)tempVal;
					byte tid = 0x02; // PMT table id
					ISectionList list = null;
					MPEG2Filter f = null;
					// Waits up to 500 milliseconds; if no table arrives, list stays null and the
					// PMT object keeps only its programme number and PID.
					mpeg2Data.GetTable(pid, tid, f, 500, out list);
                    if (list != null)
                    {
						short count;
						list.GetNumberOfSections(out count);
						
						IntPtr section = IntPtr.Zero;
						// Every section returned is parsed into the same PMT object, so when there
						// are several, the last valid one sets the stream list.
						for (short j = 0; j < count; j++)
						{
							int size;
							// Size 12 covers the fixed PMT header that ProcessSection reads before
							// its bounds logic, and section_length + 3 <= size keeps the section
							// end it computes inside the returned buffer; the checks
							// short-circuit, so the length field is read only once size is known
							// to be large enough.
							if (list.GetSectionData(j, out size, out section) == 0
							    && section != IntPtr.Zero
							    && size >= 12
							    && (((ushort)System.Net.IPAddress.NetworkToHostOrder(Marshal.ReadInt16(section, 1))) & 0xFFF) + 3 <= size)
							{
							    _arrPMTStreamInfo[i].ProcessSection(section);
							}
						}
					}
                }
            }
            catch (Exception)
            {
                // Counts only the programmes made before the error, so no loop meets an empty slot.
                int nFilled = (_arrPMTStreamInfo == null) ? -1 : Array.IndexOf(_arrPMTStreamInfo, null);
                // IndexOf returns -1 when every slot was filled or when the array was never
                // allocated, and in those cases the count is left as it was.
                if (nFilled >= 0)
                    _nPMTCount = nFilled;
            }
        }

        /// <summary>
        /// The PAT getters return fields stored by ProcessSection.
        /// </summary>
        public short GetPATSectionLength()
        {
            return _patSection.m_nSectionLength;
        }
        public short GetPATSectionSyntaxInd()
        {
            return _patSection.m_nSectionSyntaxInd;
        }
        public short GetPATSectionTransportStreamId()
        {
            return _patSection.m_nTransportStreamId;
        }
        public byte GetPATSectionCurrentNextInd()
        {
            return _patSection.m_nCurrentNextInd;
        }
        public byte GetPATSectionNumber()
        {
            return _patSection.m_nSectionNumber;
        }
        public byte GetPATLastSectionNumber()
        {
            return _patSection.m_nLastSectionNumber;
        }
        public short GetPATSectionProgramNumber()
        {
            return _patSection.m_nProgramNumber;
        }
        public short GetPATSectionProgramId()
        {
            return _patSection.m_nProgramId;
        }

        /// <summary>
        /// Equal when the transport stream id and the PMT count match and each PMT, position by
        /// position, passes EvmefenPMTStreamInfo.Compare.
        /// </summary>
        public bool Compare(ref EvmefenPATStreamInfo patStreamInfo)
        {
            bool bRetValue = (GetPATSectionTransportStreamId() == patStreamInfo.GetPATSectionTransportStreamId())
                && (_nPMTCount == patStreamInfo._nPMTCount);

            if (bRetValue)
            {
                // Stops at the first PMT that differs.
                for (int i = 0; i < _nPMTCount; i++)
                {
                    bRetValue = _arrPMTStreamInfo[i].Compare(ref patStreamInfo._arrPMTStreamInfo[i]);
                    if (!bRetValue)
                    {
                        break;
                    }
                }
            }
            return bRetValue;
        }

        /// <summary>
        /// Looks only at programmes whose PMT PID equals nPSID; since PIDs may repeat, any matching
        /// programme with video is enough.
        /// </summary>
        public bool IsVideoPresentInStream(short nPSID)
        {
            for (int i = 0; i < GetPMTCount(); i++)
            {
                if (_arrPMTStreamInfo[i].GetProgramId() == nPSID)
                {
                    if (_arrPMTStreamInfo[i].IsVideoPresentInStream())
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Checks every programme regardless of PID.
        /// </summary>
        public bool IsVideoPresentInStream()
        {
            for (int i = 0; i < GetPMTCount(); i++)
            {
                if (_arrPMTStreamInfo[i].IsVideoPresentInStream())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Checks every programme regardless of PID.
        /// </summary>
        public bool IsAudioPresentInStream()
        {
            for (int i = 0; i < GetPMTCount(); i++)
            {
                if (_arrPMTStreamInfo[i].IsAudioPresentInStream())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Same PID filter as the video query, using the audio type test.
        /// </summary>
        public bool IsAudioPresentInStream(short nPSID)
        {
            for (int i = 0; i < GetPMTCount(); i++)
            {
                if (_arrPMTStreamInfo[i].GetProgramId() == nPSID)
                {
                    if (_arrPMTStreamInfo[i].IsAudioPresentInStream())
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }

    /// <summary>
    /// A DirectShow capture device that, when constructed, probes its filter for an MPEG-2
    /// transport stream output and, if one connects, reads the PAT and PMTs into
    /// _evmefenMpeg2TransportStreamInfo.
    /// </summary>
    public class DsCaptureDevice : DsDevice
    {
        /// <summary>
        /// Set only when the capture output accepts a direct MPEG-2 transport stream connection to
        /// the demultiplexer during the probe; otherwise it stays false.
        /// </summary>
        private bool m_bDVBASIDevice;
        /// <summary>
        /// Stored and returned through the getter and setter only; nothing else in this class uses
        /// it.
        /// </summary>
        private AnalogVideoStandard _avs;
        /// <summary>
        /// Filled by the constructor's probe; the reference is public, so callers see and can
        /// replace the same instance.
        /// </summary>
        public EvmefenMpeg2TransportStreamInfo _evmefenMpeg2TransportStreamInfo = new EvmefenMpeg2TransportStreamInfo();

        ~DsCaptureDevice()
        {
            _evmefenMpeg2TransportStreamInfo = null;
        }

        public AnalogVideoStandard GetAnalogVideoStandard()
        {
            return _avs;
        }

        public void SetAnalogVideoStandard(AnalogVideoStandard avs)
        {
            _avs = avs;
        }

        /// <summary>
        /// Any exception from binding or probing is swallowed, so the constructor itself throws
        /// only from the base constructor or the field initializer.
        /// </summary>
        public DsCaptureDevice(IMoniker Mon)
            : base(Mon)
        {
            object source = null;
            try
            {
                // Binds the moniker to its IBaseFilter; the bound object is released in finally
                // and is not passed to the probe, which gets its filter through BaseFilter.
                Guid filter = typeof(IBaseFilter).GUID;
                Mon.BindToObject(null, null, ref filter, out source);
                // Runs the full graph probe and table read, so constructing a device can take
                // several 500-millisecond table waits.
                GetMpeg2TransportStreamInfo(ref _evmefenMpeg2TransportStreamInfo);
            }
            catch (Exception)
            {
            }
            finally
            {
                if (source != null)
                {
                    Marshal.ReleaseComObject(source);
                    source = null;
                }
            }
        }

        /// <summary>
        /// Builds a short-lived filter graph with the capture filter, the MPEG-2 demultiplexer and
        /// the MPEG-2 sections and tables filter, runs it long enough to read the PAT, then removes
        /// the filters and releases the graph. All failures end in a quiet return.
        /// </summary>
        public void GetMpeg2TransportStreamInfo(ref EvmefenMpeg2TransportStreamInfo evmefenMpeg2TransportStreamInfo)
        {
            IEnumPins pEnum = null;
            IPin[] pins = new IPin[1];
            int hr = 0;
            try
            {
                // Each access to BaseFilter calls DsCaptureDev.GetIBaseFilter again.
                IBaseFilter capFilter = this.BaseFilter;
                hr = capFilter.EnumPins(out pEnum);
                // The loop ends when Next stops returning 0 at the end of the pins, or at the
                // break after the first output pin is probed.
                while (hr == 0)
                {
                    int fetched;
                    hr = pEnum.Next(1, pins, out fetched);
                    if (hr != 0) break;
                    if (pins[0] != null)
                    {
                        PinInfo pInfo;
                        pins[0].QueryPinInfo(out pInfo);
                        // Only the direction of this pin is used, so it is released at once; the
                        // probe below finds its own output pin on the capture filter.
                        Marshal.ReleaseComObject(pins[0]);
                        pins[0] = null;
                        if (pInfo.dir == PinDirection.Output)
                        {
                            IFilterGraph2 FilterGraph = null;
                            IMediaControl pControl = null;
                            ICaptureGraphBuilder2 captureGraphBuilder = null;
                            IBaseFilter capFilt = null;
                            IBaseFilter demuxFilter = null;
                            IBaseFilter psiFilter = null;
                            IMpeg2Demultiplexer demux = null;

                            // A new filter graph is created for each probe and released at the end
                            // of it.
                            FilterGraph = (IFilterGraph2)Activator.CreateInstance(Type.GetTypeFromCLSID(Clsid.FilterGraph, true));

                            Guid instance = Clsid.CaptureGraphBuilder2;
                            Guid iid = typeof(ICaptureGraphBuilder2).GUID;
                            captureGraphBuilder = (ICaptureGraphBuilder2)DsBugWO.CreateDsInstance(ref instance, ref iid);

                            // Failures while attaching the builder or adding the capture filter
                            // throw and are caught by the outer catch, which returns.
                            hr = captureGraphBuilder.SetFiltergraph((IGraphBuilder)FilterGraph);
                            if (hr < 0)
                                Marshal.ThrowExceptionForHR(hr);

                            capFilt = capFilter;
                            hr = FilterGraph.AddFilter(capFilt, "DVB ASI Capture Device");
                            if (hr < 0)
                                Marshal.ThrowExceptionForHR(hr);

                            // Adds the stock MPEG-2 demultiplexer, whose input is tested for a
                            // transport stream connection.
                            demuxFilter = (IBaseFilter)new MPEG2Demultiplexer();
                            hr = FilterGraph.AddFilter(demuxFilter, "MPEG2 Demultiplexer");

                            IEnumPins PinEnum;
                            // Takes the first output pin of the capture filter; OutputPins[0]
                            // keeps that pin after the break.
                            hr = capFilt.EnumPins(out PinEnum);
                            IPin[] OutputPins = new IPin[1];
                            IPin[] InputPins = new IPin[1];
                            while (hr == 0)
                            {
                                hr = PinEnum.Next(1, OutputPins, out fetched);
                                if (OutputPins[0] != null)
                                {
                                    PinInfo Info;
                                    OutputPins[0].QueryPinInfo(out Info);

                                    if (Info.dir == PinDirection.Output)
                                        break;
                                }
                            }

                            // Takes the first input pin of the demultiplexer.
                            hr = demuxFilter.EnumPins(out PinEnum);
                            while (hr == 0)
                            {
                                hr = PinEnum.Next(1, InputPins, out fetched);
                                if (InputPins[0] != null)
                                {
                                    PinInfo Info;
                                    InputPins[0].QueryPinInfo(out Info);

                                    if (Info.dir == PinDirection.Input)
                                        break;
                                }
                            }

                            // If either pin is missing, hr becomes non-zero and the break leaves
                            // the outer pin loop without making any connection.
                            if (OutputPins[0] == null || InputPins[0] == null)
                            {
                                OutputPins = null;
                                InputPins = null;
                                hr = 1;
                                break;
                            }

                            // Only a stream of major type Stream with subtype MPEG-2 transport is
                            // offered, so a capture output that does not produce a transport
                            // stream fails to connect.
                            AMMediaType mediaType = new AMMediaType();
                            mediaType.majorType = MediaType.Stream;
                            mediaType.subType = MediaSubType.Mpeg2Transport;
                            // ConnectDirect adds no intermediate filters, so success means the
                            // capture pin delivers the transport stream itself.
                            hr = FilterGraph.ConnectDirect(OutputPins[0], InputPins[0], mediaType);
                            mediaType = null;

                            if (hr == 0) // DVB_ASI capture device
                            {
                                m_bDVBASIDevice = true;
                                demux = demuxFilter as IMpeg2Demultiplexer;
                                AMMediaType demuxMediaType = new AMMediaType();
                                demuxMediaType.majorType = MediaType.Mpeg2Sections;
                                demuxMediaType.subType = MediaSubType.Mpeg2Data;
                                // Adds a demultiplexer output carrying MPEG-2 sections; the pin
                                // written here into OutputPins[0] is then replaced by the
                                // enumeration below.
                                hr = demux.CreateOutputPin(demuxMediaType, "PSI Pin", out OutputPins[0]);
                                demuxMediaType = null;

                                // Takes the first output pin of the demultiplexer as the source
                                // for the sections filter.
                                hr = demuxFilter.EnumPins(out PinEnum);
                                while (hr == 0)
                                {
                                    hr = PinEnum.Next(1, OutputPins, out fetched);
                                    if (OutputPins[0] != null)
                                    {
                                        PinInfo Info;
                                        OutputPins[0].QueryPinInfo(out Info);

                                        if (Info.dir == PinDirection.Output)
                                            break;
                                    }
                                }

                                // Instantiate Mpeg2Tables filter
                                psiFilter = (IBaseFilter)new Mpeg2Data();

                                // The sections filter supplies the IMpeg2Data interface used to
                                // request the PAT and PMTs.
                                hr = FilterGraph.AddFilter(psiFilter, "MPEG2 Tables And Sections");
                                hr = psiFilter.EnumPins(out PinEnum);
                                while (hr == 0)
                                {
                                    hr = PinEnum.Next(1, InputPins, out fetched);
                                    if (InputPins[0] != null)
                                    {
                                        PinInfo Info;
                                        InputPins[0].QueryPinInfo(out Info);

                                        if (Info.dir == PinDirection.Input)
                                            break;
                                    }
                                }

                                // Connect is used here so the graph may negotiate the format
                                // between the demultiplexer output and the sections filter.
                                hr = FilterGraph.Connect(OutputPins[0], InputPins[0]);
                                pControl = (IMediaControl)FilterGraph;

                                // The graph has to run so that sections reach the tables filter
                                // before GetTable is called.
                                pControl.Run();

                                IMpeg2Data mpeg2Data = (IMpeg2Data)psiFilter;

                                ISectionList sectionList = null;

                                // PID 0 with table id 0 is the MPEG-2 Program Association Table;
                                // the wait is up to 500 milliseconds.
                                hr = mpeg2Data.GetTable(0x0000, 0x00, null, 500, out sectionList);

                                if (sectionList != null)
                                {
                                    short nSectionCount;

                                    hr = sectionList.GetNumberOfSections(out nSectionCount);

                                    // Sized from the number of PAT sections returned, before any
                                    // section is added.
                                    evmefenMpeg2TransportStreamInfo.SetPATCount(nSectionCount);

                                    IntPtr pSection = IntPtr.Zero;

                                    // Sections whose data cannot be fetched are skipped, but their
                                    // index is still counted.
                                    for (int i = 0; i < nSectionCount; i++)
                                    {
                                        int nSize;

                                        hr = sectionList.GetSectionData((short)i, out nSize, out pSection);
                                        if (hr == 0)
                                        {
                                            // mpeg2Data is passed on so that the PMTs named in
                                            // this PAT can be fetched while the graph is still
                                            // running.
                                            evmefenMpeg2TransportStreamInfo.AddPATSection(i, pSection, ref mpeg2Data);
                                        }
                                    }
                                    sectionList = null;
                                }
                                // Stops the graph only in the branch where it was started.
                                pControl.Stop();
                            }
                            // Removes the filters from the graph before releasing the graph and
                            // each filter.
                            OutputPins = null;
                            InputPins = null;
                            if (psiFilter != null)
                                FilterGraph.RemoveFilter(psiFilter);
                            if (demuxFilter != null)
                                FilterGraph.RemoveFilter(demuxFilter);
                            if (capFilt != null)
                                FilterGraph.RemoveFilter(capFilt);
                            if (FilterGraph != null)
                                Marshal.ReleaseComObject(FilterGraph);
                            FilterGraph = null;
                            if (captureGraphBuilder != null)
                                Marshal.ReleaseComObject(captureGraphBuilder);
                            captureGraphBuilder = null;
                            if (demux != null)
                                Marshal.ReleaseComObject(demux);
                            demux = null;
                            if (psiFilter != null)
                                Marshal.ReleaseComObject(psiFilter);
                            psiFilter = null;
                            if (demuxFilter != null)
                                Marshal.ReleaseComObject(demuxFilter);
                            demuxFilter = null;
                            if (capFilt != null)
                                Marshal.ReleaseComObject(capFilt);
                            capFilt = null;
                            pControl = null;
                            // Ends the pin loop after the first output pin, so a device is probed
                            // only once.
                            break;
                        }
                    }
                }

                // Both the normal and the failing paths return nothing; success is known only
                // through IsDVBASIDevice and the filled info object.
                return;
            }
            catch (Exception)
            {
                return;
            }

            finally
            {
                // Releases the pin enumerator on every path.
                if (pEnum != null)
                    Marshal.ReleaseComObject(pEnum);
                pins = null;
                pEnum = null;
            }
        }

        /// <summary>
        /// Reflects the result of the constructor's probe.
        /// </summary>
        public bool IsDVBASIDevice()
        {
            return m_bDVBASIDevice;
        }

        /// <summary>
        /// Gets the filter from the moniker kept by the base class on each access.
        /// </summary>
        public IBaseFilter BaseFilter
        {
            get
            {
                return DsCaptureDev.GetIBaseFilter(base.Mon);
            }
        }

        /// <summary>
        /// Retrieves an array of devices of the specified category.
        /// </summary>
        /// <param name="FilterCategory">Guid of the category.</param>
        /// <returns>An array of filters in the specified category.</returns>
        public DsCaptureDevice[] GetDevicesOfCat(Guid FilterCategory)
        {
            // Holds the finished devices; an empty array is returned when the category has none.
            DsCaptureDevice[] objs;

            ArrayList list = new ArrayList();

            // Get the enumerator for the category
            IEnumMoniker enumMon;
            // CreateClassEnumerator returns S_FALSE (1) when the category has no devices; negative
            // results throw on the next line.
            int hr = ((ICreateDevEnum)new CreateDevEnum()).CreateClassEnumerator(FilterCategory, out enumMon, CDef.None);
            DsError.ThrowExceptionForHR(hr, "");

            // On S_FALSE the enumerator is not used at all.
            if (hr != 1)
            {
                try
                {
                    try
                    {
                        IMoniker[] mons = new IMoniker[1];
                        // Each moniker fetched is handed to a new device, whose base then exposes
                        // it as Mon.
                        while (enumMon.Next(1, mons, IntPtr.Zero) == 0)
                        {
                            try
                            {
                                // Each construction runs the full transport stream probe for that
                                // device.
                                list.Add(new DsCaptureDevice(mons[0]));
                            }
                            catch
                            {
                                // If construction throws, the moniker is released here and the
                                // error goes up to the outer catch.
                                Marshal.ReleaseComObject(mons[0]);
                                throw;
                            }
                        }
                    }
                    finally
                    {
                        // The enumerator is released whether enumeration finished or threw.
                        Marshal.ReleaseComObject(enumMon);
                    }

                    // Copies the ArrayList into a typed array of the same length.
                    objs = new DsCaptureDevice[list.Count];
                    list.CopyTo(objs);
                }
                catch
                {
                    // Disposes every device already created, then rethrows, so the caller gets the
                    // exception and no array.
                    foreach (object o in list)
                    {
                        ((DsCaptureDevice)o).Dispose();
                    }
                    throw;
                }
            }
            else
            {
                // Used when the category reported no devices.
                objs = new DsCaptureDevice[0];
            }

            return objs;
        }
    }
}
