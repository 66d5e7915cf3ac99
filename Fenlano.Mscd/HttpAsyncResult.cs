/*
 * An IAsyncResult for asynchronous handler work: Complete records the result, the error and the
 * notification status, marks it done and then calls the callback. End returns the stored result or
 * throws the stored error wrapped in an HttpException. AsyncWaitHandle is always null, so callers
 * can only use the callback or IsCompleted, never a wait handle.
 */
namespace Fenlano.Mscd {
  using System;
  using System.Threading;
  using System.Web;

  internal class HttpAsyncResult : IAsyncResult {

    private readonly AsyncCallback _callback;

    private object _result;

    internal HttpAsyncResult(AsyncCallback cb, object state) {
      _callback = cb;
      AsyncState = state;
      Status = RequestNotificationStatus.Continue;
    }

    /// <summary>
    /// When completed is true the callback runs at once, inside the constructor, before the caller
    /// has the object.
    /// </summary>
    internal HttpAsyncResult(AsyncCallback cb, object state, bool completed, object result, Exception error) {
      _callback = cb;
      _result = result;
      AsyncState = state;
      IsCompleted = completed;
      CompletedSynchronously = completed;
      Error = error;
      Status = RequestNotificationStatus.Continue;
      if (this.IsCompleted && _callback != null) {
        _callback(this);
      }
    }

    /// <summary>
    /// Completes with the Continue status; the callback runs on each call to Complete.
    /// </summary>
    internal void Complete(bool synchronous, object result, Exception error) {
      this.Complete(synchronous, result, error, RequestNotificationStatus.Continue);
    }

    internal void Complete(bool synchronous, object result, Exception error, RequestNotificationStatus status) {
      this._result = result;
      this.IsCompleted = true;
      this.CompletedSynchronously = synchronous;
      this.Error = error;
      this.Status = status;
      if (this._callback != null) {
        this._callback(this);
      }
    }

    internal object End() {
      if (this.Error != null) {
        throw new HttpException(null, this.Error);
      }
      return this._result;
    }

    /// <summary>
    /// Only sets the flag: it does not run the callback and leaves the result, error and status as
    /// they were.
    /// </summary>
    internal void SetComplete() {
      this.IsCompleted = true;
    }
    public object AsyncState { get; private set; }
    public WaitHandle AsyncWaitHandle {
      get { return null; }
    }
    public bool CompletedSynchronously { get; private set; }
    public bool IsCompleted { get; private set; }
    internal Exception Error { get; private set; }
    internal RequestNotificationStatus Status { get; private set; }
  }
}
