/*
 * Keeps the program's choices between runs as user-scoped settings in user.config, through
 * ApplicationSettingsBase. Each property reads and writes the base indexer under its own name, so
 * renaming a property changes its stored key and loses the saved value. Until a value is saved, it
 * comes from the DefaultSettingValue text parsed to the property type: empty text, Windows
 * authentication on, file logging off and profile 0. Changes stay in memory until Save is called
 * on the instance.
 */
using System.Configuration;

namespace KorektorKsef4Ins.Properties
{
    /// <summary>
    /// Ustawienia użytkownika (user.config) zapamiętywane między uruchomieniami programu.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// The single shared instance, passed through Synchronized so it can be used from several
        /// threads.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting, DefaultSettingValue("")]
        public string ServerName
        {
            get => (string)this[nameof(ServerName)];
            set => this[nameof(ServerName)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool UseWindowsAuth
        {
            get => (bool)this[nameof(UseWindowsAuth)];
            set => this[nameof(UseWindowsAuth)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string LoginName
        {
            get => (string)this[nameof(LoginName)];
            set => this[nameof(LoginName)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string EncryptedPassword
        {
            get => (string)this[nameof(EncryptedPassword)];
            set => this[nameof(EncryptedPassword)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string LastDatabase
        {
            get => (string)this[nameof(LastDatabase)];
            set => this[nameof(LastDatabase)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool LogToFile
        {
            get => (bool)this[nameof(LogToFile)];
            set => this[nameof(LogToFile)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string LogFilePath
        {
            get => (string)this[nameof(LogFilePath)];
            set => this[nameof(LogFilePath)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("0")]
        public int LastProfile
        {
            // Kept as an int: 0 to 3 match the ProfileType members, and the default 0 is
            // RachmistrzGT.
            get => (int)this[nameof(LastProfile)];
            set => this[nameof(LastProfile)] = value;
        }
    }
}
