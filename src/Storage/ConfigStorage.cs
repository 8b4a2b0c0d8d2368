using System.Collections.Generic;

namespace selrivia.CloudCpmputerN.Storage
{
    /// <summary>
    /// 配置存储类，用于管理应用设置，基于LocalStorage实现
    /// </summary>
    public class ConfigStorage : LocalStorage
    {
        /// <summary>
        /// 保存设置到存储中
        /// </summary>
        /// <param name="key">设置键</param>
        /// <param name="value">设置值</param>
        public static void SetValue(string key, object value)
        {
            // Values are stored as ToString() text, and null becomes an empty string, so the
            // original type is lost. For example, true reads back as the string "True".
            SetItem(key, value?.ToString() ?? "");
        }
        
        /// <summary>
        /// 从存储中获取单个设置的值
        /// </summary>
        /// <param name="key">设置键</param>
        /// <returns>设置值</returns>
        public static object? GetValue(string key)
        {
            // Always returns a string or null, whatever type was passed to SetValue.
            return GetItem(key);
        }
        
        /// <summary>
        /// 加载所有设置
        /// </summary>
        /// <returns>包含所有设置的字典</returns>
        public static Dictionary<string, object> GetAllConfig()
        {
            var result = new Dictionary<string, object>();
            // Every value is a string even though the dictionary is typed object.
            foreach (var kvp in GetAll())
            {
                result[kvp.Key] = kvp.Value;
            }
            return result;
        }
        
        /// <summary>
        /// 从存储中移除单个设置
        /// </summary>
        /// <param name="key">设置键</param>
        public static void RemoveValue(string key)
        {
            RemoveItem(key);
        }
        
        /// <summary>
        /// 清除所有存储的设置
        /// </summary>
        public static void ClearAll()
        {
            Clear();
        }
    }
}
