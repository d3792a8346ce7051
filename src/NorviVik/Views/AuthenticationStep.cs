namespace NorviVik.Views
{
    /// <summary>
    /// Stages of a server authentication shown by AuthenticatingView
    /// </summary>
    public enum AuthenticationStep
    {
        Connecting,
        SendingData,
        Processing,
        WaitingResponse,
        ReceivingResult,
        Complete
    }
}
