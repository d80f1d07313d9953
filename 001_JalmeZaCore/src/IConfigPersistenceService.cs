namespace JalmeZa.Core;
public interface IConfigPersistenceService
{
    Task SaveAsync(ConfigurationModel model, string filePath);
    Task<ConfigurationModel> LoadAsync(string filePath);
    ConfigurationModel GetDefaultConfiguration();
    /// <summary>
    /// The default ignores targetModel and just loads from the file.
    /// </summary>
    public Task<ConfigurationModel> LoadAsync(ConfigurationModel targetModel, string filePath) => LoadAsync(filePath);
}
