/*
 * Writes log output as plain lines, as exceptions with an optional message, or as format strings
 * with arguments.
 */
using System;
using System.Windows;


namespace MediaController
{
    public interface ILog
    {
        void WriteLine(string message);
        void WriteEvent(Exception e);
        void WriteEvent(string message, Exception e);
        void WriteEvent(string format, params object[] args);
    }
}
