namespace FenbeTor.Presentation.Interfaces
{
    /// <summary>Standard messages.</summary>
    public enum MessageDialogs
    {
        /// <summary>"Password is incorrect."</summary>
        PasswordFailed = 0,

        /// <summary>(1) "Unsupported type." 
        /// (2) "Expected type is {0}"</summary>
        BookTypeWrong = 1,

        /// <summary>"Do you really want to open this book?"</summary>
        AskBookOpen = 2,

        /// <summary>(1) "Book not registered. Do activation on account page and try again"
        /// (2) Nothing</summary>
        NeedActivation = 3,

        /// <summary>"Registration finished successfully."</summary>
        AccountJoiningSuccess = 4,

        /// <summary>(1) "Internet connection is unavailable."</summary>
        InternetProblem = 5		
    }
}
