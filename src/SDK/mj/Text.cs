/*
 * Console texts of the SDK lists.
 */
namespace SOLNOTEC.SDK.mj
{
    public static class Text
    {
        public const string csMainButtonList = "CPLLCSDK::ButtonList({0}) item '{1}', {2} buttons";
        public const string csSetMode_ = "CPLLCSDK::setMode() ";
        public const string csTo_mode_ = " to mode ";
    }
}
