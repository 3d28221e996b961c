namespace AdSyncService.Operators
{
    /// <summary>
    /// What ValidateAsOperator did with a member.
    /// </summary>
    public enum Validation
    {
        None,
        Incomplete,
        Added,
        Modified
    }
}
