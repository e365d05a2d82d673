namespace cyviRix.EPCS
{
    /// <summary>
    /// The kind of amendment to a provider's EPCS signature. An amendment is written as Add and read
    /// back as AddDevice: both name the one kind, adding a signing device.
    /// </summary>
    public enum AmendTypeEnum
    {
        Add = 0,
        AddDevice = Add
    }
}
