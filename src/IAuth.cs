/*
 * Declares a completion callback taking an AuthResult, and a download interface reporting progress
 * and finish per download id.
 */
namespace LiveConnectDesktopSample
{
    public delegate void AuthCompletedCallback(AuthResult result);

  public interface IDownloadProgress
  {
    void DLProInfo(long idDW, long iTotalBytes, long iTransedBytes, double dProgress);

    void DLFinish(long idDW, long lState, long iTotalBytes, string strFileID, object data);
  }
}
