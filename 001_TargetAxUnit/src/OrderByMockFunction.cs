using AxUnit.Analyzer;
using AxUnit.Analyzer.Mocking;
using System;
using System.Collections.Generic;
using System.Text;

namespace Target.AxUnit
{
  /// <summary>
  /// Orders mocks by a text key built from name, return type and parameters, so equal declarations
  /// compare as zero and the order never depends on culture.
  /// </summary>
  public class OrderByMockFunction : IComparer<global::AxUnit.Analyzer.Mocking.MockInformation>
  {
    /// <summary>
    /// Compares the possibly null first and the possibly null second mock based on their MockFnDeclaration 
    /// first to compare their names and only second compair their types.
    /// </summary>
    /// <inheritdoc />
    public int Compare(global::AxUnit.Analyzer.Mocking.MockInformation x, global::AxUnit.Analyzer.Mocking.MockInformation y)
    {
      string xs = Stringify(x?.MockFnDeclaration);
      string ys = Stringify(y?.MockFnDeclaration);
      return String.Compare(xs, ys, StringComparison.Ordinal);
    }

    private string Stringify(IAxUnitFunctionDeclaration functionDeclaration)
    {
      // A missing declaration becomes the key "null", so it sorts among other names instead of
      // throwing.
      if(functionDeclaration == null) return "null";
      StringBuilder builder = new StringBuilder();
      builder.Append(functionDeclaration.Name).Append(",").Append(functionDeclaration.ReturnTypeName);
      foreach((string, string) parameter in functionDeclaration.Parameters)
      {
        builder.Append(",").Append(parameter.Item1).Append(":").Append(parameter.Item2);
      }
      return builder.ToString();
    }

  }
}
