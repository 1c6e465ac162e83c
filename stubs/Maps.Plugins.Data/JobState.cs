// Stand-in for the host application's job task state (Maps.Plugins.Data).
namespace Maps.Plugins.Data
{
    /// <summary>
    /// The state of a job task.
    /// </summary>
    public enum JobState
    {
        /// <summary>Still running.</summary>
        Active,

        /// <summary>Done.</summary>
        Completed,
    }
}
