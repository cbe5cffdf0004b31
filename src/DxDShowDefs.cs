/*
 * Interop layouts for the MPEG-2 video format block and for MPEG-2 transport stream program tables
 * (PAT and PMT), with enums for MPEG-2 profile, level and elementary stream type. Every struct
 * uses Pack = 1, so fields follow each other with no padding.
 */
using System;
using System.Runtime.InteropServices;
using DirectShowLib;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct Mpeg2VideoInfo
{
    /// <summary>
    /// Fixed header of the MPEG2VIDEOINFO format. dwSequenceHeader is the first 4 bytes of a
    /// sequence header that is cbSequenceHeader bytes long, and the rest follows in the same format
    /// block.
    /// </summary>
    public VideoInfoHeader2 hdr;
    public Int32 dwStartTimeCode;
    public Int32 cbSequenceHeader;
    public Int32 dwProfile;
    public Int32 dwLevel;
    public Int32 dwFlags;
    public Int32 dwSequenceHeader;
} ;

/// <summary>
/// Numbered to match the values carried in Mpeg2VideoInfo.dwProfile.
/// </summary>
public enum AM_MPEG2Profile
{
    AM_MPEG2Profile_Simple = 1,
    AM_MPEG2Profile_Main = 2,
    AM_MPEG2Profile_SNRScalable = 3,
    AM_MPEG2Profile_SpatiallyScalable = 4,
    AM_MPEG2Profile_High = 5,
}

/// <summary>
/// Numbered to match the values carried in Mpeg2VideoInfo.dwLevel.
/// </summary>
public enum AM_MPEG2Level
{
    AM_MPEG2Level_Low = 1,
    AM_MPEG2Level_Main = 2,
    AM_MPEG2Level_High1440 = 3,
    AM_MPEG2Level_High = 4,
}

/// <summary>
/// With Pack = 1 this struct is 9 bytes: one byte followed by four shorts.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct ES_Descriptor
{
    public byte m_nStreamType;
    public short m_nElementaryPID;
    public short m_nReserved;
    public short m_nESInfoLength;
    public short m_nReserved2;
} ;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct PAT_PID_Layout
{
    public short m_nProgramNumber;
    public short m_nProgramId;
};

/// <summary>
/// Holds one byte or short per syntax element, including the single-bit ones, so it stores parsed
/// values rather than the section's bytes as sent.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct PAT_Section
{
    public byte m_nTableId;
    public short m_nSectionLength;
    public byte m_nReserved1;
    public byte m_nZero;
    public byte m_nSectionSyntaxInd;
    public short m_nTransportStreamId;
    public byte m_nCurrentNextInd;
    public byte m_nVersionNumber;
    public byte m_nReserved2;
    public byte m_nSectionNumber;
    public byte m_nLastSectionNumber;
    public short m_nProgramNumber;
    public short m_nProgramId;
    public short m_nReserved3;
    public int m_nCRC32;
};

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct PCR_Descriptor
{
    public short m_nPCR_PID;
    public short m_nReserved3;
    public short m_nProgramInfoLength;
    public short m_nReserved4;
};

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct PMT_Section
{
    public byte m_nTableId;
    public short m_nSectionLength;
    public byte m_nReserved1;
    public byte m_nZero;
    public byte m_nSectionSyntaxInd;
    public short m_nProgramNumber;
    public byte m_nCurrentNextInd;
    public byte m_nVersionNumber;
    public byte m_nReserved2;
    public byte m_nSectionNumber;
    public byte m_nLastSectionNumber;
    public PCR_Descriptor m_PCRDescriptor;
    public ES_Descriptor[] m_ESDescriptor;
    public int m_nCRC32;
} ;

/// <summary>
/// Values are the stream_type codes found in PMT elementary stream entries; 0x81 is the ATSC AC-3
/// code.
/// </summary>
public enum ElementaryStreamTypes
{
    eMpeg1Video = 0x01,
    eMpeg2Video = 0x02,
    eMpeg1Audio = 0x03,
    eMpeg2Audio = 0x04,
    eMpeg2PrivateTableSections = 0x05,
    eMpeg2PESPrivateData = 0x06,
    eMpeg2MHEGPackets = 0x07,
    eMpeg2AnnexADsmCC = 0x08,
    eH_222_1 = 0x09,
    e13818_6TypeA = 0x0A,
    e13818_6TypeB = 0x0B,
    e13818_6TypeC = 0x0C,
    e13818_6TypeD = 0x0D,
    e13818_1Mpeg2Auxiliary = 0x0E,
    e13818_7AudioADTSSyntax = 0x0F,
    e14496_2MPEG4Visual = 0x10,
    e14496_3AudioLATM = 0x11,
    e14496_SLPacketsInPES = 0x12,
    e14496SLPacketsIn14496 = 0x13,
    e138186SDP = 0x14,
    eMetaDataInPES = 0x15,
    eMetaDataInMetaDataSection = 0x16,
    eH264Video = 0x1B,
    eATSCAC3Audio = 0x81
};
