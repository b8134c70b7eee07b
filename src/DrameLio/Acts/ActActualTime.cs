/*
 * Motion record that carries only an elapsed time, with no position, and prints that time when
 * traced.
 */
namespace DrameLio.Acts
{
    /// <summary>
    /// 实际用时活动
    /// </summary>
    public class ActActualTime : IActMachineStep
    {
        /// <summary>
        /// 实际用时
        /// </summary>
        public TimeSpan ActualTime{ get; set; }
        public ActActualTime(TimeSpan actualTime)
        {
            ActualTime = actualTime;
        }

        /// <summary>
        /// 打印运行指令
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return $"{nameof(ActActualTime)} {{ {ActualTime} }}";
        }
    }
}
