namespace DrataNix.Mobile.Droid.Ui.Infrastructure
{
    /// <summary>
    /// How a screen was reached: AppLaunch when the launcher opened the app normally.
    /// </summary>
    public enum BackgroundState
    {
        /// <summary>
        /// The only value, and also the enum's default of 0.
        /// </summary>
        AppLaunch
    }
}
