namespace Profiler.Models
{
    /// <summary>
    /// Internal model for rearranging frames on a tree
    /// </summary>
    public class FrameShuffle
    {
        /// <summary>
        /// UpdateTime starts true, so moves also adjust timings unless cleared.
        /// </summary>
        public FrameShuffle()
        {
            UpdateTime = true;
        }

        //frame that will hold the other 
        public Frame NewParent;

        //frame to moved
        public Frame FrameToMove;

        //frame that FrameToMove currently sits on
        public Frame FrameToMoveParent;

        /// <summary>
        /// DropFrame removes the frame instead of moving it; Shuffled marks the move as done.
        /// </summary>
        public bool DropFrame;
        public bool Shuffled;
        public bool UpdateTime;
    }
}
