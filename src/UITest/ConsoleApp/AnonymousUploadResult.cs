/*
 * Plain data holder for an upload's Id, status URL and launch URL.
 */
namespace Xamarin.UITest.ConsoleApp
{
    class AnonymousUploadResult
    {
        public string Id { get; set; }
        public string StatusUrl { get; set; }
        public string LaunchUrl { get; set; }
    }
}
