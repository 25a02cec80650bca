/*
 * Async string key-value store for settings; a missing key may yield null.
 */
namespace DalteTix.Application.Interfaces;

public interface IAppSettingsRepository
{
    Task<string?> GetAsync(string key);
    Task SetAsync(string key, string value);
}
