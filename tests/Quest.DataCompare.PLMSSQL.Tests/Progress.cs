using System;
using Quest.DataCompare.PL.Progress;

namespace Quest.DataCompare.PLMSSQL.Tests
{
    /// <summary>
    /// A caller's progress: runs an action at each caption and cancels when asked to.
    /// </summary>
    internal sealed class Progress : ICommandProgress
    {
        public Action<string> OnCaption { get; set; }

        /// <summary>
        /// Settable at any time, so a caption handler can cancel the load from inside it.
        /// </summary>
        public bool IsCancellationRequested { get; set; }

        public int CurrentStep { get; set; }

        public int CurrentIndex { get; set; }

        /// <summary>
        /// With no OnCaption set, captions are dropped.
        /// </summary>
        public void SetCaption(string caption)
        {
            OnCaption?.Invoke(caption);
        }
    }
}
