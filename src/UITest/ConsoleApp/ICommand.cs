namespace Xamarin.UITest.ConsoleApp
{
    /// <summary>
    /// A console command: Program looks it up by name, lets it parse its arguments and runs it.
    /// </summary>
    public interface ICommand
    {
        string CommandName { get; }
        string CommandSummary { get; }
        string CommandSyntax { get; }
        ICommandOption GetOption(string[] commandArgs);
        void Execute(ICommandOption o);
    }

    /// <summary>
    /// The parsed arguments of one command.
    /// </summary>
    public interface ICommandOption
    {
    }
}

namespace Xamarin.UITest.ConsoleApp.Exceptions
{
}
