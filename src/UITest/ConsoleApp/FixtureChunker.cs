/*
 * Splits tests into per-fixture chunks: one overload collapses discovered test methods to distinct
 * type and assembly pairs, the other reflects over an assembly for concrete types with NUnit test
 * methods.
 */
using System;
using System.Linq;
using System.Reflection;
using Xamarin.UITest.Shared.AssemblyAnalysis;

namespace Xamarin.UITest.ConsoleApp
{
    public class FixtureChunker : ITestChunker
    {
        public string Name => "fixture";

        /// <summary>
        /// One chunk per fixture of each assembly, targeted as Namespace.Fixture.
        /// </summary>
        public TestChunk[] GetChunks(TestMethod[] testMethods)
        {
            // Anonymous types compare by value, so methods of one fixture merge, while the same
            // type name in two assemblies gives two chunks.
            return testMethods
                .Select(t => new { t.TypeName, t.AssemblyFileName })
                .Distinct()
                .Select(t => new TestChunk(t.TypeName, t.AssemblyFileName))
                .ToArray();
        }

        public string[] GetChunks(Assembly assembly)
        {
            try
            {
                // Matching the attribute by full name on attribute data avoids referencing NUnit
                // or constructing attributes; inherited public methods make concrete subclasses of
                // abstract fixtures count.
                return assembly
                    .GetTypes()
                    .Where(type => !type.IsAbstract)
                    .SelectMany(type => type.GetMethods(), (type, method) => new { type, method })
                    .SelectMany(a => a.method.GetCustomAttributesData(), (a, attribute) => new { a, attribute })
                    .Select(a => new { a, attributeType = a.attribute.AttributeType })
                    .Where(a => string.Equals(a.attributeType.FullName, "NUnit.Framework.TestAttribute"))
                    .Select(a => a.a.a.type.FullName)
                    .Distinct()
                    .ToArray();
            }
            catch (ReflectionTypeLoadException ex)
            {
                Console.WriteLine("Loading assemblies failed:");
                foreach (var exception in ex.LoaderExceptions)
                {
                    Console.WriteLine(exception.GetType().Name + " - " + exception.Message);
                }
                // Rethrows with the original stack after listing each loader failure.
                throw;
            }
        }
    }
}
