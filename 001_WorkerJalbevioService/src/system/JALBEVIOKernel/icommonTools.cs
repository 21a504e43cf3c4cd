/*
 * Declares a COM-visible interface of general helpers, which the reader controller uses through
 * commonTools for IntPtrToString and IntPtrToUInt32 when formatting native log messages. The
 * members cover hex text to bytes, type-driven value conversion, timestamps, native memory and UTF
 * buffers, binary records to object lists and back, directory copying and cleanup, file
 * information and duplicate removal from a DataTable. Each member carries its own ComVisible
 * attribute.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Runtime.InteropServices;

namespace system.JALBEVIOKernel
{
    /// <summary>
    /// InterfaceIsIDispatch exposes these members to COM clients only through late binding via
    /// IDispatch, not through a vtable.
    /// </summary>
    [ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface icommonTools
    {
        [ComVisible(true)]
        byte[] StringToByteArray(string hex);

        [ComVisible(true)]
        string sConvert(string sType, string sValue);

        [ComVisible(true)]
        string RemoveSpecialCharacters(string str);

        [ComVisible(true)]
        DateTime ConvertFromUnixTimestamp(double timestamp);

        [ComVisible(true)]
        DateTime ConvertFrom1_1_1997(double timestamp);

        [ComVisible(true)]
        double ConvertToUnixTimestamp(DateTime date);

        [ComVisible(true)]
        UInt32 IntPtrToUInt32(IntPtr intPtr);

        [ComVisible(true)]
        string IntPtrToString(IntPtr intPtr);

        [ComVisible(true)]
        int IntPtrStrlen(IntPtr p);

        [ComVisible(true)]
        IntPtr PointerAlloc(ref IntPtr hmem, ref int hmemSize);

        [ComVisible(true)]
        void PointerFree(IntPtr hmem);

        [ComVisible(true)]
        IntPtr string2utf(string str, ref IntPtr hmem, ref int hmemSize);

        [ComVisible(true)]
        string utf2string(IntPtr utf_buf);

        [ComVisible(true)]
        IntPtr streeam2utf(MemoryStream Stream, ref IntPtr hmem, ref int hmemSize);

        [ComVisible(true)]
        List<object> BinaryToObject(byte[] buffer, UInt32 u32RegLen, System.Type objType);
        
        [ComVisible(true)]
        List<Object> ConvBinaryToObject(byte[] buffer, System.Type objType);

        [ComVisible(true)]
        byte[] ObjectToBinay(Object obj);

        [ComVisible(true)]
        uint sFindMax(List<uint> list);

        [ComVisible(true)]
        void DirectoryCopyRecursive(String Src, String Dst);

        [ComVisible(true)]
        void DirectoryFixAttributes(string currentDir);

        [ComVisible(true)]
        void DirectoryDeleteFolers(string LocalDir);

        [ComVisible(true)]
        void DirectoryEmpty(string dir);

        [ComVisible(true)]
        void DirectoryDeleteFiles(string LocalDir);

        [ComVisible(true)]
        string[] GetFileInformation(string fileName);

        [ComVisible(true)]
        DataTable RemoveDuplicatesRecords(DataTable dt);
    }
}
