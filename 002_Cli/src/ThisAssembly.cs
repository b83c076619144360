/// <summary>
/// Provides programmatic access to property values that describe the target.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Nerdbank.GitVersioning.Tasks", "3.4.255.64262")]
[global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute()]
internal static class ThisAssembly {
    
    /// <summary>
    /// Gets the configuration. For example, 'Debug' or 'Release'.
    /// </summary>
    internal const string AssemblyConfiguration = "Debug";
    
    /// <summary>
    /// Gets the commit that this Git repo points to. May be <c>null</c> if no suitable Git metadata is available.
    /// </summary>
    internal const string GitCommitId = "ac8c06c92a2754350ba350107823b60d28d6390e";
    
    /// <summary>
    /// Gets the date and time of the commit HEAD points to. May be <c>null</c> if no suitable Git metadata is available.
    /// </summary>
    internal static readonly System.DateTime GitCommitDate = new System.DateTime(637837313780000000, System.DateTimeKind.Utc);
    
    /// <summary>
    /// Gets the name of the assembly.
    /// </summary>
    internal const string AssemblyName = "Target.AxUnit.CLI.BackendPlugin";
    
    /// <summary>
    /// Gets the title of the assembly.
    /// </summary>
    internal const string AssemblyTitle = "Target.AxUnit.CLI.BackendPlugin";
    
    /// <summary>
    /// Gets the major.minor.build version number (without '&apos;v&apos;-prefix and post-release suffix)
    /// </summary>
    internal const string AssemblyVersion = "1.5.0.0";
    
    /// <summary>
    /// Gets the whole version number (e.g. '1.0.123.456'), with optional build metadata suffix if available (e.g. &apos;Beta3&apos;, '&apos;Beta3+commitid&apos;), 
    /// but without the '&apos;v&apos;-prefix.
    /// </summary>
    internal const string AssemblyInformationalVersion = "1.5.4647+ac8c06c92a";
    
    /// <summary>
    /// Gets the file version. This is usually the most complete version number of the package, with build number (e.g. '1.0.123.456').
    /// </summary>
    internal const string AssemblyFileVersion = "1.5.4647.36012";
    
    /// <summary>
    /// Gets a value indicating whether the package version is considered a pre-release. 
    /// </summary>
    internal const bool IsPrerelease = false;
    
    /// <summary>
    /// Gets the root namespace of the assembly.
    /// </summary>
    internal const string RootNamespace = "Target.AxUnit.CLI.BackendPlugin";
    
    /// <summary>
    /// Gets a value indicating whether the current source is considered as a public release.
    /// </summary>
    internal const bool IsPublicRelease = true;
}
