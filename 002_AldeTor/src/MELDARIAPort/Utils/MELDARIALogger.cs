using BepInEx.Logging;

namespace AldeTor.MELDARIAPort.Utils
{
    internal static class MELDARIALogger
    {
        /// <summary>
        /// string.Format throws if the format references more arguments than given, and this
        /// happens before the null-logger check.
        /// Uses string.Format, so literal braces in the format must be doubled, or a FormatException is
        /// thrown.
        /// </summary>
        public static void Log(string format, params object[] args)
        {
            Log(string.Format(format, args));
        }

        public static void Log(string str)
        {
            // Messages are dropped silently when no log source exists.
            if (logger is null)
            {
                return;
            }

            logger.Log(LogLevel.Message, str);
        }

        public static void Warning(string format, params object[] args)
        {
            Warning(string.Format(format, args));
        }

        public static void Warning(string str)
        {
            if (logger is null)
            {
                return;
            }

            logger.Log(LogLevel.Warning, str);
        }

        public static void Error(string format, params object[] args)
        {
            Error(string.Format(format, args));
        }

        public static void Error(string str)
        {
            if (logger is null)
            {
                return;
            }

            logger.Log(LogLevel.Error, str);
        }

        public static void Debug(string format, params object[] args)
        {
            Debug(string.Format(format, args));
        }

        public static void Debug(string str)
        {
            if (logger is null)
            {
                return;
            }

            // Shown only if the BepInEx log filter includes Debug.
            logger.Log(LogLevel.Debug, str);
        }

        /// <summary>
        /// Created during type initialization under the source name "MELDARIACore".
        /// </summary>
        private static ManualLogSource logger = BepInEx.Logging.Logger.CreateLogSource("MELDARIACore");
    }
}
