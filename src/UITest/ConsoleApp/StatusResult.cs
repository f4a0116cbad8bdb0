/*
 * Data holder for a run's status and its description, the NUnit reports and share links, and the
 * related UITestData.
 */
namespace Xamarin.UITest.ConsoleApp
{
    public class StatusResult
    {
        public string Status { get; set; }
        public string StatusDescription { get; set; }
        public string NunitReportsUrl { get; set; }
        public string ShareLink { get; set; }
        public UITestData UiTestData { get; set; }
    }
}
