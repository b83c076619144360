using AX.Target.Builder.Itf;

namespace Target.AxUnit
{
    internal delegate void ActionAtDeclaration(IFunction func);
    internal delegate void ActionAtLocation(IFunction func, (string file, int line) declarationLocation);

    /// <summary>
    /// Numbering starts at 1, so 0 is not a valid comparer id.
    /// </summary>
    public enum ComparerTypeID : ushort
    {
        Equal = 1,
        NotEqual = 2,
        GreaterThan = 3,
        LessThan = 4,
    }

    /// <summary>
    /// This interface provides methods to collect coverage information during a call to 
    /// <see cref="Instrumentation.CreateInstrumentedModule(AX.Target.Builder.Itf.IModule, AX.Target.Builder.Itf.IModule?)"/>
    /// </summary>
    internal interface ICoverageMetaCollector
    {
        void Finish();

        /// <summary>
        /// Returns a callback that receives the tracepoint's location once it is known.
        /// </summary>
        System.Action<Location> AddTracePoint(IFunction function, string tracePoint);
        void AddFunctionLocation(IFunction function, Location location);
    }
}
