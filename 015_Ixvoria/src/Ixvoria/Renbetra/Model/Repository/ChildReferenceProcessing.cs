namespace Ixvoria.Renbetra.Model.Repository
{
    /// <summary>
    /// Controls how child references are resolved on retrieval. The Latest variants use the newest
    /// child version rather than the referenced one.
    /// </summary>
    public enum ChildReferenceProcessing
    {
        /// <summary>
        /// The default; references are left unresolved.
        /// </summary>
        None,

        /// <summary>
        /// The request child references should be instantiated as objects.
        /// </summary>
        Instantiate,

        /// <summary>
        /// Child references should be instatiated with the latest version of the child item.
        /// </summary>
        InstantiateLatest,

        /// <summary>
        /// The request child references should be populated.
        /// </summary>
        Populate,

        /// <summary>
        /// Child references should be populated with the latest version of the child item.
        /// </summary>
        PopulateLatest,

        // Other names that callers use for the members above.
        ReturnChildItems = Instantiate,
        ReturnLimitedChildItems = Instantiate,
        DirectlyReferenced = Instantiate,
        LoadAssociatedChildVersions = Instantiate,
        LoadLatestChildVersions = InstantiateLatest,
        PopulateChildReferences = Populate,
        Full = Populate
    }
}
