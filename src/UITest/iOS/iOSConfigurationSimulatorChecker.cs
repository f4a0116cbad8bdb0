/*
 * Wraps an iOS app configuration behind the simulator-check interface, reading its bundle paths
 * afresh on each call.
 */
using Xamarin.UITest.Configuration;
using Xamarin.UITest.Shared.Activation;

namespace Xamarin.UITest.iOS
{
    internal class iOSConfigurationSimulatorChecker : ISimulatorChecker
    {
        private readonly IiOSAppConfiguration _appConfiguration;

        public iOSConfigurationSimulatorChecker(IiOSAppConfiguration appConfiguration)
        {
            _appConfiguration = appConfiguration;
        }

        public bool IsSimulator()
        {
            // Both null yields false; either one set yields true, whatever the other holds.
            return _appConfiguration.AppBundleDirectory != null || _appConfiguration.AppBundleZip != null;
        }
    }
}
