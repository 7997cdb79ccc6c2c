/*
 * Saves, loads and lists named JSON files of trade-pair settings in a relative "Settings" folder,
 * using System.Text.Json. GetFilePath turns a bare name into a path inside that folder. Failures
 * are shown in a message box, so callers see only a bool, a null collection or an empty list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using System.Windows;

namespace BingXTrader
{
    public static class SettingsManager
    {
        private const string DefaultSettingsFolder = "Settings";
        private const string DefaultFileName = "TradePairSettings.json";

        /// <summary>
        /// Writes the whole collection as indented JSON, replacing any existing file; returns false
        /// after showing the error.
        /// </summary>
        public static bool SaveTradePairSettings(ObservableCollection<TradePairSettings> settings, string fileName = null)
        {
            try
            {
                EnsureDirectoryExists();
                
                var filePath = GetFilePath(fileName);
                var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions
                {
                    WriteIndented = true
                });
                
                File.WriteAllText(filePath, json);
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка при сохранении настроек: {ex.Message}", 
                              "Ошибка сохранения", 
                              MessageBoxButton.OK, 
                              MessageBoxImage.Error);
                return false;
            }
        }

        /// <summary>
        /// A missing file gives an empty collection, but read or parse errors give null after the
        /// message box, so callers must tell the two apart. A file holding a literal null also ends
        /// in null, because the collection constructor throws on a null list.
        /// </summary>
        public static ObservableCollection<TradePairSettings> LoadTradePairSettings(string fileName = null)
        {
            try
            {
                var filePath = GetFilePath(fileName);
                
                if (!File.Exists(filePath))
                    return new ObservableCollection<TradePairSettings>();
                
                var json = File.ReadAllText(filePath);
                var settings = JsonSerializer.Deserialize<List<TradePairSettings>>(json);
                
                return new ObservableCollection<TradePairSettings>(settings);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка при загрузке настроек: {ex.Message}", 
                              "Ошибка загрузки", 
                              MessageBoxButton.OK, 
                              MessageBoxImage.Error);
                return null;
            }
        }

        /// <summary>
        /// Returns names without extension, so "Settings/scalp.json" yields "scalp", which
        /// GetFilePath maps back to the same path. Any error gives an empty list without a message.
        /// </summary>
        public static List<string> GetAvailableSettingsFiles()
        {
            try
            {
                EnsureDirectoryExists();
                
                var files = Directory.GetFiles(DefaultSettingsFolder, "*.json");
                var result = new List<string>(files.Length);
                
                foreach (var file in files)
                {
                    result.Add(Path.GetFileNameWithoutExtension(file));
                }
                
                return result;
            }
            catch
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// A null or empty name picks the default file. ".json" is appended unless the name already
        /// ends with it in any letter case, so "scalp" becomes "scalp.json" while "scalp.JSON" is
        /// kept as is.
        /// </summary>
        private static string GetFilePath(string fileName)
        {
            fileName = string.IsNullOrEmpty(fileName) ? DefaultFileName : fileName;
            if (!fileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                fileName += ".json";
                
            return Path.Combine(DefaultSettingsFolder, fileName);
        }

        /// <summary>
        /// Only saving and listing create the folder; loading checks for the file instead.
        /// </summary>
        private static void EnsureDirectoryExists()
        {
            if (!Directory.Exists(DefaultSettingsFolder))
                Directory.CreateDirectory(DefaultSettingsFolder);
        }
    }
}
