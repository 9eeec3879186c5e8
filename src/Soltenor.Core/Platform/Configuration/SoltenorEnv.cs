/*
 * Selects between exactly two environments: OTE and Production.
 */
namespace Soltenor.Core.Platform.Configuration;

public enum SoltenorEnv
{
    OTE,
    Production,
}
