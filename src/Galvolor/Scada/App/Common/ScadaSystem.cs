namespace Galvolor.Scada.App.Common
{
    /// <summary>
    /// 系统参数
    /// </summary>
    public static class ScadaSystem
    {
        /// <summary>
        /// 倍福PLC程序名前缀，拼在每个变量名前，例如 "MAIN." + "Speed"
        /// </summary>
        public static readonly string PlcProgramName = "MAIN.";
    }
}
