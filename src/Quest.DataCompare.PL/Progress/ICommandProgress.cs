namespace Quest.DataCompare.PL.Progress
{
    /// <summary>
    /// The progress of a long command, such as a schema load, that the caller hands in.
    /// </summary>
    public interface ICommandProgress
    {
        bool IsCancellationRequested { get; }

        int CurrentStep { get; set; }

        int CurrentIndex { get; set; }

        void SetCaption(string caption);
    }
}
