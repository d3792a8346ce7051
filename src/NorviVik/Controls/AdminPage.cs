namespace NorviVik.Controls
{
    /// <summary>
    /// Pages of the admin area that the sidebar navigates between
    /// </summary>
    public enum AdminPage
    {
        Dashboard,
        ApiConfiguration
    }
}
