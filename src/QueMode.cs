namespace TalleRel.SubScene2
{
    /// <summary>
    /// One log entry; type defaults to 0 (info), msg stays null until set.
    /// </summary>
    public class QueMode
    {
        /// <summary>
        /// 日志类型，0为信息，1为发送，2为接收
        /// </summary>
        public int type { get; set; } = 0;

        /// <summary>
        /// 日志内容
        /// </summary>
        public string msg { get; set; }
    }
}
