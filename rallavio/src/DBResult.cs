/*
 * Wraps the outcome of a database call, holding a data set, return and result codes, an exception
 * and, in the generic form, a typed result. The extension helpers copy these status fields from
 * one result type to another and turn a thrown exception into a failed result.
 */
using System;
using System.Data;

namespace rallavio {
  public class DBResult {
    public bool IsOK { get { return this.ResultCode == ResultCode.OK; } }

    public DataSet Data { get; set; }
    public int ReturnCode { get; set; }
    public Exception Exception { get; set; }
    public ResultCode ResultCode { get; set; }
    private string _sErrorMessage;
    public string ErrorMessage {
      get {
        // The description is looked up and cached only for results that are not OK, so an OK
        // result with no message set returns null.
        if(_sErrorMessage==null && this.ResultCode!=ResultCode.OK) _sErrorMessage = ext.getDescription(this.ResultCode);
        return _sErrorMessage;
      }
      set {
        _sErrorMessage = value;
      }
    }
    public int ErrorCode { get; set; }
    public uint SequenceNumber { get; set; }
  }

  // Typed Result..
  public class DBResult<T> : DBResult
  {
    public T Result { get; set; }
  }

  public static class DBResultExt {
    public static DBResult<T2> Convert<T1,T2>(this DBResult<T1> src_, Func<T1,T2> conversion_=null) {
      var retVal = new DBResult<T2>();
      DBResultExt.CopyFields(src_, retVal);
      // The conversion runs only when both the delegate and the source Result are non-null. For
      // example, a null Result yields default(T2) without calling the delegate.
      retVal.Result = (conversion_!=null && src_.Result!=null) ? conversion_(src_.Result) : default(T2);      
      return retVal;
    }

    public static DBResult Convert(this DBResult src_) {
      var retVal = new DBResult();
      DBResultExt.CopyFields(src_, retVal);
      return retVal;
    }

    public static DBResult<T> Convert<T>(this DBResult src_) {
      var retVal = new DBResult<T>();
      DBResultExt.CopyFields(src_, retVal);
      return retVal;
    }

    private static void CopyFields(DBResult src_, DBResult dest_) {
      dest_.Data = src_.Data;
      // Reading the source getter here can fill in the description of the code, so the copy
      // carries that message even if it was never set.
      dest_.ErrorMessage = src_.ErrorMessage;
      dest_.Exception = src_.Exception;
      dest_.ResultCode = src_.ResultCode;
      dest_.ReturnCode = src_.ReturnCode;
    }

    public static DBResult<T> WithCatch<T>(Func<T> func_) {
      try 
      {
        var retVal = new DBResult<T>();
        retVal.Result = func_();
        return retVal;
      }
      catch(Exception exc_) {
        return new DBResult<T>(){ResultCode=ResultCode.Unknown,Exception=exc_,ErrorMessage=ext.getDescription(exc_)};
      }
    }

    public static DBResult WithCatch(Action act_) {
      // The action is wrapped as a function that returns null, so the result comes back as a
      // DBResult<object>.
      return DBResultExt.WithCatch<object>(()=>{ act_(); return null; });
    }
  }
}
