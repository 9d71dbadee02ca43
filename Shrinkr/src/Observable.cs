/*
 * A base class for view models that raises PropertyChanged only when a value really changes.
 */
using System.ComponentModel;

namespace Shrinkr;

public abstract class Observable : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Returns false and raises no event when the values are equal, using
    /// EqualityComparer&lt;T&gt;.Default. CallerMemberName supplies the name of the calling
    /// property.
    /// </summary>
    protected bool Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }

    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
