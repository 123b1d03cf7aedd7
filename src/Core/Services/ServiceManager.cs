/*
 * Hands out one shared ILoggingService whose Error forwards to the static LoggingService, so code
 * that holds the interface gets the same Trace output.
 */
namespace DorveTia.Core.Services
{
    /// <summary>
    /// 日志接口，实例写入与 LoggingService.LoggingService 相同的输出
    /// </summary>
    public interface ILoggingService
    {
        void Error(object message, bool show = false);
    }

    /// <summary>
    /// 服务管理：提供日志服务实例
    /// </summary>
    public static class ServiceManager
    {
        private class TraceLoggingService : ILoggingService
        {
            public void Error(object message, bool show = false)
            {
                // The global:: path is needed because, inside ServiceManager, the name
                // LoggingService refers to the property below.
                global::DorveTia.Core.Services.LoggingService.LoggingService.Error(message, show);
            }
        }

        /// <summary>
        /// Created once when the type is initialized; every read of the property returns this same
        /// instance.
        /// </summary>
        private static readonly ILoggingService loggingService = new TraceLoggingService();

        public static ILoggingService LoggingService
        {
            get { return loggingService; }
        }
    }
}
