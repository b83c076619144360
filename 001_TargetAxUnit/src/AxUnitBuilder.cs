/*
 * Builds modules for a test build by wrapping the next builder's modules and wiring
 * instrumentation into them. AddModule asks the next builder for the real module, registers a few
 * scalar debug types, and reads the tests and mock descriptions from the analyzer result stored by
 * SetData. It then registers the coverage, assertion, mocking and test-environment handlers on one
 * InstrumentationCallbacks object, which the returned AxUnitModule wrapper holds. SetData must be
 * called before AddModule for tests to be picked up; otherwise AddModule reads the default result
 * created with the builder.
 */
using AX.Target.Builder.Itf;
using AxUnit.Analyzer;
using AxUnit.Analyzer.Mocking;
using System;
using System.Linq;

namespace Target.AxUnit
{
    public class AxUnitBuilder : IBuilder, IBuilderWithTargetData
    {
        private TestStates InitialTestState { get; }
        private IBuilder NextBuilder { get; }
        public AxUnitBuilderSettings Settings { get; }
        private WriteContent WriteContentFn { get; }
        public string ResultName => "AxUnitAnalyzerResult";

        public AxUnitBuilder(
            IBuilder nextBuilder,
            AxUnitBuilderSettings    settings,
            WriteContent writeContentFn,
            TestStates initialTestState = TestStates.Skip
            )
        {
            InitialTestState = initialTestState;
            // nextBuilder and writeContentFn are checked here. settings is stored as given, so a
            // null value only fails later, when AddModule reads CreateCoverage.
            NextBuilder = nextBuilder ?? throw new ArgumentNullException(nameof(nextBuilder));
            Settings = settings;
            WriteContentFn = writeContentFn ?? throw new ArgumentNullException(nameof(writeContentFn));
        }

        public IModule AddModule(in FullyQualifiedName name)
        {
            var module = NextBuilder.AddModule(name);
            var debugInfoBuilder = module.GetDebugInfoBuilder();
            // Each scalar type is registered under its own ToString() as the name.
            debugInfoBuilder.GetRootScope().AddScalarDI(module.TypeSystem.Bool, module.TypeSystem.Bool.ToString());
            debugInfoBuilder.GetRootScope().AddScalarDI(module.TypeSystem.Int16, module.TypeSystem.Int16.ToString());
            debugInfoBuilder.GetRootScope().AddScalarDI(module.TypeSystem.UInt8, module.TypeSystem.UInt8.ToString());
            // Because creation is lazy, the global is only added to the module if a handler reads
            // Value. The assertion emitter and the test-environment generator share this Lazy, so
            // both use one variable.
            var globalAssertValue = new Lazy<IValue>(() => module.CreateGlobalVariable("GlobalAssertValue", module.TypeSystem.Bool));
            var instrumentationCallbacks = new InstrumentationCallbacks();
            var testEnvironmentGeneratorCallbacks = new TestEnvironmentGeneratorCallbacks();

            var axunitModule = new AxUnitModule(module, instrumentationCallbacks);

            // A result with errors, or one lacking the requested value, yields an empty sequence,
            // so the handlers still register but find no tests or mocks.
            var tests = this.m_AnalyzerResult.HasErrors || !m_AnalyzerResult.TryGetValue<System.Collections.Generic.IEnumerable<AxUnitTestDeclaration>>(out var t) ? Array.Empty<AxUnitTestDeclaration>() : t;
            var mockInformation = this.m_AnalyzerResult.HasErrors || !m_AnalyzerResult.TryGetValue<System.Collections.Generic.IEnumerable<global::AxUnit.Analyzer.Mocking.MockInformation>>(out var m) ? Array.Empty<global::AxUnit.Analyzer.Mocking.MockInformation>() : m;
            var testsMetaCollector = new TestsMetaCollector(WriteContentFn);
            var assertCount = tests.SelectMany(tc => tc.Pragmas).Count();

            // Coverage probes are registered only when the settings ask for them, and ahead of the
            // other handlers.
            if (Settings.CreateCoverage)
                CoverageProbesInjector.Register(instrumentationCallbacks, module, WriteContentFn);

            AssertIntrinsicEmitter.Register(instrumentationCallbacks, module, globalAssertValue, assertCount, testEnvironmentGeneratorCallbacks, testsMetaCollector);
            MockingInstrumentation.Register(instrumentationCallbacks, module, mockInformation, testEnvironmentGeneratorCallbacks);
            TestEnvironmentGenerator.Register(instrumentationCallbacks, tests, testsMetaCollector, module, globalAssertValue, InitialTestState, testEnvironmentGeneratorCallbacks);
            // The collector's Finish runs when the shared callbacks raise their finish event.
            instrumentationCallbacks.OnFinishEvent += testsMetaCollector.Finish;

            return axunitModule;
        }

        public string TargetId => NextBuilder.TargetId;

        public SemanticVersioning.Version AbiVersion => NextBuilder.AbiVersion;

        private IAxUnitAnalyzerResult m_AnalyzerResult = new AxUnitAnalyzerResult();
        /// <summary>
        /// Replaces the default result. An object of any other type makes the cast throw
        /// InvalidCastException.
        /// </summary>
        public void SetData(object result) => m_AnalyzerResult = (IAxUnitAnalyzerResult)result;

        /// <summary>
        /// The explicit interface member forwards to the public AddModule.
        /// </summary>
        IModule IBuilder.AddModule(in FullyQualifiedName fullyQualifiedName) => AddModule(in fullyQualifiedName);
    }
}
