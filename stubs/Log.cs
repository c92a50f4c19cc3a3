// Stand-in for the host server's logging; the host server itself is not here.
using System;

namespace torneTec.HostCoreServer.HWSystem.Log
{
    public interface ILogger
    {
        void Warn(string message);

        void Debug(string message);
    }

    public static class LoggerFactory
    {
        public static ILogger GetLogger(Type type)
        {
            return new ErrorLogger(type.Name);
        }

        /// <summary>Writes the level, the logger's name and the message to standard error.</summary>
        private class ErrorLogger : ILogger
        {
            private readonly string name;

            public ErrorLogger(string name)
            {
                this.name = name;
            }

            public void Warn(string message)
            {
                Console.Error.WriteLine("WARN " + name + ": " + message);
            }

            public void Debug(string message)
            {
                Console.Error.WriteLine("DEBUG " + name + ": " + message);
            }
        }
    }
}
