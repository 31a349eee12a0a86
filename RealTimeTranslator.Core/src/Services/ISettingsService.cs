/*
 * Saves application settings and decrypts the API key held in a given settings object.
 */
using System.Threading.Tasks;
using RealTimeTranslator.Core.Models;

namespace RealTimeTranslator.Core.Services;

public interface ISettingsService
{
    Task SaveAsync(AppSettings settings);
    void DecryptApiKey(AppSettings settings);
}
