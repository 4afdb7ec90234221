/*
 * Combinable bit flags, each a distinct power of two, so any set ORs into one unique value.
 */
using System;
using ICSharpCode.SharpZipLib.Zip;
using System.Web;



namespace Utility.Utils.TextUtils
{
    [Flags]
    public enum SpellOptions
    {
        FirstLetterOnly = 1, //指示只能返回首字母
        TranslateUnknowWordToInterrogation = 2,//指示将空白翻译成问号
        EnableUnicodeLetter = 4//是否允许unicode字符串
    }
}
