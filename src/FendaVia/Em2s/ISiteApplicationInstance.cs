namespace FendaVia.Em2s;

/// <summary>
/// The running application that hands services to the repositories; the caller provides it.
/// </summary>
public interface ISiteApplicationInstance
{
    /// <summary>Gets the service of type <typeparamref name="T"/>.</summary>
    T GetService<T>();
}
