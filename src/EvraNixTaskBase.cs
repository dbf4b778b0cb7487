namespace EvraNix
{
    /// <summary>
    /// Common part of the task classes.
    /// </summary>
    public class EvraNixTaskBase
    {
        public int Id { get; set; }

        public EvraNixTaskBase()
        { }

        /// <summary>
        /// A null source leaves every value at its default.
        /// </summary>
        public EvraNixTaskBase(EvraNixTaskBase source, bool preventFromCopyingLargeObjects)
        {
            if (source == null)
                return;

            Id = source.Id;
        }
    }

    /// <summary>
    /// Task read by the worker; ProcessObjectId points at the object the task works on.
    /// </summary>
    public class EvraNixTaskDetails : EvraNixTaskBase
    {
        public string ProcessActionText { get; set; }
        public int? ProcessObjectId { get; set; }
    }
}
