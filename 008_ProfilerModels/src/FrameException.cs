/*
 * Records one exception on a frame: where it was caught, its type, message, HResult, timestamp as
 * text, and the method name of each stack entry. All of these are serialized by DataContract.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Profiler.Models
{
    [DataContract]
    public class FrameException
    {
        [DataMember]
        public string CaughtBy { set; get; }

        [DataMember]
        public string Exception { set; get; }

        [DataMember]
        public string Message { set; get; }

        [DataMember]
        public int? HResult { set; get; }

        [DataMember]
        public string Timestamp { set; get; }

        [DataContract]
        public class FrameExceptionFrame
        {

            [DataMember]
            public string Method { get; set; }
        }

        [DataMember]
        public List<FrameExceptionFrame> Frames { set; get; }
    }
}
