namespace Storage.Dynamic.Database.Records
{
    /// <summary>
    /// How a component lays its extents out: the layout byte of a component record.
    /// </summary>
    internal enum ExtentLayoutName
    {
        Stripe = 1,
        Concatenated = 2,
        RAID5 = 3
    }
}
