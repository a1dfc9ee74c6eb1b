/*
 * String key-value storage contract whose reads accept an optional default value.
 */
namespace RALDATIA.Shared.Interfaces;

public interface IApplicationStorage
{
    string? GetValue(string key, string? defaultValue = null);
    void SetValue(string key, string? value);
}
