/*
 * Keeps string-keyed settings in a static dictionary mirrored to version.json in the process's
 * current working directory. The static constructor loads the file once before first use, or
 * starts empty if there is no file. Get reads from memory, and Set updates memory and then
 * rewrites the whole file.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Business
{
    /// <summary>
    /// 版本管理器
    /// </summary>
    public class VersionManager
    {
        /// <summary>
        /// 本地数据
        /// </summary>
        private static Dictionary<string, object> dic;

        /// <summary>
        /// JSON保存路径
        /// </summary>
        private static string _savePath;


        /// <summary>
        /// 构造函数
        /// </summary>
        private VersionManager() { }

        /// <summary>
        /// 构造函数
        /// </summary>
        static VersionManager()
        { 
            //初始化版本文件
            InitVersionFile();
        }

        /// <summary>
        /// 获取缓存数据
        /// </summary>
        /// <typeparam name="T">类型</typeparam>
        /// <param name="key">键</param>
        /// <param name="defaultValue">默认值</param>
        /// <returns>值</returns>
        public static T Get<T>(string key, T defaultValue)
        {
            if (dic.ContainsKey(key))
            {
                // Json.NET loads whole numbers as long, so ChangeType bridges the stored type: a
                // saved 3 read with Get<int> comes back as int 3.
                return (T)System.Convert.ChangeType(dic[key], typeof(T));
            }

            return defaultValue;
        }

        /// <summary>
        /// 设置缓存数据
        /// </summary>
        /// <param name="key">键</param>
        /// <param name="value">值</param>
        public static void Set(string key, object value)
        {
            dic[key] = value;

            // Every Set serializes the full dictionary, so the file holds all keys currently in
            // memory, not just the changed one.
            string json = JsonConvert.SerializeObject(dic);
            File.WriteAllText(_savePath, json);
        }

        /// <summary>
        /// 初始化版本文件
        /// </summary>
        private static void InitVersionFile()
        {
            _savePath = Path.Combine(System.Environment.CurrentDirectory, "version.json");

            if (File.Exists(_savePath))
            {
                dic = JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(_savePath));

                return;
            }

            dic = new Dictionary<string, object>();
        }
    }
}
