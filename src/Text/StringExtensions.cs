namespace TorviVia.Text
{
    public static class StringExtensions
    {
        /// <summary>
        /// Cuts the text to at most maxLength characters; null and shorter text come back as they
        /// are.
        /// </summary>
        public static string Limit(this string text, int maxLength)
        {
            if (text == null || text.Length <= maxLength)
            {
                return text;
            }

            return text.Substring(0, maxLength);
        }
    }
}
