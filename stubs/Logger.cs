// Stand-in for the agent's logger (Torritix.DordeTor.Client.Logger): time, level, logger name and message, to standard error.
namespace Torritix.DordeTor.Client.Logger
{
    public interface ILogger
    {
        void Debug(string message);
        void Info(string message);
        void Warning(string message);
        void Error(string message);
        void Error(Exception exception);
    }

    public static class LogManager
    {
        public static ILogger GetLogger(Type type, string name = null) => new ConsoleLogger(name ?? type.Name);

        private sealed class ConsoleLogger(string name) : ILogger
        {
            public void Debug(string message) => Write("DEBUG", message);
            public void Info(string message) => Write("INFO", message);
            public void Warning(string message) => Write("WARN", message);
            public void Error(string message) => Write("ERROR", message);
            public void Error(Exception exception) => Write("ERROR", exception.ToString());

            private void Write(string level, string message) =>
                Console.Error.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {name} {message}");
        }
    }
}
