/*
 * Runs stream data through a chain of filters, where each filter reads the previous filter's
 * output. Each pair of neighbouring filters is joined by a BlockingStream. Every filter except the
 * last runs on its own background thread. The last filter runs on the caller's thread, so Run
 * returns once that filter returns. Dispose releases the joining streams and makes any later Run
 * throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace MsdnMag
{
    /// <summary>
    /// Encapsulates a pipeline for running stream data through a list of filters.
    /// </summary>
    public class StreamPipeline : IDisposable
    {
        private Action<Stream, Stream>[] _filters;
        private List<BlockingStream> _blockingStreams;

        public StreamPipeline(params Action<Stream, Stream>[] filters)
        {
            if (filters == null)
                throw new ArgumentNullException("filters");
            if (filters.Length == 0 || Array.IndexOf(filters, null) >= 0)
                throw new ArgumentException("filters");

            _filters = filters;
            // A chain of n filters needs n-1 joining streams, so a single filter needs none and
            // writes straight to the output.
            _blockingStreams = new List<BlockingStream>(_filters.Length - 1);
            for (int i = 0; i < filters.Length - 1; i++)
                _blockingStreams.Add(new BlockingStream());
        }

        public void Run(Stream input, Stream output)
        {
            if (_blockingStreams == null)
                throw new ObjectDisposedException(this.GetType().Name);
            if (input == null)
                throw new ArgumentNullException("input");
            if (!input.CanRead)
                throw new ArgumentException("input");
            if (output == null)
                throw new ArgumentNullException("output");
            if (!output.CanWrite)
                throw new ArgumentException("output");

            ThreadStart callLastFilter = null;
            for (int i = 0; i < _filters.Length; i++)
            {
                // With three filters, filter 0 reads the input and writes stream 0, filter 1 reads
                // stream 0 and writes stream 1, and filter 2 reads stream 1 and writes the output.
                var stageInput = i == 0 ? input : _blockingStreams[i - 1];
                var stageOutput = i == _filters.Length - 1 ? output : _blockingStreams[i];
                var filter = _filters[i];

                ThreadStart body = () =>
                {
                    filter(stageInput, stageOutput);
                    // Marking end of stream after the filter finishes lets the next filter's reads
                    // end.
                    if (stageOutput is BlockingStream)
                        ((BlockingStream)stageOutput).SetEndOfStream();
                };

                if (i < _filters.Length - 1)
                    new Thread(body) { IsBackground = true }.Start();
                else
                    // Do last body on the calling thread
                    callLastFilter = body;
            }

            // This is always assigned, because the constructor rejects an empty filter list.
            callLastFilter();
        }

        public void Dispose()
        {
            if (_blockingStreams != null)
            {
                foreach (var s in _blockingStreams)
                    s.Dispose();
                _blockingStreams = null;
            }
        }
    }
}
