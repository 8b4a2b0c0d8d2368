using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Encodings.Web;

namespace selrivia.CloudCpmputerN.Storage
{
    /// <summary>
    /// 简单的本地存储工具类，类似于HTML5的localStorage
    /// 使用本地文件和JSON格式存储数据
    /// </summary>
    public class LocalStorage
    {
        /// <summary>
        /// The file lives under the roaming AppData folder in "CloudComputer\localStorage.json" and
        /// is shared by every user of LocalStorage and ConfigStorage in this process.
        /// </summary>
        private static readonly string StorageFilePath;
        /// <summary>
        /// Loaded once by the static constructor and then changed in memory. Every write saves the
        /// whole dictionary again. There is no locking, so callers must not use it from several
        /// threads at once.
        /// </summary>
        private static Dictionary<string, string> _storageData;
        private static bool _loadFailed;
        
        /// <summary>
        /// The directory is created before loading, so the first SetItem can write the file without
        /// a separate existence check.
        /// </summary>
        static LocalStorage()
        {
            // 获取应用数据目录
            StorageFilePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "CloudComputer",
                "localStorage.json"
            );

            // 确保目录存在
            var directory = Path.GetDirectoryName(StorageFilePath);
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
            
            // 加载已保存的数据
            _storageData = LoadStorage();
        }

        /// <summary>
        /// 从文件加载存储数据
        /// </summary>
        private static Dictionary<string, string> LoadStorage()
        {
            if (File.Exists(StorageFilePath))
            {
                try
                {
                    string jsonContent = File.ReadAllText(StorageFilePath);
                    // 添加日志查看实际读取到的JSON内容
                    Console.WriteLine("读取到的JSON内容: " + jsonContent);
                    
                    // 自定义反序列化处理，不将值转换为JsonElement对象
                    var options = new JsonSerializerOptions
                    {
                        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                        PropertyNameCaseInsensitive = true
                    };
                    
                    // 先反序列化为Dictionary<string, object>
                    var rawData = JsonSerializer.Deserialize<Dictionary<string, object?>>(jsonContent, options);
                    // 添加日志显示反序列化结果
                    Console.WriteLine($"反序列化成功，数据项数量: {rawData?.Count ?? 0}");
                    
                    // 然后转换为Dictionary<string, string>
                    var result = new Dictionary<string, string>();
                    // "null" as the whole file deserializes to null and ends up as an empty store.
                    if (rawData is not null)
                    {
                        // With object values, System.Text.Json gives JsonElement. ToString on a
                        // string element returns the bare text, and on a number or object it
                        // returns the raw JSON, so non-string values keep their JSON text.
                        foreach (var kvp in rawData)
                        {
                            // 转换值为字符串，处理可能的JsonElement对象
                            var value = kvp.Value?.ToString() ?? "";
                            // 如果值被保存为JSON字符串（带引号），移除引号
                            // A string element is already unquoted by ToString, so quotes it
                            // still has are part of the saved value and are kept.
                            if (kvp.Value is not JsonElement { ValueKind: JsonValueKind.String }
                                && value.StartsWith("\"") && value.EndsWith("\"") && value.Length > 1)
                            {
                                // Strips one pair of surrounding quotes, for example "\"abc\""
                                // becomes "abc". The Length > 1 check keeps a lone "\"" from being
                                // cut to a negative length.
                                value = value.Substring(1, value.Length - 2);
                            }
                            result[kvp.Key] = value;
                            // 添加日志显示每个键值对
                            Console.WriteLine($"键: {kvp.Key}, 值: {value}");
                        }
                    }
                    return result;
                }
                catch (Exception ex)
                {
                    // 如果读取失败，返回空字典
                    Console.WriteLine("加载存储文件失败: " + ex.Message);
                    Console.WriteLine($"异常详情: {ex}");
                    // An unreadable or malformed file gives an empty store. The next save first
                    // copies the file to localStorage.json.bak, so what it held is not lost.
                    _loadFailed = true;
                    return new Dictionary<string, string>();
                }
            }
            else
            {
                // 文件不存在时打印日志
                Console.WriteLine("存储文件不存在: " + StorageFilePath);
            }
            return new Dictionary<string, string>();
        }

        /// <summary>
        /// 保存数据到文件
        /// </summary>
        private static void SaveStorage()
        {
            try
            {
                string jsonContent = JsonSerializer.Serialize(_storageData, new JsonSerializerOptions
                {
                    WriteIndented = true
                });
                // Saving rewrites the whole file. A failure is only written to the console, and
                // the in-memory value stays changed, so memory and disk can differ until the next
                // successful save. A file that could not be loaded is kept as a backup first; while
                // that copy fails, the file is not overwritten.
                if (_loadFailed && File.Exists(StorageFilePath))
                {
                    File.Copy(StorageFilePath, StorageFilePath + ".bak", true);
                    _loadFailed = false;
                }
                File.WriteAllText(StorageFilePath, jsonContent);
            }
            catch (Exception ex)
            {
                Console.WriteLine("保存存储文件失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 存储项的数量
        /// </summary>
        public static int Length => _storageData.Count;

        /// <summary>
        /// 设置存储项
        /// </summary>
        /// <param name="key">键</param>
        /// <param name="value">值</param>
        public static void SetItem(string key, string value)
        {
            _storageData[key] = value;
            SaveStorage();
        }

        /// <summary>
        /// 获取存储项
        /// </summary>
        /// <param name="key">键</param>
        /// <returns>值，如果键不存在则返回null</returns>
        public static string? GetItem(string key)
        {
            return _storageData.TryGetValue(key, out string? value) ? value : null;
        }

        /// <summary>
        /// 根据索引获取存储项的键
        /// </summary>
        /// <param name="index">索引</param>
        /// <returns>键，如果索引超出范围则返回null</returns>
        public static string? Key(int index)
        {
            if (index < 0 || index >= _storageData.Count)
                return null;

            int currentIndex = 0;
            // Key order follows Dictionary enumeration, which is not guaranteed to be insertion
            // order once items have been removed. Indexes are only stable while the store is not
            // changed.
            foreach (string key in _storageData.Keys)
            {
                if (currentIndex == index)
                    return key;
                currentIndex++;
            }
            return null!;
        }

        /// <summary>
        /// 删除存储项
        /// </summary>
        /// <param name="key">键</param>
        public static void RemoveItem(string key)
        {
            if (_storageData.ContainsKey(key))
            {
                _storageData.Remove(key);
                SaveStorage();
            }
        }

        /// <summary>
        /// 清空所有存储项
        /// </summary>
        public static void Clear()
        {
            _storageData.Clear();
            SaveStorage();
        }

        /// <summary>
        /// 获取所有存储项
        /// </summary>
        /// <returns>所有存储项的键值对</returns>
        public static Dictionary<string, string> GetAll()
        {
            // Returns a copy, so callers cannot change the store without going through SetItem and
            // RemoveItem.
            return new Dictionary<string, string>(_storageData);
        }
    }
}
