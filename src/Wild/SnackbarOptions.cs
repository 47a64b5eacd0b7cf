/*
 * A plain settings object for one snackbar: the message, how long it shows after a start delay,
 * whether each of two links is present along with its label, and a type of Neutral, Success or
 * Error. The empty constructor keeps the field defaults of 5 and 0.4. This lets callers set only
 * the fields they need with an object initializer, as WebScreen does for its error snackbars.
 */
namespace Wild
{
    public class SnackbarOptions
    {
        public enum SnackbarType
        {
            Neutral,
            Success,
            Error
        }
        
        public bool hasPrimaryLink = false;
        public bool hasSecondaryLink = false;

        public string message = "";
        public float duration = 5;
        public float startDelay = 0.4f;
        public string primaryLinkText = "";
        public string secondaryLinkText = "";
        
        /// <summary>
        /// If left unset, this is Neutral, the enum's zero value.
        /// </summary>
        public SnackbarType snackbarType;

        public SnackbarOptions() {}
        
        public SnackbarOptions(string msg, float duration, float delay, bool hasPrimaryLink, bool hasSecondaryLink, string primaryLinkText, string secondaryLinkText, SnackbarType snackType)
        {
            message = msg;
            this.duration = duration;
            this.startDelay = delay;
            
            this.hasPrimaryLink = hasPrimaryLink;
            this.hasSecondaryLink = hasSecondaryLink;
            this.primaryLinkText = primaryLinkText;
            this.secondaryLinkText = secondaryLinkText;
            
            snackbarType = snackType;
        }
    }
}
