/*
 * Gives a log record an Action name that a tracker receives.
 */
namespace Kea.Shared
{
    public interface ILogData { string Action { get; set; } }
}
