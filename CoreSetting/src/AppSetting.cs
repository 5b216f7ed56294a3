/*
 * Holds one on/off notification flag and round-trips it through text: the string constructor
 * parses it via FromString, and ToString returns the same text as ToSerialize.
 */
using Core.Setting;

namespace Core.Setting
{
    /// <summary>
    /// 暫時不使用 Json 來做協定
    /// </summary>
    public class AppSetting : ISettingItemSerializable
    {
        public bool AppSend { get; set; }

        public AppSetting()
        {
        }

        public AppSetting(string txt) : this()
        {
            FromString(txt);
        }


        public override string ToString()
        {
            return ToSerialize();
        }

        public void FromString(string str)
        {
            // The match is case-sensitive: only exactly "True" (what bool.ToString emits) sets the
            // flag, and "true", null or any other text gives false.
            AppSend = str == "True";
        }

        public string ToSerialize()
        {
            return AppSend.ToString();
        }
    }
}
