using System;
using System.Linq;

namespace Xamarin.UITest.Shared.AssemblyAnalysis
{
    /// <summary>
    /// One NUnit test found in an assembly; equal when all of its values are equal.
    /// </summary>
    public class TestMethod : IEquatable<TestMethod>
    {
        public TestMethod(string typeName, string methodName, string assemblyFileName, string[] categories, string ignoreReason)
        {
            TypeName = typeName;
            MethodName = methodName;
            AssemblyFileName = assemblyFileName;
            Categories = categories;
            IgnoreReason = ignoreReason;
        }

        public string TypeName { get; }
        public string MethodName { get; }
        public string AssemblyFileName { get; }
        public string[] Categories { get; }
        public string IgnoreReason { get; }

        public string FullName => TypeName + "." + MethodName;

        public bool Equals(TestMethod other)
        {
            return other != null
                && TypeName == other.TypeName
                && MethodName == other.MethodName
                && AssemblyFileName == other.AssemblyFileName
                && IgnoreReason == other.IgnoreReason
                && Categories.SequenceEqual(other.Categories);
        }

        public override bool Equals(object obj) => Equals(obj as TestMethod);

        public override int GetHashCode() => (FullName + "|" + AssemblyFileName).GetHashCode();

        public override string ToString() => FullName;
    }

    /// <summary>
    /// A unit of work the service can run on its own: a test method or a fixture.
    /// </summary>
    public class TestChunk
    {
        public TestChunk(string testTarget, string assemblyFileName)
        {
            TestTarget = testTarget;
            AssemblyFileName = assemblyFileName;
        }

        public string TestTarget { get; }
        public string AssemblyFileName { get; }
    }
}
