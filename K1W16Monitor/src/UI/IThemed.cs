/*
 * Contract for UI objects that restyle themselves from a Theme.
 */
namespace K1W16Monitor.UI;

public interface IThemed
{
    void ApplyTheme(Theme theme);
}
