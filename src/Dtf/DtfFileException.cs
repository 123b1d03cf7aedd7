/*
 * Exception carrying only a message string, with no other state added.
 */
using System;

namespace DorveTia.IO.Dtf
{
    public class DtfFileException : Exception
    {
        public DtfFileException(string message)
            : base(message)
        {
        }
    }
}
