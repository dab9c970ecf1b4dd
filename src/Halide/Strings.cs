using System.Text;

namespace Halide
{
    public static class Strings
    {
        public static bool HasValue(this string value)
        {
            return !string.IsNullOrEmpty(value);
        }

        // the text before the first occurrence of find (all of it when find is absent)
        public static string Left(string value, string find)
        {
            int index = value.IndexOf(find);
            return index < 0 ? value : value.Substring(0, index);
        }

        // the last length characters
        public static string Right(string value, int length)
        {
            // A length at or beyond the text's length returns the whole text.
            return length >= value.Length ? value : value.Substring(value.Length - length);
        }

        // lower-case letters and digits, other runs of characters as one '-'; characters in keep stay as they are
        public static string MakeSlug(string value, string keep = "")
        {
            var slug = new StringBuilder();
            // Null input gives an empty slug.
            foreach (char c in (value ?? string.Empty).ToLowerInvariant())
            {
                if (char.IsLetterOrDigit(c) || keep.IndexOf(c) > -1)
                {
                    slug.Append(c);
                }
                else if (slug.Length > 0 && slug[slug.Length - 1] != '-')
                {
                    slug.Append('-');
                }
            }
            // Leading and trailing dashes are dropped, so "Hello, World!" gives "hello-world".
            return slug.ToString().Trim('-');
        }
    }
}
