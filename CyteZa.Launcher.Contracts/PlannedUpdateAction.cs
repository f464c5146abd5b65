namespace CyteZa.Launcher.Contracts
{
    /// <summary>
    /// Strategic classification of actions to be taken for a client file during transaction processing.
    /// </summary>
    public enum PlannedUpdateAction
    {
        /// <summary>
        /// NoAction is value 0, so an unset planned action does nothing.
        /// </summary>
        NoAction,
        Download,
        Replace,
        Verify,
        SkipProtected,
        Block,
        ManualReviewRequired,
        BlockedByLocalConflict
    }
}
