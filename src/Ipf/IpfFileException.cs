/*
 * Declares two serializable exceptions for the IPF readers and writers: IpfFileException signals a
 * wrong or unknown file format, for example from IpfReaderManager, and IpfFileLockException
 * signals file-lock problems.
 */
using System;

namespace DorveTia.IO.Ipf
{
    /// <summary>
    /// IpfReader,IpfWriterの例外
    /// ファイルフォーマットが異なっていればこの例外が
    /// </summary>
    [Serializable]
    public class IpfFileException : System.Exception
    {
        public IpfFileException(System.String message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// ファイルロック関連の例外
    /// </summary>
    [Serializable]
    public class IpfFileLockException:System.Exception
    {
        public IpfFileLockException()
        {
        }
       
        public IpfFileLockException(System.String message)
            : base(message)
        {
        }
    }
}
