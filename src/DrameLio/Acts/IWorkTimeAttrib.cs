namespace DrameLio.Acts
{
    public interface IWorkTimeAttrib
    {
        /// <summary>
        /// 工作用时,以秒计。
        /// </summary>
        double WorkTime_s { get; set; }
    }

    public interface IWorkTimeSetter
    {
        /// <summary>
        /// 工作用时,以秒计。
        /// </summary>
        double WorkTime_s { set; }
    }

    public interface IWorkTimeGetter
    {
        /// <summary>
        /// 工作用时,以秒计。
        /// </summary>
       double WorkTime_s { get; }
    }
}
