/*
 * Mutable holder for a line's start and end integer coordinates, all zero until set.
 */
using DirectX.Capture;

namespace DirectX.Capture
{
    public class LineToDraw
    {
        public int StartX = 0;
        public int StartY = 0;
        public int EndX = 0;
        public int EndY = 0;
    }
}
