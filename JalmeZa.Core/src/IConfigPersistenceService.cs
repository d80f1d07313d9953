namespace JalmeZa.Core;
public interface IConfigPersistenceService
{
    Task SaveAsync(ConfigurationModel model, string filePath);
    Task<ConfigurationModel> LoadAsync(string filePath);
    ConfigurationModel GetDefaultConfiguration();
}

public static class ConfigPersistenceServiceExtensions
{
    /// <summary>
    /// Ignores targetModel and just loads from the file (net48 has no default interface methods,
    /// so this overload lives here).
    /// </summary>
    public static Task<ConfigurationModel> LoadAsync(this IConfigPersistenceService service, ConfigurationModel targetModel, string filePath)
        => service.LoadAsync(filePath);
}
