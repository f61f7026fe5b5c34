namespace GSMMultiTool.Core.Enums;

/// <summary>
/// Phone makers that AndroidDeviceService.MapBrand recognises; Unknown is the default and Other
/// covers any unlisted name.
/// </summary>
public enum Brand
{
    Unknown,
    Other,
    Xiaomi,
    Samsung,
    Oppo,
    Vivo,
    Realme,
    OnePlus,
    Huawei,
    Honor,
    Motorola,
    Nokia,
    Google,
    Infinix,
    Tecno,
    Itel,
    Lenovo,
    Asus,
    Lg,
    Sony,
    NubiaZte,
    Apple,
}
