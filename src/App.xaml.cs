namespace LordaVik
{
    /// <summary>
    /// ralnoto v1.1.2 — 应用程序入口
    /// </summary>
    public partial class App : System.Windows.Application
    {
    }
}
