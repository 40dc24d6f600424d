/*
 * Groups shared UI constants into nested static classes.
 */
namespace TelviVia.Agent.UI.Common.Common;

public static class Constants
{
    public static class TextColors
    {
        /// <summary>
        /// Each color is a six-digit hex RGB string with a leading hash.
        /// </summary>
        public const string Error = "#EE1111";
        public const string Success = "#7fe055";
        public const string BasicGrey = "#676767";
        public const string BasicBlue = "#00A8F3";
    }
}
