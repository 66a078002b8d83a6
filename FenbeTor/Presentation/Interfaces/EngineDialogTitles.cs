namespace FenbeTor.Presentation.Interfaces
{
    /// <summary>
    /// Members are numbered from 0 in order, so inserting one shifts later values.
    /// </summary>
    public enum EngineDialogTitles
    {
        /// <summary>"Looking for book"</summary>
        BookOpen, 

        /// <summary>"Fulfillment"</summary>
        Fulfillment,

        /// <summary>"Device activation"</summary>
        Activation,

        /// <summary>"Account registration"</summary>
        AccountJoining,

        /// <summary>Translates 30402 code.</summary>
        BookError
    }
}
