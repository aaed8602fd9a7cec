namespace NORRARO.LaunchWrapper
{
    /// <summary>
    /// Launch wrapper settings, read from a game manifest's WrapperConfigJson.
    /// </summary>
    public class CyvoVexWrapperConfig
    {
        /// <summary>
        /// Full path of the game executable.
        /// </summary>
        public string ExeToRun { get; set; }
    }
}
