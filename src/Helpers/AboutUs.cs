/*
 * Exposes one shared instance through Instance, whose Language any code can read or change.
 */
namespace WatermarkRemover.Helpers
{
    public class AboutUs
    {
        public static AboutUs Instance { get; } = new AboutUs();

        /// <summary>
        /// 界面语言，如 zh-CN；启动时为空则由当前区域设置
        /// </summary>
        public string Language { get; set; } = "";
    }
}
