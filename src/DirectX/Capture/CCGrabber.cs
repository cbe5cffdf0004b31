/*
 * Copies two-byte closed-caption samples from a DirectShow caption pin and keeps a decoded text
 * image of the caption screen. The constructor places a sample grabber, followed by a null
 * renderer, after the given pin. Each sample's byte pair is queued from the grabber callback.
 * Start runs a task that feeds the queue to BytePairDecoder, whose character and command events
 * edit two 15x32 grids: slot 0 is shown and slot 1 is composed off-screen. GetScreenBuffer renders
 * slot 0 as text, and Stop ends the queue so the task can finish.
 */
using DirectShowLib;
using Osprey.Captions.CEA608;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace DirectX.Capture
{
    /// <summary>
    /// Implements only the sample callback of ISampleGrabberCB; BufferCB does nothing.
    /// </summary>
    internal class CCGrabber : ISampleGrabberCB, IDisposable
    {
        private ISampleGrabber _sampleGrabber = null;
        private IBaseFilter _grabberNullRenderer = null;
        private BytePairDecoder _bytePairDecoder;
        /// <summary>
        /// Counts pairs the decoder rejects plus exceptions in either the grabber callback or the
        /// consumer task, so it is always changed through Interlocked.
        /// </summary>
        private long _errorCount = 0;

        /// <summary>
        /// Both counters go up on every character and command event, on any channel, before any
        /// check, and drop to 0 when a carriage return or end-of-caption is acted on. A value of 1
        /// at the check means the previous event was that same acted-on command, so a command sent
        /// twice in a row takes effect once. They start at 1 so that the first such command, which
        /// sees 2, is honoured.
        /// </summary>
        private int NonCRCount = 1;
        private int NonEOCCount = 1;
        /// <summary>
        /// Height of the roll-up window, from 2 to 4 rows, set by the EnableRollUp commands and
        /// used only by carriage return.
        /// </summary>
        private int RollUp = 2;

        public struct CharacterBuffer
        {
            public char Character;
        }

        /// <summary>
        /// Index 0 is the displayed grid and index 1 the non-displayed one; each is 15 rows of 32
        /// cells. End-of-caption exchanges the two by reference.
        /// </summary>
        private CharacterBuffer[][][] _screenBuffer = new CharacterBuffer[2][][];

        /// <summary>
        /// For each grid, {last written row, column after the last written character}; it is
        /// exchanged together with its grid.
        /// </summary>
        private int[][] _pos = new int[2][];

        /// <summary>
        /// Unbounded queue: SampleCB adds pairs, and the task from Start takes them.
        /// </summary>
        private BlockingCollection<byte[]> cc = new BlockingCollection<byte[]>();

        public CCGrabber(IFilterGraph2 graph, IPin ccPin)
        {
            _sampleGrabber = (new SampleGrabber() as ISampleGrabber);
            // The second argument 0 selects SampleCB, so the graph hands over the whole
            // IMediaSample rather than calling BufferCB.
            DsError.ThrowExceptionForHR(_sampleGrabber.SetCallback(this, 0), "");
            DsError.ThrowExceptionForHR(graph.AddFilter(_sampleGrabber as IBaseFilter, "CC Grabber"), "");

            var grabberInput = DsFindPin.ByDirection(_sampleGrabber as IBaseFilter, PinDirection.Input, 0);
            DsError.ThrowExceptionForHR(graph.Connect(ccPin, grabberInput), "");

            var grabberOutput = DsFindPin.ByDirection(_sampleGrabber as IBaseFilter, PinDirection.Output, 0);
            // The null renderer gives the grabber output a destination so samples flow through it;
            // the data is discarded once the callback has copied it.
            _grabberNullRenderer = new NullRenderer() as IBaseFilter;
            graph.AddFilter(_grabberNullRenderer, "Grabber Null Renderer");
            var grabberNullRendererInput = DsFindPin.ByDirection(_grabberNullRenderer, PinDirection.Input, 0);
            graph.Connect(grabberOutput, grabberNullRendererInput);
            // Only the pin references are released here; the two filters stay in the graph, and
            // the fields keep their references.
            Marshal.ReleaseComObject(grabberInput);
            Marshal.ReleaseComObject(grabberOutput);
            Marshal.ReleaseComObject(grabberNullRendererInput);

            _pos[0] = new int[2];
            _pos[1] = new int[2];
            _screenBuffer[0] = new CharacterBuffer[15][];
            _screenBuffer[1] = new CharacterBuffer[15][];

            // Cells are filled with spaces rather than left as '\0', because the erase commands
            // and GetScreenBuffer treat ' ' as blank.
            for (int i = 0; i < 15; i++)
            {
                _screenBuffer[0][i] = new CharacterBuffer[32];
                _screenBuffer[1][i] = new CharacterBuffer[32];

                for (int j = 0; j < 32; j++)
                {
                    _screenBuffer[0][i][j] = _screenBuffer[1][i][j] = new CharacterBuffer { Character = ' ' };
                }
            }

            _bytePairDecoder = new BytePairDecoder();
            _bytePairDecoder.Character += _bytePairDecoder_Character;
            _bytePairDecoder.Command += _bytePairDecoder_Command;
        }


        /// <summary>
        /// Only CC1 commands change the grids, but commands on every channel still bump the
        /// duplicate counters.
        /// </summary>
        void _bytePairDecoder_Command(object sender, Line21CommandEventArgs e)
        {
            ++NonCRCount;
            ++NonEOCCount;
            if (e.Channel == Line21Channel.CC1)
            {
                switch (e.Command)
                {
                    case Line21Command.EnableRollUp2Lines:
                        RollUp = 2;
                        break;
                    case Line21Command.EnableRollUp3Lines:
                        RollUp = 3;
                        break;
                    case Line21Command.EnableRollUp4Lines:
                        RollUp = 4;
                        break;
                    case Line21Command.PerformCarriageReturn:
                        {

                            if (this.NonCRCount != 1)
                            {
                                // Scrolling is anchored at the last row written to the displayed
                                // grid; the cursor itself is left unchanged.
                                int row = this._pos[0][0];

                                // The swaps below run from the top of the window down, bubbling
                                // its top row to the bottom. With RollUp 3 and rows 8,9,10 holding
                                // A,B,C, they end as B,C,A, and row 10 (A) is then blanked.
                                // Clamping raises row so no index drops below 0; a raised row
                                // stays raised, so with RollUp 4 and row 0, rows 0–3 rotate and
                                // row 3 is blanked.
                                if (RollUp == 4)
                                {
                                    if (row < 3)
                                        row = 3;

                                    // swap this._screenBuffer[0][row - 3]  with  this._screenBuffer[0][row - 2]
                                    var __temp = this._screenBuffer[0][row - 3];
                                    this._screenBuffer[0][row - 3] = this._screenBuffer[0][row - 2];
                                    this._screenBuffer[0][row - 2] = __temp;
                                }

                                if (RollUp >= 3)
                                {
                                    if (row < 2)
                                        row = 2;

                                    // swap this._screenBuffer[0][row - 2]  with  this._screenBuffer[0][row - 1]
                                    var __temp = this._screenBuffer[0][row - 2];
                                    this._screenBuffer[0][row - 2] = this._screenBuffer[0][row - 1];
                                    this._screenBuffer[0][row - 1] = __temp;
                                }

                                if (RollUp >= 2)
                                {
                                    if (row < 1)
                                        row = 1;

                                    // swap this._screenBuffer[0][row - 1]  with  this._screenBuffer[0][row]

                                    var __temp = this._screenBuffer[0][row - 1];
                                    this._screenBuffer[0][row - 1] = this._screenBuffer[0][row];
                                    this._screenBuffer[0][row] = __temp;
                                }

                                // Blanks the recycled top line, now in the bottom position, so new
                                // roll-up text starts on an empty row.
                                for (int i = 0; i < 32; i++)
                                {
                                    this._screenBuffer[0][row][i] = new CharacterBuffer() { Character = ' ' };
                                }
                                this.NonCRCount = 0;
                            }
                        }
                        break;
                    case Line21Command.EndOfCaption:
                        {
                            // Pop-on text composed in slot 1 becomes visible at once, and the
                            // previously shown grid becomes the off-screen buffer with its old
                            // text kept until EraseNonDisplayedMemory.
                            if (NonEOCCount != 1)
                            {
                                int[] pos = this._pos[0];
                                this._pos[0] = this._pos[1];
                                this._pos[1] = pos;
                                var CCBuffer = this._screenBuffer[0];
                                this._screenBuffer[0] = this._screenBuffer[1];
                                this._screenBuffer[1] = CCBuffer;

                                NonEOCCount = 0;
                            }
                            break;
                        }
                    case Line21Command.EraseDisplayedMemory:
                        {
                            // Only non-blank cells are rewritten, but the result equals blanking
                            // every cell of the displayed grid.
                            for (int row = 0; row < 15; row++)
                            {
                                for (int col = 0; col < 32; col++)
                                {
                                    if (this._screenBuffer[0][row][col].Character != ' ')
                                    {
                                        this._screenBuffer[0][row][col] = new CharacterBuffer() { Character = ' ' };
                                    }
                                }
                            }
                        }
                        break;

                    case Line21Command.EraseNonDisplayedMemory:
                        {
                            for (int row = 0; row < 15; row++)
                            {
                                for (int col = 0; col < 32; col++)
                                {
                                    if (this._screenBuffer[1][row][col].Character != ' ')
                                    {
                                        this._screenBuffer[1][row][col] = new CharacterBuffer() { Character = ' ' };
                                    }
                                }
                            }
                        }
                        break;
                    default:
                        break;
                }
            }
        }




        /// <summary>
        /// Pop-on characters go to the off-screen grid, and characters in any other mode are
        /// written straight to the displayed grid. Row must be 0–14 and column 0–31, or the
        /// indexing throws.
        /// </summary>
        void _bytePairDecoder_Character(object sender, Line21CharacterEventArgs e)
        {
            ++NonCRCount;
            ++NonEOCCount;
            CharacterBuffer characterBuffer = new CharacterBuffer() { Character = e.Character };

            if (e.Channel == Line21Channel.CC1)
            {
                int row = e.Row;
                int col = e.Column;
                if (e.CCMode == Line21CCMode.PopOn)
                {
                    this._pos[1][0] = row;
                    this._screenBuffer[1][row][col] = characterBuffer;
                    this._pos[1][1] = col + 1;
                }
                else
                {
                    this._pos[0][0] = row;
                    this._screenBuffer[0][row][col] = characterBuffer;
                    this._pos[0][1] = col + 1;
                }
            }
        }

        /// <summary>
        /// GetConsumingEnumerable blocks while the queue is empty and ends only after Stop has been
        /// called and every queued pair has been decoded. A failed pair is counted and the loop
        /// continues.
        /// </summary>
        public void Start()
        {
            Task.Factory.StartNew(() =>
            {
                foreach (var ccdata in cc.GetConsumingEnumerable())
                {
                    try
                    {
                        // Every pair is decoded as field 1.
                        if (!_bytePairDecoder.Decode(VideoField.Field1, ccdata))
                        {
                            System.Threading.Interlocked.Increment(ref _errorCount);
                        }
                    }
                    catch (Exception e)
                    {
                        for (Exception ie = e; ie.InnerException != null; ie = ie.InnerException) { }
                        System.Threading.Interlocked.Increment(ref _errorCount);
                    }
                }
            });
        }

        public void Stop()
        {
            // Pairs that arrive after this make Add throw; SampleCB catches that and counts it as
            // an error.
            cc.CompleteAdding();
        }

        /// <summary>
        /// Runs on the graph's streaming thread for each sample and returns 0 whether or not the
        /// sample was used.
        /// </summary>
        int ISampleGrabberCB.SampleCB(double SampleTime, IMediaSample pSample)
        {
            try
            {
                // check for discontinuity in case a drop occurs
                pSample.IsDiscontinuity();

                // get the caption byte pair
                int cbBytes = pSample.GetActualDataLength();
                // Samples of any length other than 2 are ignored without counting an error.
                if (cbBytes == 2)
                {
                    IntPtr pBuffer;
                    pSample.GetPointer(out pBuffer);
                    // The two bytes are copied out because the buffer belongs to the sample, which
                    // is released below.
                    byte[] data = new byte[] {
                        Marshal.ReadByte(pBuffer, 0),
                        Marshal.ReadByte(pBuffer, 1)
                        };

                    cc.Add(data);
                }
            }
            catch (Exception e)
            {
                for (Exception ie = e; ie.InnerException != null; ie = ie.InnerException) { }
                System.Threading.Interlocked.Increment(ref _errorCount);
            }

            Marshal.ReleaseComObject(pSample);

            return 0;
        }

        /// <summary>
        /// Renders each displayed row as a 32-character string, drops rows that are all blank, and
        /// joins the rest with "\n". Trailing spaces are kept, and an empty display gives an empty
        /// string.
        /// </summary>
        public void GetScreenBuffer(ref string buf)
        {
            string[] lines = _screenBuffer[0].Select(line => new string(
                line.Select(character => character.Character).ToArray())
            ).ToArray();

            buf = string.Join("\n", lines.Where(line => !String.IsNullOrWhiteSpace(line)).ToArray());
        }

        int ISampleGrabberCB.BufferCB(double SampleTime, IntPtr pBuffer, int BufferLen)
        {
            return 0;
        }

        public void Dispose()
        {
        }
    }
}
