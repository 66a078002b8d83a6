namespace FenbeTor.Presentation
{
    /// <summary>Quit reason.</summary>
    public enum StartupFailure
    {
        /// <summary>Registration missing. Run as administrator once and try again.</summary>
        ComNotRegistered = 1,
        /// <summary>Generated assembly destroyed or modified.</summary>
        ComModuleAbsent = 2,
        /// <summary>Generated assembly wrong.</summary>
        ComClassVersionWrong = 3,
        /// <summary>Engine initialization failed.</summary>
        EngineInitFailed = 4
    }
}
