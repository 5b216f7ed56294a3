/*
 * Declares the data center's COM interface and event delegate, its class GUID, and a
 * CoCreateInstance wrapper. The wrapper first calls ole32. Only when that library or entry point
 * is missing does it scan the program's DLLs for a class with the same GUID that implements the
 * requested interface. Native HRESULTs, failures included, are returned as they are without the
 * scan.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace KagicCOM
{
    /// <summary>
    /// 資料中心送出資料時的通知：資料的標頭與內容
    /// </summary>
    public delegate void OnDataTriggeredHandler(string header, string value);

    /// <summary>
    /// Kagic 資料中心（COM 伺服器）的介面
    /// </summary>
    [Guid("6B1C2E4A-3F0D-4E8B-9A57-2C1D8E0F4B31")]
    public interface IKagicCOM
    {
        string Flag { get; set; }

        void PushData(string header, string value);

        /// <summary>
        /// 暫停把事件登記在資料中心（只留在本地），換掉事件處理器前呼叫
        /// </summary>
        void SetRegedEventLocal();

        /// <summary>
        /// 把事件登記到資料中心，之後推送的資料都會通知
        /// </summary>
        void SetRegedEventGlobal();

        /// <summary>
        /// Raised with header and value; a handler is replaced between the SetRegedEventLocal and
        /// SetRegedEventGlobal calls.
        /// </summary>
        event OnDataTriggeredHandler OnDataTriggered;
    }
}

namespace Kagic_GUIDs
{
    public static class Constants
    {
        /// <summary>
        /// Kagic 資料中心的 CLSID
        /// </summary>
        public static readonly Guid KagicCom_Guid = new Guid("A3E5F1B7-8C2D-4F6A-B0E9-7D4C3B2A1F58");
    }
}

namespace COMSupport
{
    public static class Ole32
    {
        /// <summary>
        /// The HRESULT returned when neither path finds a class.
        /// </summary>
        const int REGDB_E_CLASSNOTREG = unchecked((int)0x80040154);

        [DllImport("ole32.dll", EntryPoint = "CoCreateInstance")]
        static extern int NativeCoCreateInstance([In] ref Guid clsid, IntPtr outer, uint clsContext, [In] ref Guid iid, [MarshalAs(UnmanagedType.IUnknown)] out object instance);

        /// <summary>
        /// 建立 COM 物件，傳回 HRESULT。沒有 COM 的平台改找程式目錄中 Guid 相符、實作該介面的類別。
        /// </summary>
        public static int CoCreateInstance(Guid clsid, IntPtr outer, uint clsContext, Guid iid, out object instance)
        {
            try
            {
                // A failing HRESULT from ole32 is returned as is, and no DLL scan follows.
                return NativeCoCreateInstance(ref clsid, outer, clsContext, ref iid, out instance);
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                instance = null;
            }

            // Loads every DLL in the base directory in turn. The first exported class whose GUID
            // equals clsid and that implements an interface with GUID iid is created with its
            // parameterless constructor, and 0 is returned. The outer and clsContext arguments are
            // not used on this path.
            foreach (string dll in System.IO.Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
            {
                try
                {
                    foreach (Type type in System.Reflection.Assembly.LoadFrom(dll).GetExportedTypes())
                    {
                        if (type.IsClass && type.GUID == clsid && type.GetInterfaces().Any(i => i.GUID == iid))
                        {
                            instance = Activator.CreateInstance(type);
                            return 0;
                        }
                    }
                }
                catch (Exception)
                {
                    // 無法載入或檢查的 DLL 略過
                }
            }
            return REGDB_E_CLASSNOTREG;
        }
    }
}
