/*
 * Unknown is 0, so default(ResolverConfigurationErrorType) reads as Unknown.
 */
namespace Soltenor.Core.ResolverHost.Exceptions;

public enum ResolverConfigurationErrorType
{
    Unknown = 0,
    FileNotFound = 1,
    ParseError = 2,
    AccessDenied = 3,
    IoError = 4
}
