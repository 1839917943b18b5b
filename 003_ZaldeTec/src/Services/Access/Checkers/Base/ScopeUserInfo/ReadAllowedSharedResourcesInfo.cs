namespace ZaldeTec.Services.Access.Checkers.Base.ScopeUserInfo
{
    /// <summary>
    /// Ids of the resources that a shared-link ticket opens for reading: its application, its
    /// dashboards (one, or all of the application), its dashboard item if any, its folder and the
    /// data sets of the application.
    /// </summary>
    public sealed class ReadAllowedSharedResourcesInfo
    {
        public IReadOnlyCollection<int> ApplicationIds { get; init; } = [];
        public IReadOnlyCollection<int> DashboardIds { get; init; } = [];
        public IReadOnlyCollection<int> DashboardItemIds { get; init; } = [];
        public IReadOnlyCollection<int> DirectoryIds { get; init; } = [];
        public IReadOnlyCollection<int> DataSetIds { get; init; } = [];

        /// <summary>
        /// Opens nothing: the answer for a ticket that does not validate.
        /// </summary>
        public static ReadAllowedSharedResourcesInfo Empty() => new();
    }
}
