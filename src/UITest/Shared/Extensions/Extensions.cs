using System;

namespace Xamarin.UITest.Shared.Extensions
{
    public static class StringExtensions
    {
        public static bool IsNullOrWhiteSpace(this string value)
        {
            return string.IsNullOrWhiteSpace(value);
        }
    }

    public static class UriExtensions
    {
        /// <summary>
        /// Appends a relative path to the uri, so http://host/ci with upload2 gives
        /// http://host/ci/upload2 (plus a final slash when asked). An empty path keeps the uri.
        /// </summary>
        public static Uri Combine(this Uri uri, string path, bool appendFinalSlash = true)
        {
            var combined = uri.AbsoluteUri.TrimEnd('/');

            if (!path.IsNullOrWhiteSpace())
            {
                combined += "/" + path.Trim('/');
            }

            return new Uri(appendFinalSlash ? combined + "/" : combined);
        }
    }
}
