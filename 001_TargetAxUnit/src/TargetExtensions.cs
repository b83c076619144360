using System;

namespace Target.AxUnit
{
  /// <summary> Extensions to the Analyzer classes to make them work with the target builder.
  /// </summary>
  internal static class TargetExtensions
  {

    /// <summary> Converts the old mocking target enum to the new one. Need to be in this project, because it is
    ///  the only one with access to the new Enum. Is internal, because it should not be needed outside of this lib.
    /// </summary>
    /// <param name="mockingTarget"> The value to convert. </param>
    /// <returns> The same value, but using the new enum. </returns>
    public static MockingTarget AsTarget(this global::AxUnit.Analyzer.Mocking.MockingTarget mockingTarget)
    {
      // Maps the analyzer's mock kinds onto the builder's own kinds: function block to Fb,
      // function to Fc, method to Method.
      switch(mockingTarget)
      {
        case global::AxUnit.Analyzer.Mocking.MockingTarget.FunctionBlock:
          return MockingTarget.Fb;
        case global::AxUnit.Analyzer.Mocking.MockingTarget.Function:
          return MockingTarget.Fc;
        case global::AxUnit.Analyzer.Mocking.MockingTarget.Method:
          return MockingTarget.Method;
        // Any value outside these three cases, such as a kind added to the analyzer later or a
        // cast integer, throws rather than mapping silently.
        default:
          throw new ArgumentException("Unknown value of argument", nameof(mockingTarget));
      }
    }

  }
}
