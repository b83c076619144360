/*
 * Collects test-case and assert-location metadata in memory and writes it as one XML document,
 * TestCasesMeta.xml, through the WriteContent callback passed to the constructor. Test cases are
 * appended with AddTest. The finished-flag name and the failed-assert buffer name and size are set
 * by separate setters. Each assert location gets a sequential ushort ID. Finish reads this state
 * when WriteContent runs its lambda, so setters and Add calls belong before Finish.
 */
using System.Collections.Generic;
using System.Xml;
using AX.Target.Builder.Itf.DebugInfo;

namespace Target.AxUnit
{
    /// <summary>
    /// Provides a location on where a test case was defined.
    /// Important for the visualization of the TestResults
    /// </summary>
    public class TestCaseMeta
    {
        public string? Name { get; internal set; }
        public string? Parameter { get; internal set; }
        public ushort ID { get; internal set; }
        public string? ResultVariable { get; internal set; }

        /// <summary>
        /// When this is null, Finish writes no source-location child for the test case.
        /// </summary>
        public (string file, int line)? SourceLocation { get; internal set; }

        /// <summary>
        /// Chaining to the private constructor makes Parameter start as an empty string, so an
        /// unset parameter is written as parameter="".
        /// </summary>
        public TestCaseMeta(ushort id, string name, string resultVariable) : this()
        {
            ID = id;
            ResultVariable = resultVariable;
            Name = name;
        }

        /// <summary>
        /// Gives each string property a non-null starting value; Finish relies on this through its
        /// null-forgiving operators.
        /// </summary>
        private TestCaseMeta()
        {
            Name = string.Empty;
            ResultVariable = string.Empty;
            Parameter = string.Empty;
        }
    }

    /// <summary>
    /// This class collects all the necessary meta data in one single
    /// use component. This enables us to add multiple xml nodes in one file
    /// </summary>
    internal class TestsMetaCollector : ITestsMetaCollector
    {
        /// <summary>
        /// Name passed to WriteContentFn as the target file name.
        /// </summary>
        private const string TestCasesMetaFile = "TestCasesMeta.xml";

        // ------ Data part -------
        // ##-------
        // Test Case Data
        private IList<TestCaseMeta> Tests = new List<TestCaseMeta>();
        /// <summary>
        /// Assert_Buffer_Size, Assert_buffer_name and FinishedFlagName stay 0 or null until their
        /// setters run.
        /// </summary>
        private int Assert_Buffer_Size;
        private string Assert_buffer_name;
        private string FinishedFlagName;
        // ##-------
        // Assert Data
        private IList<(DebugLocation, ushort)> AssertLocationIdMap = new List<(DebugLocation, ushort)>();


        // ------ Function part ------
        public TestsMetaCollector(WriteContent writeContentFn)
            => WriteContentFn = writeContentFn;

        private WriteContent WriteContentFn { get; }


        public void AddTest(TestCaseMeta testcase) => Tests.Add(testcase);

        public void SetTestsExecutedAddress(string finishedFlagName)
            => FinishedFlagName = finishedFlagName;

        public void Finish()
            => WriteContentFn.Invoke(TestCasesMetaFile, stream =>
            {
                // Produces indented UTF-8 without a byte-order mark and with no XML declaration
                // line.
                var xmlSettings = new XmlWriterSettings()
                {
                    Indent = true,
                    Encoding = new System.Text.UTF8Encoding(false),
                    OmitXmlDeclaration = true
                };
                using XmlWriter writer = XmlWriter.Create(stream, xmlSettings);
                // Every XmlBuilder method returns the same instance, so rootBuilder,
                // testCaseBuilder and the node variables are one object, and each End closes
                // whichever element was opened last.
                var rootBuilder = new XmlBuilder(writer).Start("test-cases-meta");
                var testCaseBuilder = rootBuilder
                    .Start("test-cases")
                    .AddAttr("name", FinishedFlagName);

                foreach (TestCaseMeta tp in Tests)
                {
                    var testCaseNode = testCaseBuilder.Start("test-case");
                    // Attributes must be written before any child element is started, which is why
                    // source-location is started after them.
                    testCaseNode = testCaseNode.AddAttr("id", tp.ID.ToString())
                        .AddAttr("name", tp.Name!)
                        .AddAttr("result-variable", tp.ResultVariable!)
                        .AddAttr("parameter", tp.Parameter!);
                    // For a location of ("a.st", 12), this writes <source-location file="a.st"
                    // line="12"/> inside the test-case element.
                    if (tp.SourceLocation != null)
                    {
                        var srcLocationNode = testCaseNode.Start("source-location")
                            .AddAttr("file", tp.SourceLocation.Value.file)
                            .AddAttr("line", tp.SourceLocation.Value.line.ToString());
                        srcLocationNode.End();
                    }
                    testCaseNode.End();
                }
                // Closes test-cases, so assert-locations becomes its sibling under the root.
                testCaseBuilder.End();

                var assertBuilder = rootBuilder.Start("assert-locations")
                    .AddAttr("variable-name", Assert_buffer_name)
                    .AddAttr("array-size", Assert_Buffer_Size.ToString());

                // Entries come out in insertion order, and each one's id equals its position in
                // the list.
                foreach (var id in AssertLocationIdMap)
                {
                    var assertNode = assertBuilder.Start("location")
                        .AddAttr("id", id.Item2.ToString())
                        .AddAttr("source-name", id.Item1.SourceName)
                        .AddAttr("start-column", id.Item1.StartColumn.ToString())
                        .AddAttr("end-column", id.Item1.EndColumn.ToString())
                        .AddAttr("start-line", id.Item1.StartLine.ToString())
                        .AddAttr("end-line", id.Item1.EndLine.ToString());
                    assertNode.End();
                }
                assertBuilder.End();

                // Closes the root; leaving the lambda disposes the writer, which flushes the
                // output to the stream.
                rootBuilder.End();
            });

        public void SetFailedAssertStorageSize(int arraySize)
            => Assert_Buffer_Size = arraySize;

        public void SetFailedAssertVariableName(string assertBufferName)
            => Assert_buffer_name = assertBufferName;

        /// <summary>
        /// Registers a new Assert to our buffer
        /// </summary>
        /// <param name="debugLocation"></param>
        /// <returns>ID in the array</returns>
        public ushort AddAssertLocation(DebugLocation debugLocation)
        {
            // IDs run from 0 to 65534; the 65536th call finds Count == 0xFFFF and throws rather
            // than let the cast wrap.
            if (AssertLocationIdMap.Count == 0xFFFF)
                throw new System.InvalidOperationException("Exceeded maximum count of asserts");
            // The ID is the count before adding, so the first call returns 0 and the second
            // returns 1.
            ushort id = (ushort)AssertLocationIdMap.Count;
            AssertLocationIdMap.Add((debugLocation, id));
            return id;
        }
    }
}
