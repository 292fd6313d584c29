/*
 * The languages the program offers. LanguageService stores them as the culture codes "zh-CN" and
 * "en-US".
 */
namespace N90.Shared
{
    public enum Language
    {
        zh_CN,
        en_US
    }
}
