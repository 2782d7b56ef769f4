namespace GarneMex.Priority
{
    /// <summary>
    /// Different kinds of operations that can be performed with the priority system
    /// </summary>
    public enum PriorityOperationType
    {
        /// <summary>
        /// Values are implicit, so inserting a member shifts the numbers of later ones.
        /// </summary>
        ActiveStatusToggle,
        AutoPbxPrioToggle,
        NumberAdd,
        NumberRemove,
        NumberUpdate,
        UserAdd,
        UserRemove,
        ListAdd,
        ListRemove,
        ListRename,
    }
}
