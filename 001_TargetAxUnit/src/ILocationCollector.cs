namespace Target.AxUnit
{
    /// <summary>
    /// Enables us to add locations to the asserMeta at any stage
    /// </summary>
    public interface ILocationCollector
    {
        /// <summary>
        /// Can be called at any build stage; the location is kept for the assert metadata.
        /// </summary>
        void Add(Location location);
    }
}
