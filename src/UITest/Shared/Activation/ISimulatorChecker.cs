/*
 * Answers whether the code is running on a simulator.
 */
namespace Xamarin.UITest.Shared.Activation
{
    public interface ISimulatorChecker
    {
        bool IsSimulator();
    }
}
