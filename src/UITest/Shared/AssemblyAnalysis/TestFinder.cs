/*
 * Reads compiled test assemblies with Mono.Cecil and turns each NUnit test method it finds into a
 * TestMethod record, then groups those records through chunkers. GetTests walks every type of each
 * module and expands a fixture into one entry per TestFixture argument list. It also gathers
 * categories and ignore reasons from the type, its base types and the method, and keeps only
 * methods whose attributes are, or derive from, a known test attribute. Type lookups go through a
 * resolver that logs and returns null instead of throwing, so each helper that walks an
 * inheritance chain stops at the first type it cannot resolve. GroupTests runs GetTests over every
 * file, applies a filter and buckets each chunker's chunks by assembly file name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Mono.Cecil;
using Xamarin.UITest.Shared.Logging;
using Xamarin.UITest.Shared.Extensions;

namespace Xamarin.UITest.Shared.AssemblyAnalysis
{
    class TestFinder
    {

        // Custom resolver that does not throw exceptions on un-resolved dependencies.
        class MyIgnorantResolver : DefaultAssemblyResolver
        {
            /// <summary>
            /// Each overload wraps the matching base call and turns any exception into a debug log
            /// entry and a null result, so Resolve() on a Cecil reference yields null and the null
            /// checks in the helpers below end their walk rather than failing the whole scan.
            /// </summary>
            public override AssemblyDefinition Resolve (AssemblyNameReference name)
            {
                try
                {
                    return base.Resolve (name);
                }
                catch (Exception e)
                {
                    Log.Debug ("Assembly resolve failed. ", e);
                }
                return null;
            }

            public override AssemblyDefinition Resolve (AssemblyNameReference name, ReaderParameters parameters)
            {
                try
                {
                    return base.Resolve (name, parameters);
                }
                catch (Exception e)
                {
                    Log.Debug ("Assembly resolve failed. ", e);
                }
                return null;
            }

            public override AssemblyDefinition Resolve (string fullName)
            {
                try
                {
                    return base.Resolve (fullName);
                }
                catch (Exception e)
                {
                    Log.Debug ("Assembly resolve failed. ", e);
                }
                return null;
            }

            public override AssemblyDefinition Resolve (string fullName, ReaderParameters parameters)
            {
                try
                {
                    return base.Resolve (fullName, parameters);
                }
                catch (Exception e)
                {
                    Log.Debug ("Assembly resolve failed. ", e);
                }
                return null;
            }
        }

        /// <summary>
        /// Built once in the constructor and reused by every GetTests call, so all assemblies read
        /// by one finder share this resolver and its search directory.
        /// </summary>
        private readonly ReaderParameters _readerParameters;
        const string TestAttribute = "NUnit.Framework.TestAttribute";

        /// <summary>
        /// A method counts as a test when any of its attributes' type name, or a base type name of
        /// that attribute, is in this set.
        /// </summary>
        readonly HashSet<string> _testAttributes = new HashSet<string>
        {
            TestAttribute,
            "NUnit.Framework.TheoryAttribute",
            "NUnit.Framework.TestCaseAttribute",
            "NUnit.Framework.TestCaseSourceAttribute"
        };

        /// <summary>
        /// Used only by MakeNUnitCompatibleName: an inherited [Test] method that also carries one
        /// of these keeps its bare method name.
        /// </summary>
        readonly HashSet<string> _testToTestCaseModifiers = new HashSet<string>
        {
            "NUnit.Framework.SequentialAttribute",
            "NUnit.Framework.CombinatorialAttribute",
            "NUnit.Framework.PairwiseAttribute",
            "NUnit.Framework.TestCaseSourceAttribute"
        };

        public TestFinder(DirectoryInfo assemblyDirectory)
        {
            var assemblyResolver = new MyIgnorantResolver();
            // Lets dependencies sitting next to the test assemblies resolve, which the base-type
            // walks and enum lookups rely on.
            assemblyResolver.AddSearchDirectory(assemblyDirectory.FullName);

            _readerParameters = new ReaderParameters
            {
                AssemblyResolver = assemblyResolver,
                // Keeps the assembly files open until the modules are disposed.
                ReadingMode = ReadingMode.Deferred
            };
        }

        public TestMethod[] GetTests(string assemblyFile)
        {
            var assembly = AssemblyDefinition.ReadAssembly (assemblyFile, _readerParameters);

            // Each stage wraps the previous anonymous object as a, so a chain of .a selectors
            // reaches back to an earlier stage; at the Where below, a.a.a.a.type is the type from
            // the first stage. Abstract types are dropped only after their variants, categories
            // and ignore reason are computed. Methods include inherited ones, and one row is
            // produced per matching attribute, so a method with both [Test] and [TestCase] gives
            // two rows that Distinct then collapses by TestMethod's own equality. A fixture ignore
            // reason takes precedence over the method's.
            return assembly.Modules
                .SelectMany(module => module.GetTypes(), (module, type) => new {module, type})
                .SelectMany(a => EnsureAtleastOneVariant(GetAll(GetVariants, a.type)) ,(a, typeVariants) => new {a, typeVariants})
                .Select(a => new {a, typeCategories = GetAll(GetTypeCategories, a.a.type)})
                .Select(a => new {a, typeIgnoreReason = GetTypeIgnoreReason(a.a.a.type)})
                .Where(a => !a.a.a.a.type.IsAbstract)
                .SelectMany(a => GetAllMethods(a.a.a.a.type), (a, method) => new {a, method})
                .Select(a => new {a, methodCategories = GetAllMethodCategories(a.method)})
                .Select(
                    a => new {a, methodIgnoreReason = GetIgnoreReason(a.a.method, "Method")})
                .SelectMany(
                    a => a.a.a.method.CustomAttributes,
                    (a, attribute) => new {a, attribute})
                .Select(a => new { a, attributeTypeNames = GetFullTypeNameIncludingBaseTypeNames(a.attribute.AttributeType) })
                .Where(a => _testAttributes.Overlaps(a.attributeTypeNames))
                .Select(a => new {a, categories = a.a.a.a.a.a.a.typeCategories.Concat(a.a.a.a.methodCategories).ToArray()})
                .Select(
                    a => new
                    {
                        a,
                        ignoreReason = a.a.a.a.a.a.a.typeIgnoreReason ?? a.a.a.a.methodIgnoreReason
                    })
                .Select(a => new TestMethod(
                                 MakeNUnitCompatibleTypeName(
                                     a.a.a.a.a.a.a.a.a.a.a.type,
                                     a.a.a.a.a.a.a.a.a.a.typeVariants),
                                 MakeNUnitCompatibleName(
                                     a.a.a.a.a.a.a.a.a.a.a.type,
                                     a.a.a.a.a.a.a.method),
                                     Path.GetFileName(assemblyFile),
                                     a.a.categories,
                                     a.ignoreReason))
                .Distinct()
                .ToArray();
        }

        string[] EnsureAtleastOneVariant(string[] variants)
        {
            // A fixture without argument lists still needs one row in the SelectMany above, so it
            // gets a single empty variant that later yields the plain type name.
            if (variants.Length == 0)
            {
                return new[] {string.Empty};
            }
            // Removes repeated argument lists so two identical TestFixture attributes do not
            // double the tests.
            return variants.Distinct().ToArray();
        }

        string MakeNUnitCompatibleTypeName (TypeDefinition type, string typeVariant)
        {
            if (typeVariant.IsNullOrWhiteSpace())
            {
                // Cecil separates nested type names with '/', while NUnit uses '+'.
                return type.FullName.Replace ('/', '+');
            }
            // A variant such as 1,Two gives a name like Ns.Fixture(1,Two), or Ns.Outer+Fixture(1,Two) when nested.
            return string.Format("{0}({1})", type.FullName.Replace ('/', '+'), typeVariant);
        }

        string ArgValueAsString (CustomAttributeArgument arg)
        {
            // Each element of a TestFixture argument array is itself a boxed
            // CustomAttributeArgument, so the real type and value sit one level down.
            var argument = (CustomAttributeArgument) arg.Value;
            var resolvedType = argument.Type.Resolve();
            // Cecil stores enum arguments as their underlying number; this loads the runtime enum
            // type, first by name alone and then assembly-qualified, and maps the number to its
            // member name, throwing when neither load succeeds.
            if (resolvedType != null && resolvedType.IsEnum)
            {
                var type = Type.GetType(resolvedType.FullName);
                type = type ?? Type.GetType(string.Format("{0},{1}", resolvedType.FullName, resolvedType.Module.Assembly.FullName));
                if (type == null)
                {
                    throw new Exception(string.Format("Unable to load  {0}", resolvedType.FullName));
                }
                return Enum.GetName(type, argument.Value);
            }
            return argument.Value.ToString();
        }

        // Api for getting the test fixture arguments
        string[] GetVariants (TypeDefinition type)
        {
            // Only fixture attributes with constructor arguments count, so a bare [TestFixture]
            // adds no variant.
            var testFixtureAttributes =
                type.CustomAttributes.Where(
                    a => GetFullTypeNameIncludingBaseTypeNames(a.AttributeType).Contains("NUnit.Framework.TestFixtureAttribute") &&
                        a.HasConstructorArguments).ToList();

            var typeVariants = new List<string>();
            if (testFixtureAttributes.Any())
            {
                foreach (var tf in testFixtureAttributes)
                {
                    // Expects the argument array as the single constructor argument; arguments 1
                    // and "Two" are joined to "1,Two".
                    var tfArgs = tf.ConstructorArguments.Single().Value as CustomAttributeArgument[];
                    typeVariants.Add(string.Join(",", tfArgs.Select(ArgValueAsString)));
                }

                return typeVariants.ToArray();
            }
            return new string[0];
        }

        /// <summary>
        /// When the scanned type inherits the method, a plain [Test] is prefixed with the declaring
        /// type's name, such as Base.Login; test-case style methods keep the bare name.
        /// </summary>
        string MakeNUnitCompatibleName (TypeDefinition type, MethodDefinition method)
        {
            // Since the NUnit Framework has limited support for inheritance we must compensate.
            if (type != method.DeclaringType)
            {
                var methodAttributeNames =
                    method.CustomAttributes.SelectMany(ca => GetFullTypeNameIncludingBaseTypeNames(ca.AttributeType))
                        .ToList();

                if (methodAttributeNames.Contains (TestAttribute) && !_testToTestCaseModifiers.Overlaps (methodAttributeNames))
                {
                    return method.DeclaringType.Name + "." + method.Name;
                }
            }

            return method.Name;
        }

        public TestFinderResult GroupTests(ITestChunker[] chunkers, string[] assemblyFiles)
        {
            // The default filter passes every found method through unchanged.
            return GroupTests(chunkers, assemblyFiles, new AcceptAllFilter());
        }

        public TestFinderResult GroupTests(ITestChunker[] chunkers, string[] assemblyFiles, ITestFilter filter)
        {
            var unfilteredMethods =
                assemblyFiles.SelectMany(GetTests)
                    .ToArray();

            var filteredMethods = filter.Apply(unfilteredMethods);

            // Builds chunker name to assembly file name to chunks; ToDictionary throws if two
            // chunkers share a name.
            var assemblyGroups =
                    chunkers.Select(x => new { x.Name, Chunks = x.GetChunks(filteredMethods) })
                    .ToDictionary(x => x.Name,
                        x => x.Chunks.GroupBy(c => c.AssemblyFileName)
                            .ToDictionary(y => y.Key, y => y.ToArray()));
            
            return new TestFinderResult(assemblyGroups);
        }

        /// <summary>
        /// Matches only the exact CategoryAttribute, not subclasses, and takes its first
        /// constructor argument as the category; base methods are not consulted.
        /// </summary>
        static string[] GetAllMethodCategories (MethodDefinition method)
        {
            return method.CustomAttributes.Where(a => a.AttributeType.FullName == "NUnit.Framework.CategoryAttribute")
                         .Select(x => x.ConstructorArguments.First().Value.ToString())
                         .ToArray();
        }

        static string[] GetTypeCategories (TypeDefinition type)
        {
            return type.CustomAttributes.Where(a => a.AttributeType.FullName == "NUnit.Framework.CategoryAttribute")
                .Select(x => x.ConstructorArguments.First().Value.ToString())
                .ToArray();
        }

        /// <summary>
        /// Applies the getter to the type and then to each resolvable base type, derived first,
        /// stopping at the first base that does not resolve; an unresolvable starting type gives an
        /// empty array.
        /// </summary>
        static string[] GetAll (Func<TypeDefinition, string[]> getter, TypeReference type)
        {
            var typeDefinition = type.Resolve();
            var data = new List<string>();
            if (typeDefinition == null)
            {
                return new string[0];
            }

            data.AddRange(getter(typeDefinition));

            // Stops at a null BaseType, which marks the top of the chain.
            while (true)
            {
                if (typeDefinition == null || typeDefinition.BaseType == null)
                {
                    break;
                }

                typeDefinition = typeDefinition.BaseType.Resolve();
                if (typeDefinition == null)
                {
                    break;
                }
                data.AddRange(getter(typeDefinition));
            }
            return data.ToArray();
        }

        // Checks if there is an [Ignore] attribute on the type or any of it's base types
        static string GetTypeIgnoreReason (TypeReference type)
        {
            // Walks from the type upward and returns the first reason found, so the nearest
            // ignored type wins; null when no type in the resolvable chain is ignored.
            string reason = null;

            while (true) {
                TypeDefinition typeDefinition = type.Resolve ();
                if (typeDefinition == null)
                    break;
                reason = GetIgnoreReason (typeDefinition, "Fixture");

                // if there's no reason for ignoring this base type
                // check base of the base
                if (reason != null)
                    break;
                type = typeDefinition.BaseType;

                if (type == null)
                    break;
            };

            return reason;
        }

        // Checks for the existence of an [Ignore] attribute and provides the reason if present.
        static string GetIgnoreReason(ICustomAttributeProvider attributeProvider, string providerName)
        {
            string ignoreReason = null;
            var attribute = attributeProvider.CustomAttributes
                .FirstOrDefault(a => a.AttributeType.FullName == "NUnit.Framework.IgnoreAttribute");

            if (attribute != null)
            {
                // The first constructor argument is taken as the reason text; providerName is
                // "Fixture" or "Method" here.
                if (attribute.HasConstructorArguments)
                {
                    ignoreReason = string.Format("{0} has been ignored by the [Ignore] attribute. Reason {1}", providerName,
                                                 attribute.ConstructorArguments.First().Value);
                }
                else
                {
                    ignoreReason = string.Format("{0} has been ignored by the [Ignore] attribute", providerName);
                }
            }

            return ignoreReason;
        }

        /// <summary>
        /// Returns the type's own full name plus each base type name up to the first base that
        /// cannot be resolved; a null type gives an empty set.
        /// </summary>
        HashSet<string> GetFullTypeNameIncludingBaseTypeNames(TypeReference type)
        {
            if (type == null)
            {
                return new HashSet<string>();
            }

            var types = new HashSet<string> {type.FullName};
            TypeDefinition walkingType = type.Resolve();
            while (true)
            {
                if (walkingType == null || walkingType.BaseType == null)
                    break;

                // The base name is added before resolving it, so even a base that fails to resolve
                // still appears in the set.
                types.Add(walkingType.BaseType.FullName);
                TypeDefinition baseType = walkingType.BaseType.Resolve();
                if (baseType == null)
                    break;
                walkingType = baseType;
            }
            return types;
        }

        /// <summary>
        /// Recursively collects the type's own methods, then those of each resolvable base, without
        /// filtering by attribute; an overridden method appears once per level that declares it.
        /// </summary>
        MethodDefinition[] GetAllMethods(TypeDefinition type)
        {
            var methods = new List<MethodDefinition>(type.Methods);

            if(type.BaseType != null)
            {
                var baseType = type.BaseType.Resolve();
                if (baseType != null)
                {
                    methods.AddRange(GetAllMethods(baseType));
                }
            }
            return methods.ToArray();
        }
    }
}
