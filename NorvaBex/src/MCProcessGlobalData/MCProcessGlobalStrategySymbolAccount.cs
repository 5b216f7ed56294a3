/*
 * Keeps two per-process key/value tables, account info and order group, backed by one cfg file in
 * the application base directory with one section for each. Inserts write the file first and then
 * the in-memory cache. Loads return a cached value when there is one; otherwise they read the file
 * without caching the result. All four methods serialize on one static lock, and they swallow
 * every exception: inserts fail silently and loads return "err".
 */
using System;

namespace MCProcessGlobalData
{
    public class MCProcessGlobalStrategySymbolAccount
    {
        /// <summary>
        /// One lock is shared by all four methods, so file access and both caches are never touched
        /// by two of them at once within the process.
        /// </summary>
        private static object processLocker = new object();
        /// <summary>
        /// Holds only values written through InsertAccountInfoData in this process. Loading from
        /// the file never fills it.
        /// </summary>
        private static ThreadSafeDictionary<string, string> _strategySymbolAccountInfos = new ThreadSafeDictionary<string, string>();
        private static ThreadSafeDictionary<string, string> _strategySymbolOrderGroups = new ThreadSafeDictionary<string, string>();

        /// <summary>
        /// 寫入策略帳戶附加資訊,此方法已經支援DLL交握訊息
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        public static void InsertAccountInfoData(string key, string value)
        {
            try
            {
                lock (processLocker)
                {
                    string inifilepath = AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "\\MCStrategySymbolAdditionalData.cfg";
                    IniFile ini = new IniFile(inifilepath, true);

                    // If WriteValue throws, the cache line below is skipped, so a later load still
                    // falls back to the file.
                    ini.WriteValue("StrategySymbolAdditionalData", key, value); // 使用DLL目錄,讓DLL訊息存進夾在程式中的INI中方便管理

                    _strategySymbolAccountInfos[key] = value;
                }
            }
            catch { }
        }

        /// <summary>
        /// 取出策略帳戶附加資訊
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static string LoadAccountInfoData(string key)
        {
            try
            {
                lock (processLocker)
                {
                    string value = "";
                    // A cached key wins over the file even if the file changed later. A missing
                    // key falls through to the file, whose default is an empty string. So "" means
                    // the key is absent and "err" means an exception was thrown.
                    if (_strategySymbolAccountInfos.TryGetValue(key, out value))
                        return value;

                    string inifilepath = AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "\\MCStrategySymbolAdditionalData.cfg";
                    IniFile ini = new IniFile(inifilepath, true);

                    return ini.GetValue("StrategySymbolAdditionalData", key, "");
                }
            }
            catch
            {
                return "err";
            }
        }

        /// <summary>
        /// 寫入策略訂單分類資訊,此方法已經支援DLL交握訊息
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        public static void InsertOrderGroupData(string key, string value)
        {
            try
            {
                lock (processLocker)
                {
                    string inifilepath = AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "\\MCStrategySymbolAdditionalData.cfg";
                    IniFile ini = new IniFile(inifilepath, true);

                    // If this write throws, the order-group cache is left unchanged.
                    ini.WriteValue("StrategySymbolOrderGroupData", key, value); // 使用DLL目錄,讓DLL訊息存進夾在程式中的INI中方便管理

                    _strategySymbolOrderGroups[key] = value;
                }
            }
            catch { }
        }

        /// <summary>
        /// 取出策略訂單分類資訊
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static string LoadOrderGroupData(string key)
        {
            try
            {
                lock (processLocker)
                {
                    string value = "";
                    // Same order as LoadAccountInfoData, but against the order-group cache and
                    // section.
                    if (_strategySymbolOrderGroups.TryGetValue(key, out value))
                        return value;

                    string inifilepath = AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "\\MCStrategySymbolAdditionalData.cfg";
                    IniFile ini = new IniFile(inifilepath, true);

                    return ini.GetValue("StrategySymbolOrderGroupData", key, "");
                }
            }
            catch
            {
                return "err";
            }
        }
    }
}
