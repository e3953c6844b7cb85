namespace GARSAVIA.ZENLETOR.handy
{
    /// <summary>
    /// represents read policy.
    /// </summary>
    public enum ReadPolicy : int
    {
        /// <summary>do nothing.</summary>
        Unknown = 0xff,

        /// <summary>read once.</summary>
        Once = 1,

        /// <summary>read continuous.</summary>
        Continuous = 0,

        /// <summary>read continuous. but excludes duplication.</summary>
        Depulication = 2,

        /// <summary>read and stop.</summary>
        Toggle = 3,
    }
}
