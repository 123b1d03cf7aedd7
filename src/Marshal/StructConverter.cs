/*
 * Copies marshalable structs to and from byte arrays by pinning the array and calling
 * Marshal.PtrToStructure or Marshal.StructureToPtr at its address. Sizes come from Marshal.SizeOf,
 * and each copy checks that the array is large enough before touching memory.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;

namespace DorveTia.IO.Marshal
{
    /// <summary>
    /// C#结构体  互相转换类
    /// </summary>
    public class StructConverter
    {
        /// <summary>
        /// 字节数组转换为结构体
        /// </summary>
        /// <param name="data"></param>
        /// <param name="offset"></param>
        /// <param name="structType"></param>
        /// <returns></returns>
        public unsafe static object BytesToStruct(byte[] data, int offset, Type structType)
        {
            // Pinning a null array yields a null pointer rather than an exception, so the null
            // check inside the fixed block still runs before any read.
            fixed (byte* b = data)
            {
                if (data == null)
                {
                    throw new ArgumentNullException("data");//数据为null
                }
                int length = System.Runtime.InteropServices.Marshal.SizeOf(structType);

                // Needs offset plus struct size to fit: a 16-byte struct at offset 4 requires at
                // least 20 bytes.
                if (data.Length < (offset + length))
                {
                    throw new InvalidDataException("转换的字节数组太小，当前字节数组的总长度为 data.length = " + data.Length + " 偏移位置为 " + offset + " 结构体的长度为 " + length);
                }

                byte* m_Point = b + offset; // 结构体在数组中的起始地址
                // PtrToStructure builds a new object from the bytes, so the result does not depend
                // on the array once the pin is released.
                return System.Runtime.InteropServices.Marshal.PtrToStructure(new IntPtr(m_Point), structType);
            }
        }
        /// <summary>
        /// 结构体转换为字节数组
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="data"></param>
        public unsafe static void StructToBytes(object obj, ref byte[] data)
        {
            fixed (byte* b = data)
            {
                int length = System.Runtime.InteropServices.Marshal.SizeOf(obj);
                if (data.Length < length)
                {
                    throw new InvalidDataException("填充结构体字节的数组长度太小，数组长度为 " + data.Length + " 结构体大小为 " + length);
                }
                // Writing always starts at index 0 of data, whatever its length. Passing false
                // skips freeing any structure already at the destination.
                System.Runtime.InteropServices.Marshal.StructureToPtr(obj, new IntPtr(b), false);
            }
        }
        /// <summary>
        /// 结构体转换为字节数组（返回字节数组中的结构体长度）
        /// </summary>
        public unsafe static int StructToBytesEx(object obj, ref byte[] data)
        {
            fixed (byte* b = data)
            {
                int length = System.Runtime.InteropServices.Marshal.SizeOf(obj);
                if (data.Length < length)
                {
                    throw new InvalidDataException("填充结构体字节的数组长度太小，数组长度为 " + data.Length + " 结构体大小为 " + length);
                }

                System.Runtime.InteropServices.Marshal.StructureToPtr(obj, new IntPtr(b), false);
                // Returning the marshaled size lets callers copy exactly the written bytes out of
                // a larger scratch buffer.
                return length;
            }
        }

        /// <summary>
        /// 结构体的大小
        /// </summary>
        public static int SizeOf(object structure)
        {
            try
            {
                return System.Runtime.InteropServices.Marshal.SizeOf(structure);
            }
            catch (Exception ex)
            {
                // Any failure is rethrown as a plain Exception carrying only the message, so
                // callers cannot catch the original type, such as ArgumentException.
                throw new Exception(ex.Message);
            }
        }

    }
}
