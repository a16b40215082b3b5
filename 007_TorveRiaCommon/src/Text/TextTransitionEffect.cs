namespace TorveRia.Common.Text
{
    /// <summary>How a text surface animates from the old text to the new one.</summary>
    public enum TextTransitionEffect
    {
        None,
        SlideUp,
        SlideDown,
        FadeThrough,
        CrossDissolve
    }

    /// <summary>Which part of the text a transition animates.</summary>
    public enum TextTransitionScope
    {
        WholeText,
        ChangedNumber,
        ChangedChars
    }
}
