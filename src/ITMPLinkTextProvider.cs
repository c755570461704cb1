namespace Derelicts
{
    /// <summary>
    /// Link ids are plain strings matched against links in TMP_Text content.
    /// </summary>
    public interface ITMPLinkTextProvider
    {
        /// returns the text to be displayed by every TMP_Text containing a matching link
        string GetTMPLinkText(string linkId);

        /// called when a link has been hovered
        void OnTMPLinkFocus(string linkId);
    }
}
