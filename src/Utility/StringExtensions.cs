namespace AxIntegratorExtension.Utility
{
    public static class StringExtensions
    {
        /// <summary>
        /// Returns the first length characters of the string, or the whole string when it is shorter.
        /// </summary>
        public static string Left(this string value, int length)
        {
            return value.Length <= length ? value : value.Substring(0, length);
        }

        /// <summary>
        /// Returns the last length characters of the string, or the whole string when it is shorter.
        /// </summary>
        public static string Right(this string value, int length)
        {
            return value.Length <= length ? value : value.Substring(value.Length - length);
        }
    }
}
