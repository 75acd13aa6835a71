/*
 * Exposes one shared, stateless instance, though the public constructor still allows others.
 */
namespace Kea.UI
{
  public class SessionCache
  {
    public static SessionCache Instance { get; } = new SessionCache();

    public SessionCache() { }
  }
}
