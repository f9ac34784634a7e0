namespace gov.va.med.VBECS.Communication.Channels
{
    /// <summary>
    /// The state of a client's link.
    /// </summary>
    public enum CommunicationStatus
    {
        Disconnected,
        Connected
    }
}
