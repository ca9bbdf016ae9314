namespace TalleRel.SubScene2
{
    public class QueMode
    {
        /// <summary>
        /// 点类型，0为引线的点，1竖线捕获点
        /// </summary>
        public int type { get; set; } = 0;

        /// <summary>
        /// 点明
        /// </summary>
        public string msg { get; set; }
    }
}
