/*
 * Lists the console tool's exit codes. Failed is 1 and each later member takes the next value, so
 * InvalidOptions is 2 and JobFailed is 19.
 */
namespace Xamarin.UITest.ConsoleApp
{
    /// <summary>
    /// Process exit codes of the console tool.
    /// </summary>
    public enum ExitCode
    {
        Failed = 1,
        /// <summary>
        /// Inserting a member renumbers every later code.
        /// </summary>
        InvalidOptions,
        AppFileNotFound,
        AssemblyDirectoryNotFound,
        NUnitNotFound,
        UITestNotFound,
        TestAssembliesNotFound,
        SignInfoFileNotFound,
        KeyStoreNotFound,
        dSymNotFoundOrNotDirectory,
        dSymDirectoryWrongExtension,
        dSymContainsMorethanOneDwarf,
        TestChunkingFailed,
        UploadNegotiationFailed,
        UploadFailed,
        JobStatusRetrivalFailed,
        NUnitReportNotReturned,
        TestFailures,
        JobFailed
    }
}
