/*
 * Declares async logging of text, an exception or both, with optional key-value pairs.
 */
using System.Threading.Tasks;

namespace Kea.Shared
{
    public interface ILogger
    {
        Task<bool> Log(string line, params object[] keyValues);
        Task<bool> Log(string line, System.Exception ex, params object[] keyValues);
        Task<bool> Log(System.Exception ex, params object[] keyValues);
    }
}
