namespace PriorityWatchDog
{
    /// <summary>
    /// The method to sample processes.
    /// </summary>
    public enum UpdateMode
    {
        /// <summary>
        /// Nothing is performed.
        /// </summary>
        None,

        /// <summary>
        /// Uses an unchanging value to identify processes.
        /// </summary>
        FixedValue,

        /// <summary>
        /// Automatically adjusted values to identify processes.
        /// </summary>
        Auto
    }
}
