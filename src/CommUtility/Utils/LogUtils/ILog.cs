/*
 * Declares a logging contract with five severity levels, each accepting the source type plus
 * either an exception or a text message.
 */
using System;
namespace CommUtility.Utils.LogUtils
{
      public interface ILog
    {
          void Error(Type t, Exception ex);
          void Error(Type t,string msg);
          void Debug(Type t, Exception ex);
          void Debug(Type t,string msg);
          void Warn(Type t, Exception ex);
          void Warn(Type t,string msg);
          void Fatal(Type t, Exception ex);
          void Fatal(Type t,string msg);
          void Info(Type t, Exception ex);
          void Info(Type t,string msg);
    }
}
