using System;


namespace App.Motion
{
    /// <summary>
    /// f(x) = n·exp(m·x) − q 形式的指数曲线。
    /// </summary>
    class ExponentialCurve
    {
        /// <summary>
        /// f(x) = n·exp(m·x) − q 的 m。
        /// </summary>
        public double Exponent;

        /// <summary>
        /// f(x) = n·exp(m·x) − q 的 n。
        /// </summary>
        double scale;

        /// <summary>
        /// f(x) = n·exp(m·x) − q 的 q。
        /// </summary>
        double offset;

        /// <summary>
        /// 构建指数曲线
        /// </summary>
        /// <param name="exponent">指数 m</param>
        /// <param name="shift">q 与 m 的乘积</param>
        /// <param name="valueAtZero">x=0 时的函数值</param>
        public ExponentialCurve(double exponent, double shift, double valueAtZero)
        {
            this.Exponent = exponent;
            this.offset = shift / exponent;
            this.scale = valueAtZero + this.offset;
        }

        /// <summary>
        /// 计算 f(x)
        /// </summary>
        /// <param name="x">x值</param>
        /// <returns>f(x)</returns>
        public double Compute(double x)
        {
            return scale * System.Math.Exp(Exponent * x) - offset;
        }

        /// <summary>
        /// 以给定参数构建曲线并计算 f(x)
        /// </summary>
        /// <param name="exponent">指数 m</param>
        /// <param name="shift">q 与 m 的乘积</param>
        /// <param name="valueAtZero">x=0 时的函数值</param>
        /// <param name="x">f(x)=y中的x</param>
        /// <returns>f(x)</returns>
        public static double Evaluate(double exponent, double shift, double valueAtZero, double x)
        {
            return new ExponentialCurve(exponent, shift, valueAtZero).Compute(x);
        }
    }
}
