/*
 * Base class for bindable view models, where Set stores a value and notifies only on real changes,
 * naming the calling property automatically.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Kea.UI
{
  public abstract class ViewModelBase : INotifyPropertyChanged
  {
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void Raise([CallerMemberName] string? propertyName = null)
      => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
      // An equal value returns false and raises no event.
      if (Equals(field, value))
        return false;

      field = value;
      Raise(propertyName);
      return true;
    }
  }
}
