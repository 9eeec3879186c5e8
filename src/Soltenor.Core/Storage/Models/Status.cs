/*
 * Two record states, numbered implicitly: Blocked is 0 and Scanned is 1.
 */
namespace Soltenor.Core.Storage.Models
{
    public enum Status { Blocked, Scanned }
}
