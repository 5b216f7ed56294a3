/*
 * Declares a text round-trip contract for setting items and a three-valued direction enumeration.
 */
namespace Core.Setting
{
    /// <summary>
    /// 可與文字互轉的設定項目
    /// </summary>
    public interface ISettingItemSerializable
    {
        void FromString(string str);

        string ToSerialize();
    }

    /// <summary>
    /// 洗價方向
    /// </summary>
    public enum EWashDirection
    {
        Unknow,
        Up,
        Down,
    }
}
