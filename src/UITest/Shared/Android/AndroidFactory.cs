/*
 * Supplies the default Android tooling. BuildProcessRunner makes a ProcessRunner with the logger.
 * BuildExecutor pairs the given runner with a new JdkTools, so callers build the runner first and
 * pass it in.
 */
using Xamarin.UITest.Shared.Dependencies;
using Xamarin.UITest.Shared.Execution;
using Xamarin.UITest.Shared.Logging;
using Xamarin.UITest.Shared.Processes;

namespace Xamarin.UITest.Shared.Android
{
    public interface IAndroidFactory
    {
        IProcessRunner BuildProcessRunner(ILogger logger);
        IExecutor BuildExecutor(IProcessRunner processRunner, ILogger logger);
    }

    public class DefaultAndroidFactory : IAndroidFactory
    {
        public IProcessRunner BuildProcessRunner(ILogger logger) => new ProcessRunner(logger);

        public IExecutor BuildExecutor(IProcessRunner processRunner, ILogger logger) => new Executor(processRunner, new JdkTools());
    }
}
