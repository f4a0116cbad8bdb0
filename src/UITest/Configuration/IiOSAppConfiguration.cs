/*
 * Exposes an iOS app as a bundle directory or zipped bundle.
 */
using System.IO;

namespace Xamarin.UITest.Configuration
{
    public interface IiOSAppConfiguration
    {
        DirectoryInfo AppBundleDirectory { get; }
        FileInfo AppBundleZip { get; }
    }
}
