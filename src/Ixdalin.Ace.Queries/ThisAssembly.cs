using System;
using System.Diagnostics.CodeAnalysis;
using System.CodeDom.Compiler;

/// <summary>
/// Provides information about this assembly.
/// </summary>
[GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.4.216.537")]
[ExcludeFromCodeCoverage]
static class ThisAssembly {
  /// <summary>
  /// The configuration the assembly was built with.
  /// </summary>
  internal const string AssemblyConfiguration = "Release";

  /// <summary>
  /// The version of the assembly, as specified in source.
  /// </summary>
  internal const string AssemblyVersion = "4.0.39.49246";

  /// <summary>
  /// The version of the assembly file.
  /// </summary>
  internal const string AssemblyFileVersion = "4.0.39.49246";

  /// <summary>
  /// The informational version of the product.
  /// </summary>
  internal const string AssemblyInformationalVersion = "4.0.39+5ec06bcdbc";

  /// <summary>
  /// The full SHA of the Git commit from which this assembly was built.
  /// </summary>
  internal const string GitCommitId = "5ec06bcdbc6bb3e0c9dce4925589a87d29f9bef3";

  /// <summary>
  /// The date and time in UTC of the Git commit from which this assembly was built.
  /// </summary>
  internal static readonly DateTime GitCommitDate = new DateTime(637723282640000000, DateTimeKind.Utc);

  /// <summary>
  /// The name of the assembly.
  /// </summary>
  internal const string AssemblyName = "Ixdalin.Ace.Queries";

  /// <summary>
  /// The title of the assembly.
  /// </summary>
  internal const string AssemblyTitle = "Ixdalin.Ace.Queries";

  /// <summary>
  /// The default namespace of the project.
  /// </summary>
  internal const string RootNamespace = "Ixdalin.Ace.Queries";

  /// <summary>
  /// Whether this is a prelease build.
  /// </summary>
  internal const bool IsPrerelease = false;

  /// <summary>
  /// Whether this build is from a public release branch.
  /// </summary>
  internal const bool IsPublicRelease = false;
}
