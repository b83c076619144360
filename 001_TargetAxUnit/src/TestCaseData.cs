using AxUnit.Analyzer;
using System.Collections.Generic;

namespace Target.AxUnit
{

  public class TestCaseData
  {
    public string TestMethodName { get; }
    public string ParameterString { get; }
    public virtual IEnumerable<AxUnitParameterDeclaration> Parameters { get; }
    public (string FilePath, int LineNumber) SourceLocation { get; }

    public TestCaseData(AxUnitTestDeclaration testMethod, AxUnitPragma pragmaData)
    {
      TestMethodName = testMethod.TestMethodName;
      SourceLocation = (testMethod.FileName, testMethod.Line);
      ParameterString = pragmaData.PragmaText;
      Parameters = pragmaData.Parameters;
    }
  }
}
