namespace DD.classes
{
    /// <summary>
    /// The size and time texts of StringExtension, called on the value (size.StringFromSize(true),
    /// seconds.StringTimeFromTime()). The results screens name the decimals flag selectedSize.
    /// </summary>
    public static class StringExtensionCalls
    {
        public static string StringFromSize(this ulong value, bool selectedSize = true)
        {
            return StringExtension.StringFromSize(value, selectedSize);
        }

        public static string StringTimeFromTime(this double secs)
        {
            return StringExtension.StringTimeFromTime(secs);
        }

        public static string StringTimeFromTime(this double secs, bool showSecs)
        {
            return StringExtension.StringTimeFromTime(secs, showSecs);
        }
    }
}
