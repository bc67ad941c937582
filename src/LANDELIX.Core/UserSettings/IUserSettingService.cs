/*
 * Holds the current UserSetting in Value, with Load and Save methods.
 */
namespace LANDELIX.Core.UserSettings;

public interface IUserSettingService
{
    UserSetting Value { get; }

    void Load();
    void Save();
}
