/*
 * Immutable source range that is set once in a constructor; the parameterless form gives an empty
 * source name and all four positions zero.
 */
namespace Target.AxUnit
{
    /**
     * A range in a source file.
     */
    public class Location
    {
        /// <summary>
        /// The parameter order is end column and end line first, then start column and start line.
        /// </summary>
        public Location(string sourceName, int endColumn, int endLine, int startColumn, int startLine)
        {
            this.SourceName = sourceName;
            this.EndColumn = endColumn;
            this.EndLine = endLine;
            this.StartColumn = startColumn;
            this.StartLine = startLine;
        }

        public Location()
        {
            this.SourceName = string.Empty;
            this.EndColumn = 0;
            this.EndLine = 0;
            this.StartLine = 0;
            this.StartColumn = 0;
        }

        public string SourceName { get; }
        public int EndColumn { get; }
        public int EndLine { get; }
        public int StartColumn { get; }
        public int StartLine { get; }
    }
}
