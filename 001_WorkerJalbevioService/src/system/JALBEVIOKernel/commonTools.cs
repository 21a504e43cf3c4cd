/*
 * Converts native values received over interop: a pointer-sized value cut to an unsigned 32-bit
 * number, or a pointer read as the ANSI string it points at. The class is marked visible to COM.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Runtime.InteropServices;

namespace system.JALBEVIOKernel
{
    [ComVisible(true)]
    public class commonTools : icommonTools
    {
        /// <summary>
        /// Widens to 64 bits first, then keeps the low 32 bits without an overflow check. In a
        /// 32-bit process ToInt64 sign-extends, and the cut restores the original bits: 0xFFFFFFFF
        /// becomes -1 and then 4294967295 again. In a 64-bit process the higher bits are dropped,
        /// so 0x100000005 gives 5.
        /// </summary>
        public UInt32 IntPtrToUInt32(IntPtr intPtr)
        {
            return unchecked((UInt32)intPtr.ToInt64());
        }

        /// <summary>
        /// Copies bytes up to the first zero byte into a new string, using the system ANSI code
        /// page; a zero pointer gives null. The native memory is not freed here, so whoever owns it
        /// must free it.
        /// </summary>
        public string IntPtrToString(IntPtr intPtr)
        {
            return Marshal.PtrToStringAnsi(intPtr);
        }

        public byte[] StringToByteArray(string hex) => throw new NotImplementedException();

        public string sConvert(string sType, string sValue) => throw new NotImplementedException();

        public string RemoveSpecialCharacters(string str) => throw new NotImplementedException();

        public DateTime ConvertFromUnixTimestamp(double timestamp) => throw new NotImplementedException();

        public DateTime ConvertFrom1_1_1997(double timestamp) => throw new NotImplementedException();

        public double ConvertToUnixTimestamp(DateTime date) => throw new NotImplementedException();

        public int IntPtrStrlen(IntPtr p) => throw new NotImplementedException();

        public IntPtr PointerAlloc(ref IntPtr hmem, ref int hmemSize) => throw new NotImplementedException();

        public void PointerFree(IntPtr hmem) => throw new NotImplementedException();

        public IntPtr string2utf(string str, ref IntPtr hmem, ref int hmemSize) => throw new NotImplementedException();

        public string utf2string(IntPtr utf_buf) => throw new NotImplementedException();

        public IntPtr streeam2utf(MemoryStream Stream, ref IntPtr hmem, ref int hmemSize) => throw new NotImplementedException();

        public List<object> BinaryToObject(byte[] buffer, UInt32 u32RegLen, System.Type objType) => throw new NotImplementedException();

        public List<Object> ConvBinaryToObject(byte[] buffer, System.Type objType) => throw new NotImplementedException();

        public byte[] ObjectToBinay(Object obj) => throw new NotImplementedException();

        public uint sFindMax(List<uint> list) => throw new NotImplementedException();

        public void DirectoryCopyRecursive(String Src, String Dst) => throw new NotImplementedException();

        public void DirectoryFixAttributes(string currentDir) => throw new NotImplementedException();

        public void DirectoryDeleteFolers(string LocalDir) => throw new NotImplementedException();

        public void DirectoryEmpty(string dir) => throw new NotImplementedException();

        public void DirectoryDeleteFiles(string LocalDir) => throw new NotImplementedException();

        public string[] GetFileInformation(string fileName) => throw new NotImplementedException();

        public DataTable RemoveDuplicatesRecords(DataTable dt) => throw new NotImplementedException();
    }
}
