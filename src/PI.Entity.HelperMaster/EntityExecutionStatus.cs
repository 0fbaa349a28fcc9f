namespace PI.Entity.HelperMaster
{
    /// <summary>
    /// Values of "PI_StatusInformation"."ID".
    /// </summary>
    public enum EntityExecutionStatus
    {
        Pending = 1,
        Completed = 2
    }
}
