using System.Reflection;

namespace Soltenor.Core.Platform.Configuration;

public static class BuildEnvironment
{
    /// <summary>
    /// Must match the AssemblyMetadata key stamped by the csproj; renaming either side makes every
    /// startup throw.
    /// </summary>
    public const string MetadataKey = "SoltenorEnvironment";

    // Raw resolution of a binary's single-axis target: the
    // AssemblyMetadata("SoltenorEnvironment") value stamped by the Env
    // AssemblyAttribute ItemGroup, carrying the "OTE" / "Production"
    // fragments.
    public static string ResolveName(Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(assembly);

        // If several attributes share the key, only the first counts.
        var metadata = assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key == MetadataKey);

        var value = metadata?.Value;
        // A missing attribute and a blank value are handled alike, so whitespace never reaches
        // enum parsing.
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new InvalidOperationException(
                $"Assembly '{assembly.GetName().Name}' has no '{MetadataKey}' metadata. " +
                $"It must be built with the Env AssemblyAttribute ItemGroup in its csproj (-p:Env=OTE|Production).");
        }

        return value;
    }

    // Resolves the fragment into the SoltenorEnv enum (case-insensitive). Unknown
    // values throw — a binary built with a typo'd -p:Env= must fail loudly at
    // startup rather than silently run against production settings.
    public static SoltenorEnv Resolve(Assembly assembly)
    {
        var value = ResolveName(assembly);
        if (!Enum.TryParse<SoltenorEnv>(value, ignoreCase: true, out var env))
        {
            throw new InvalidOperationException(
                $"'{value}' is not a known environment. Expected one of: {string.Join(", ", Enum.GetNames<SoltenorEnv>())}.");
        }

        return env;
    }
}
