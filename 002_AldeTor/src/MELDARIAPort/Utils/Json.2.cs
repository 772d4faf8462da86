using ExtraObjectiveSetup.JSON;
using System;
using System.IO;

namespace AldeTor.MELDARIAPort.Utils
{
    internal static class Json
    {
        static Json() { }
        /// <summary>
        /// All members forward to EOSJson.
        /// </summary>
        public static T Deserialize<T>(string json)
        {
            return EOSJson.Deserialize<T>(json);
        }

        public static object Deserialize(Type type, string json)
        {
            return EOSJson.Deserialize(type, json);
        }

        public static string Serialize<T>(T value)
        {
            return EOSJson.Serialize(value);
        }

        /// <summary>
        /// Reads the whole file at once. Missing-file and parse exceptions propagate to the caller.
        /// </summary>
        public static void Load<T>(string filePath, out T config)
            where T : new()
        {
            config = Deserialize<T>(File.ReadAllText(filePath));
        }
    }
}
