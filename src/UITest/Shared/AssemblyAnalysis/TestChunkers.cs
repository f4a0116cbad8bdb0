using System.Collections.Generic;
using System.Linq;

namespace Xamarin.UITest.Shared.AssemblyAnalysis
{
    /// <summary>
    /// Splits found tests into chunks; the name tells the service which split was used.
    /// </summary>
    public interface ITestChunker
    {
        string Name { get; }
        TestChunk[] GetChunks(TestMethod[] testMethods);
    }

    /// <summary>
    /// One chunk per test method, targeted as Namespace.Fixture.Method.
    /// </summary>
    public class TestMethodChunker : ITestChunker
    {
        public string Name => "method";

        public TestChunk[] GetChunks(TestMethod[] testMethods)
        {
            return testMethods
                .Select(t => new { t.FullName, t.AssemblyFileName })
                .Distinct()
                .Select(t => new TestChunk(t.FullName, t.AssemblyFileName))
                .ToArray();
        }
    }

    public interface ITestFilter
    {
        TestMethod[] Apply(TestMethod[] testMethods);
    }

    public class AcceptAllFilter : ITestFilter
    {
        public TestMethod[] Apply(TestMethod[] testMethods) => testMethods;
    }

    /// <summary>
    /// The chunks of every chunker, keyed by chunker name, then by assembly file name.
    /// </summary>
    public class TestFinderResult : Dictionary<string, Dictionary<string, TestChunk[]>>
    {
        public TestFinderResult(IDictionary<string, Dictionary<string, TestChunk[]>> groups) : base(groups)
        {
        }
    }
}
