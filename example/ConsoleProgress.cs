using System;
using Quest.DataCompare.PL.Progress;

namespace Quest.DataCompare.Example
{
    /// <summary>
    /// The progress of a schema load, printed a step a line.
    /// </summary>
    public class ConsoleProgress : ICommandProgress
    {
        public bool IsCancellationRequested
        {
            get { return false; }
        }

        public int CurrentStep { get; set; }

        public int CurrentIndex { get; set; }

        public void SetCaption(string caption)
        {
            Console.WriteLine("  [" + CurrentIndex + "] " + caption);
        }
    }
}
