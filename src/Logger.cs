/*
 * Appends a line with a sortable local timestamp and the message to SqlSharp.log in the add-in's
 * folder.
 */
using System;
using System.IO;

namespace SqlSharp
{
    public static class Logger
    {
        public static void WriteLog(string message) =>
            File.AppendAllText(Path.Combine(CommandHelper.Folder, "SqlSharp.log"), $"{DateTime.Now:s} {message}{Environment.NewLine}");
    }
}
