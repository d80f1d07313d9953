/*
 * Declares a theme mode choice and a settings service holding the user's language.
 */
namespace JalmeZa.Core;

public enum ThemeMode
{
    System = 0,
    Light = 1,
    Dark = 2
}

public interface ISettingsService
{
    string UserLanguage { get; set; }
}
