/*
 * Gathers per-function coverage metadata during instrumentation and writes it out as XML at the
 * end. Functions are keyed by their IFunction, and each holds a declaration location and a list of
 * basic blocks. Each basic block holds a trace point name plus a location list that it shares with
 * a closure handed back to the caller. Finish serializes all of it to CoverageMeta.xml through the
 * supplied write delegate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using AX.Target.Builder.Itf;

namespace Target.AxUnit
{
    /// <summary>
    /// Describes a basic block that has a tracepoint.
    /// </summary>
    class BasicBlockInfo
    {
        /// <summary>
        /// The trace point name, exactly as passed to AddTracePoint.
        /// </summary>
        public string TracePointName { get; private set; }
        /// <summary>
        /// A collection of <see cref="Location"/>s covered once the basic block is executed.
        /// We create multiple locations as in case of a larger basic block, we want to record the code coverage per row of code.
        /// </summary>
        public IList<Location> CodeLocations { get; private set; }

        /// <summary>
        /// The list is kept by reference, so locations appended later through the action returned
        /// from AddTracePoint show up here.
        /// </summary>
        public BasicBlockInfo(string tracePointName, IList<Location> codeLocations)
        {
            TracePointName = tracePointName;
            CodeLocations = codeLocations;
        }
    }

    class CoverageMetaCollector : ICoverageMetaCollector
    {
        /// <summary>
        /// File name passed to the write delegate.
        /// </summary>
        const String CoverageMetaFile = "CoverageMeta.xml";

        private WriteContent WriteContentFn { get; }
        private String ArrayName { get; }

        /// <summary>
        /// Filled on demand by GetFunctionInfo from both location and trace point calls; its
        /// enumeration order sets the order of the Function elements.
        /// </summary>
        private IDictionary<IFunction, FunctionInfo> FunctionData { get; } = new Dictionary<IFunction, FunctionInfo>();

        public CoverageMetaCollector(WriteContent writeContentFn, String arrayName)
        {
            WriteContentFn = writeContentFn;
            ArrayName = arrayName;
        }

        private FunctionInfo GetFunctionInfo(IFunction function)
        {
            // Creates the entry on first request, named from the function's full name, so
            // AddFunctionLocation and AddTracePoint may arrive in either order.
            if (!FunctionData.TryGetValue(function, out FunctionInfo functionInfo))
            {
                functionInfo = new FunctionInfo(function.Name.ToString());
                FunctionData.Add(function, functionInfo);
            }

            return functionInfo;
        }

        public void AddFunctionLocation(IFunction function, Location location)
        {
            var functionInfo = GetFunctionInfo(function);
            // A later call for the same function overwrites the earlier location.
            functionInfo.Location = location;
        }

        public Action<Location> AddTracePoint(IFunction function, String tracePointName)
        {
            var functionInfo = GetFunctionInfo(function);
            var locationList = new List<Location>();
            functionInfo.BasicBlocks.Add(new BasicBlockInfo(tracePointName, locationList));

            // The action closes over this block's own list, so it appends only to this trace
            // point. Calling it twice yields two Location elements under the trace point.
            Action<Location> setLocation = (location) => { locationList.Add(location); };
            return setLocation;
        }

        public void Finish()
        {
            WriteContentFn(CoverageMetaFile, (Stream stream) =>
            {
                // UTF-8 without a byte order mark, indented, and with no XML declaration.
                using (var xmlWriter = XmlWriter.Create(stream, new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false), OmitXmlDeclaration = true }))
                {
                    var xmlBuilder = new XmlBuilder(xmlWriter);
                    xmlBuilder.Start("CoverageMeta");
                    {
                        var metaDataBuilder = xmlBuilder.Start("MetaData");
                        // Records the trace array name so that stored values can be matched to
                        // these trace points; the format version is fixed at 1.
                        metaDataBuilder.AddAttr("TracePointArray", ArrayName);
                        metaDataBuilder.AddAttr("Version", "1");
                        metaDataBuilder.End();
                    }

                    foreach (var entry in FunctionData)
                    {
                        // Function element carrying the name plus the start line and source file
                        // of the location set by AddFunctionLocation.
                        var functionBuilder = xmlBuilder.Start("Function")
                            .AddAttr("Name", entry.Value.Name)
                            .AddAttr("StartLine", entry.Value.Location.StartLine.ToString())
                            .AddAttr("SourceName", entry.Value.Location.SourceName);

                        foreach (var basicBlockInfo in entry.Value.BasicBlocks)
                        {
                            var tracePointBuilder = xmlBuilder.Start("TracePoint")
                                .AddAttr("Name", basicBlockInfo.TracePointName);

                            // Each recorded location becomes a Location element; a block with none
                            // still gets an empty TracePoint element.
                            foreach (var location in basicBlockInfo.CodeLocations)
                            {
                                tracePointBuilder.Start("Location")
                                    .AddAttr("SourceName", location.SourceName)
                                    .AddAttr("StartLine", location.StartLine.ToString())
                                    .AddAttr("EndLine", location.EndLine.ToString())
                                    .AddAttr("StartColumn", location.StartColumn.ToString())
                                    .AddAttr("EndColumn", location.EndColumn.ToString())
                                    .End();
                            }
                            tracePointBuilder.End();
                        }

                        // Closes the Function element; the final End after the loop closes the
                        // CoverageMeta root.
                        xmlBuilder.End();
                    }

                    xmlBuilder.End();
                }
            });
        }
    }
}
