namespace cytevio.interfaces {
    /// <summary>
    /// Convenience class to return an id and a name for services allowing loading by id or by name.
    /// </summary>
    public class IdAndName {
        /// <summary>
        /// Id or Name of the data.
        /// </summary>
        /// <remarks>
        /// It will try to load by id first, and if it fails, it will try loading by name.
        /// </remarks>
        public readonly string ID;

        /// <summary>
        /// Name or Id of the data.
        /// </summary>
        /// <remarks>
        /// It will try to load by name first, and if it fails, it will try loading by id.
        /// </remarks>
        public readonly string Name;

        /// <summary>
        /// Creates a new IdAndName Object with an id and a name values.
        /// </summary>
        /// <param name="id">Id of the object</param>
        /// <param name="name">Name of the object</param>
        /// <remarks>If one of the values is not provided, use it for the missing value.</remarks>
        public IdAndName(string id, string name) {
            // When only one value is given, it fills both fields, so ID and Name are null only
            // when both arguments are null.
            ID = id ?? name;
            Name = name ?? id;
        }
    }
}
