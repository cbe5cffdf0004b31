/*
 * Keeps the parsed PAT sections of an MPEG-2 transport stream, along with a device name, and
 * answers whether video or audio is present. Callers first call SetPATCount to allocate the slots
 * and then fill each slot through AddPATSection, which parses a raw section with the given
 * IMpeg2Data. Copy and Compare walk the slots by index. The presence queries either pick a section
 * by transport stream id or scan all sections.
 */
using System;

namespace DirectX.Capture
{
    public class EvmefenMpeg2TransportStreamInfo 
    {
        public EvmefenMpeg2TransportStreamInfo() 
        {
            _nPATCount = 0;
        }
        
        ~EvmefenMpeg2TransportStreamInfo() 
        {
            // The finalizer only drops references to the sections and resets the count.
            Dispose();
        }

        public void Dispose() 
        {
            for (int m = 0; m < _nPATCount; m++)
            {
                _arrPATSections[m] = null;
            }
            _arrPATSections = null;
            _nPATCount = 0;
        }

        
        public void Copy(ref EvmefenMpeg2TransportStreamInfo evmefenMpeg2TransportStreamInfo) 
        {
            // The device name is not copied, so it keeps this instance's value.
            Dispose();
            SetPATCount(evmefenMpeg2TransportStreamInfo.GetPATCount());
            for(int m = 0; m < _nPATCount; m++)
            {
                _arrPATSections[m] = new EvmefenPATStreamInfo();
                // Each slot gets a fresh instance filled from the source slot, so every source
                // slot must already be filled.
                _arrPATSections[m].Copy(ref evmefenMpeg2TransportStreamInfo._arrPATSections[m]);
            }
        }

        
        public int GetPATCount() 
        { 
            return _nPATCount; 
        }
        
    
        public void SetPATCount(int nCount) 
        { 
            _nPATCount = nCount;
            // Replacing the array discards any earlier sections. The new slots stay null until
            // AddPATSection fills them, and GetPATStreamInfo returns null for an unfilled slot.
            _arrPATSections = new EvmefenPATStreamInfo[nCount];
        }

        public void AddPATSection(int nIndex, IntPtr pSection, ref DirectShowLib.IMpeg2Data mpeg2Data)
        {
            // nIndex must lie between zero and the count minus one, or the array access throws.
            _arrPATSections[nIndex] = new EvmefenPATStreamInfo();
            _arrPATSections[nIndex].ProcessSection(pSection, mpeg2Data);
        }

        public EvmefenPATStreamInfo GetPATStreamInfo(int nIndex)
        {
            // Only the upper bound is checked, so a negative index still throws.
            if (nIndex >= _nPATCount)
                return null;
            return _arrPATSections[nIndex];
        }

        public String GetDeviceName() 
        { 
            return _strDeviceName; 
        }
        
    
        public void SetDeviceName(String strDeviceName) 
        { 
            _strDeviceName = strDeviceName; 
        }

        
        public bool Compare(ref EvmefenMpeg2TransportStreamInfo tsStreamInfo) 
        {
            // The device name is ignored. Sections are matched position by position, so the same
            // sections in a different order compare as unequal.
            if (_nPATCount != tsStreamInfo._nPATCount)
                return false;

            bool bEqual = true;
            for(int m = 0; m < _nPATCount; m++)
            {
                bEqual = _arrPATSections[m].Compare(ref tsStreamInfo._arrPATSections[m]);
                if (!bEqual)
                    break;
            }
            return bEqual;
        }

        public bool IsVideoPresentInStream(Int16 nTSID)
        {
            for (int m = 0; m < _nPATCount; m++)
            {
                // The first section whose transport stream id matches decides the result, and any
                // later match is ignored. If no id matches, the method returns false.
                if (_arrPATSections[m].GetPATSectionTransportStreamId() == nTSID)
                    return _arrPATSections[m].IsVideoPresentInStream();
            }
            return false;
        }

        public bool IsVideoPresentInStream(Int16 nTSID, Int16 nPSID)
        {
            for (int m = 0; m < _nPATCount; m++)
            {
                if (_arrPATSections[m].GetPATSectionTransportStreamId() == nTSID)
                    return _arrPATSections[m].IsVideoPresentInStream(nPSID);
            }
            return false;
        }

        public bool IsVideoPresentInStream()
        {
            for (int m = 0; m < _nPATCount; m++)
            {
                // Returns true as soon as any section reports video, and false when the count is
                // zero.
                if (_arrPATSections[m].IsVideoPresentInStream())
                    return true;
            }
            return false;
        }

        public bool IsAudioPresentInStream(Int16 nTSID, Int16 nPSID)
        {
            for (int m = 0; m < _nPATCount; m++)
            {
                if (_arrPATSections[m].GetPATSectionTransportStreamId() == nTSID)
                    return _arrPATSections[m].IsAudioPresentInStream(nPSID);
            }
            return false;
        }

        public bool IsAudioPresentInStream(Int16 nTSID)
        {
            for (int m = 0; m < _nPATCount; m++)
            {
                // Works the same way as the video lookup by id: the first matching section
                // answers.
                if (_arrPATSections[m].GetPATSectionTransportStreamId() == nTSID)
                    return _arrPATSections[m].IsAudioPresentInStream();
            }
            return false;
        
        }

        public bool IsAudioPresentInStream()
        {
            for (int m = 0; m < _nPATCount; m++)
            {
                if (_arrPATSections[m].IsAudioPresentInStream())
                    return true;
            }
            return false;
        }

        private EvmefenPATStreamInfo[] _arrPATSections;
        private int _nPATCount;
        private String _strDeviceName;
    }
}
