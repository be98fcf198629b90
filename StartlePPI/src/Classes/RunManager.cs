namespace StartlePPI.Classes
{
    class RunManager
    {
        /// <summary>
        /// Gets or sets the start timer ticks.
        /// </summary>
        /// <value>
        /// The start timer ticks.
        /// </value>
        public long StartTimerTicks { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="RunManager"/> class.
        /// </summary>
        public RunManager()
        {
            Clear();
        }

        /// <summary>
        /// The constructor calls this, so a new RunManager and a cleared one both start with
        /// StartTimerTicks at 0.
        /// </summary>
        public void Clear()
        {
            StartTimerTicks = 0;
        }

    }
}
