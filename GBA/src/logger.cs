/*
 * Writes progress text to the console only while IsActivated is set; LogStartEvent and LogEndEvent
 * together print "name... done." on one line.
 */
using System;

namespace GBA {
	public class Logger {
		public delegate void LogHandler(string s);
		public static LogHandler DLogger;

		public static bool IsActivated;

		public static void Log(string s) {
			if (!IsActivated) {
				return;
			}
			Console.WriteLine(s);
		}

		public static void LogStartEvent(string format, params object[] args) {
			if (!IsActivated) {
				return;
			}
			Console.Write(format, args);
			Console.Write("... ");
		}

		public static void LogEndEvent() {
			if(!IsActivated)
				return;
			Console.Write("done.\n");
		}
	}
}
