using System.Linq;
using Xamarin.UITest.Shared.Dependencies;
using Xamarin.UITest.Shared.Processes;

namespace Xamarin.UITest.Shared.Execution
{
    /// <summary>
    /// A step that needs two of the executor's dependencies, such as the process runner and the
    /// JDK tools.
    /// </summary>
    public interface IExecutorCommand<T1, T2>
    {
        ProcessResult Execute(T1 first, T2 second);
    }

    public interface IExecutor
    {
        ProcessResult Execute<T1, T2>(IExecutorCommand<T1, T2> command);
    }

    public class Executor : IExecutor
    {
        readonly object[] _dependencies;

        public Executor(IProcessRunner processRunner, IJdkTools jdkTools)
        {
            _dependencies = new object[] { processRunner, jdkTools };
        }

        public ProcessResult Execute<T1, T2>(IExecutorCommand<T1, T2> command)
        {
            return command.Execute(_dependencies.OfType<T1>().First(), _dependencies.OfType<T2>().First());
        }
    }
}
