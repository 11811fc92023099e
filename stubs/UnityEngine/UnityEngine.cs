// Plain stand-in for the Unity engine, not the engine itself: only the members that the project's
// scripts call, so that they build and run in a console program that plays the engine's part.
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace UnityEngine {
    public class MonoBehaviour {
        /// <summary>
        /// Calls this script's method of that name, public or not, as the engine calls Start,
        /// Update and OnGUI.
        /// </summary>
        public void SendMessage(string methodName) {
            GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(this, null);
        }
    }

    /// <summary>
    /// Writes the screen to the console as text, one line an element.
    /// </summary>
    public static class GUILayout {
        /// <summary>
        /// Caption that the player clicked in the current event, set by the engine's part.
        /// </summary>
        public static string clicked;

        public static void Label(string text) {
            Console.WriteLine(text);
        }

        public static bool Button(string text) {
            Console.WriteLine("[" + text + "]");
            return text == clicked;
        }

        public static void BeginHorizontal() {
        }

        public static void EndHorizontal() {
        }
    }

    public enum LogType { Log }

    public static class Application {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        /// <summary>
        /// Prints the address; opens nothing.
        /// </summary>
        public static void OpenURL(string url) {
            Console.WriteLine("OpenURL " + url);
        }

        internal static void log(string message) {
            logMessageReceived?.Invoke(message, "", LogType.Log);
        }
    }

    public static class Debug {
        public static void Log(object message) {
            Console.WriteLine(message);
            Application.log(message.ToString());
        }
    }

    public static class Time {
        static readonly Stopwatch s_clock = Stopwatch.StartNew();

        /// <summary>
        /// Seconds since the game started.
        /// </summary>
        public static float time {
            get { return (float)s_clock.Elapsed.TotalSeconds; }
        }
    }

    public static class SystemInfo {
        public static string deviceModel {
            get { return Environment.MachineName; }
        }
    }

    /// <summary>
    /// Stands in for the Android device: an object of the Java bridge whose calls answer with
    /// another such object.
    /// </summary>
    public class AndroidJavaObject {
        public T Call<T>(string methodName, params object[] args) {
            return (T)(object)new AndroidJavaObject();
        }
    }

    public class AndroidJavaClass : AndroidJavaObject {
        public AndroidJavaClass(string className) {
        }

        public T GetStatic<T>(string fieldName) {
            return (T)(object)new AndroidJavaObject();
        }

        /// <summary>
        /// The secure setting "android_id" answers with this machine's own id.
        /// </summary>
        public T CallStatic<T>(string methodName, params object[] args) {
            if (!"android_id".Equals(args[1]))
                throw new NotSupportedException(methodName);
            return (T)(object)File.ReadAllText("/etc/machine-id").Trim();
        }
    }
}
