namespace Xamarin.UITest.ConsoleApp
{
    /// <summary>
    /// Reply to an upload: the id of the test run it started.
    /// </summary>
    public class UploadResult
    {
        public string Id { get; set; }
    }

    /// <summary>
    /// Counts of a finished test run, as the status reply carries them.
    /// </summary>
    public class UITestData
    {
        public ScenariosData Scenarios { get; set; }
        public StepsData Steps { get; set; }
    }

    public class ScenariosData
    {
        public int Total { get; set; }
        public int Passed { get; set; }
        public int Failed { get; set; }
        public int Skipped { get; set; }
    }

    public class StepsData
    {
        public int Total { get; set; }
    }

    public enum TeamCityMessageType
    {
        Start,
        Finish,
        Message,
        NUnitReport
    }
}
