using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Knock.Tools
{
    /// <summary>
    ///   search a given stream for specified terms
    /// </summary>
    public class StreamSearch
    {

        private Stream _stream;
        private string[] _patterns;
        private Int32 _bufferSize;
        private Int32 _trailLeadAdd;
        private Int64 bufferPosition;
        // to address double counting on the seam during indexof, one per pattern
        private Int64[] lastCountPosition;

        /// <summary>
        /// bufferSize is the first chunk read. trailLeadAdd is how many characters each later move
        /// drops from the front and reads onto the end.
        /// </summary>
        public StreamSearch(Stream stream, string[] patterns, Int32 bufferSize, Int32 trailLeadAdd)
        {
            _stream = stream;
            _patterns = patterns;
            _bufferSize = bufferSize;
            _trailLeadAdd = trailLeadAdd;
        }

        /// <summary>
        ///   Count number of matching string found in stream
        /// </summary>
        /// <returns>number of the strings in the stream</returns>
        public Int64 Count()
        {
            StringBuilder buffer = new StringBuilder();
            InitBuffer(buffer);
            lastCountPosition = _patterns.Select(p => -1L).ToArray();
            Int64 iRC = 0;
            iRC += MatchBufferCount(buffer);
            // Stops when Position reaches Length. The stream must report a Length.
            while (_stream.Length != _stream.Position)
            {
                MoveBuffer(buffer, _trailLeadAdd);
                iRC += MatchBufferCount(buffer);
            }
            return iRC;
        }

        /// <summary>
        ///   first individualy listed term found in stream and the end position
        /// </summary>
        /// <returns>value of the first term found</returns>
        /// <remarks>
        ///   if there is a overlap at the seam this might not find the proper end index
        /// </remarks>
        public bool FindFirst(out string patternMatched, out Int64 positionEnd)
        {
            bool bRC = false;
            StringBuilder buffer = new StringBuilder();
            patternMatched = "";
            positionEnd = -1;

            InitBuffer(buffer);
            bRC = IsMatchInBuffer(buffer, out patternMatched, out positionEnd);
            while ((!bRC) && (_stream.Length != _stream.Position))
            {
                MoveBuffer(buffer, _trailLeadAdd);
                bRC = IsMatchInBuffer(buffer, out patternMatched, out positionEnd);
            }
            return bRC;
        }
        #region Private Calls

        /// <summary>
        ///   set up the string buffer 
        /// </summary>
        /// <param name="builder">buffer string</param>
        private void InitBuffer(StringBuilder builder)
        {
            // Restarts from the start when possible, so repeated calls scan the whole stream
            // again.
            if (_stream.CanSeek)
            {
                _stream.Seek(0, System.IO.SeekOrigin.Begin);
            }
            this.MoveBuffer(builder, _bufferSize);
            bufferPosition = 0;
        }

        /// <summary>
        ///   set stream buffer
        /// </summary>
        /// <param name="builder">buffer string</param>
        /// <param name="byteCount">size of buffer to load</param>
        private void MoveBuffer(StringBuilder builder, Int32 byteCount)
        {
            System.Text.ASCIIEncoding ASCII = new System.Text.ASCIIEncoding();
            byte[] cbuffer;
            string streamBuffer = "";
            Int32 newBufferSize = byteCount;

            if (builder.Length > 0)
            {
                // Drops byteCount characters from the front, then reads byteCount more. The window
                // stays the same length, and its tail matches again in the next pass.
                builder.Remove(0, byteCount);
            }

            // Reads are capped to what is left. For example, with a length of 100, a position of
            // 90 and a byteCount of 32, only 10 bytes are read.
            if (_stream.Length < byteCount)
            {
                newBufferSize = (Int32)_stream.Length;
            }
            if (_stream.Position + newBufferSize > _stream.Length)
            {
                newBufferSize = (Int32)(_stream.Length - _stream.Position);
            }
            cbuffer = new byte[newBufferSize];
            bufferPosition += byteCount;
            _stream.Read(cbuffer, 0, newBufferSize);
            // Bytes are decoded as ASCII, so the window holds one character per byte and offsets
            // match stream positions.
            streamBuffer = ASCII.GetString(cbuffer);
            builder.Append(streamBuffer);
        }

        /// <summary>
        ///   check buffer for match of terms
        /// </summary>
        /// <param name="builder">buffer string</param>
        /// <param name="patternMatched">term matched</param>
        /// <param name="positionEnd">index of the end of the found term</param>
        /// <returns>true if found. </returns>
        private bool IsMatchInBuffer(StringBuilder builder, out string patternMatched, out Int64 positionEnd)
        {
            Boolean RC = false;
            patternMatched = "";
            positionEnd = -1;

            for (Int32 iLoop = 0; iLoop < _patterns.Length; iLoop++)
            {
                // Patterns are regular expressions matched without regard to case. The first
                // pattern that matches wins.
                Match m = Regex.Match(builder.ToString(),
                    _patterns[iLoop], RegexOptions.IgnoreCase);
                RC = m.Success;
                if (RC)
                {
                    patternMatched = _patterns[iLoop];
                    // Converts the match index into a stream offset: the window starts at Position
                    // minus its length.
                    positionEnd = _stream.Position - builder.Length + m.Index + m.Length;
                    break;
                }
            }
            return RC;
        }

        /// <summary>
        ///   return total number of hits in buffer
        /// </summary>
        /// <param name="builder">buffer string</param>
        /// <returns>total number of hits</returns>
        private Int64 MatchBufferCount(StringBuilder builder)
        {
            Int64 count = 0;

            for (Int32 iPat = 0; iPat < _patterns.Length; iPat++)
            {
                MatchCollection mc = Regex.Matches(
                        builder.ToString(),
                        _patterns[iPat], RegexOptions.IgnoreCase);
                foreach (Match m in mc)
                {
                    // A hit is counted only past the furthest offset already counted for its
                    // pattern, so matches in the overlap are not counted twice.
                    Int64 hitPos = m.Index + bufferPosition;
                    if (hitPos > lastCountPosition[iPat])
                    {
                        count++;
                        lastCountPosition[iPat] = hitPos;
                    }
                }
            }
            return count;
        }
        #endregion
    }
}
