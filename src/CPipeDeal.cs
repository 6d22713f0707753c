/*
 * Runs a named pipe server through CPipeDLL and decodes the JSON messages it delivers. The
 * constructor registers the pipe with either the given callback or PipeCallBackFN, and ClosePipe
 * or the finalizer shuts it down. GetMsgResult is a public helper that turns a native buffer into
 * a dictionary of a JSON object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Microsoft.Live.Serialization;
 

namespace LiveConnectDesktopSample
{
    class CPipeDeal
    {
        /// <summary>
        /// Keeping the delegate in a field holds a managed reference to it for as long as this
        /// object lives, while native code may still call it.
        /// </summary>
        private CPipeDLL.PipeCallBack m_sPipeCBFn;
        private String m_strPipeName;

        public CPipeDeal(String strPipeName, CPipeDLL.PipeCallBack pDeal)
        {
            if (pDeal == null)
                m_sPipeCBFn = new CPipeDLL.PipeCallBack(PipeCallBackFN);
            else
                m_sPipeCBFn = pDeal;

            m_strPipeName = strPipeName;
            CPipeDLL.oInitPipeServer(strPipeName, m_sPipeCBFn);
        }

        ~CPipeDeal()
        {
            ClosePipe();
        }

        public void ClosePipe()
        {
            CPipeDLL.oClosePipeServer(m_strPipeName);
            // Suppressing finalization after an explicit close stops the finalizer from closing
            // the same pipe again.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Synchronized serializes calls on this instance, so concurrent lines are appended whole
        /// to one fixed log file.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public void WriteLog(String data)
        {
            using (System.IO.FileStream fs = new System.IO.FileStream("d:\\logRecv.txt", System.IO.FileMode.Append))
            {
                System.IO.StreamWriter sw = new System.IO.StreamWriter(fs);
                sw.Write(data + "\n");
                sw.Flush();
                sw.Close();
            }
        }

        public IDictionary<string, Object> GetMsgResult(IntPtr pBuf, Int32 iBufLen)      //专门为回调接口取数据, 这个接口上层使用的是UNICode. 所以需要特殊处理
        {
            // 不使用Marshal.PtrToStringAnsi()为了解决中文乱码问题
            byte[] strBytes = new byte[iBufLen + 2];        // 加2是为了兼容UNICODE, 反正是多了俩0. ASCII也没关系, 就是多了俩0
            System.Runtime.InteropServices.Marshal.Copy(pBuf, strBytes, 0, iBufLen);
            strBytes[iBufLen] = 0;                                          //  直接添加多2个0. 兼容UNICode  因为ASCII模式. 添加一个0. 口模式 或添加2个0.     // 但是好想除了解决不了问题. 还会产生问题
            strBytes[iBufLen + 1] = 0;
            String result;
            // The same flag picks UTF-16 or UTF-8, and the buffer is zero-padded for either; a
            // 6-byte message becomes an 8-byte array before decoding.
            if (CShowWnd.IsUsedUnicode())
                result = System.Text.Encoding.Unicode.GetString(strBytes);
            else
                result = System.Text.Encoding.UTF8.GetString(strBytes);
            using (JsonReader reader = new JsonReader(result))
            {
                try
                {
                    // Returns null when the JSON is not an object, since the as cast fails, or
                    // when the reader throws FormatException.
                    IDictionary<string, Object> dict = reader.ReadValue() as IDictionary<string, Object>;
                    return dict;
                }
                catch (FormatException)
                {
                }
            }
            return null;
        }

        private Int32 PipeCallBackFN(Int32 iCmd, IntPtr pBuf, Int32 iBufLen, IntPtr pPipeName, IntPtr pCtx)
        {
            Int32 iRet = 0;     // 成功
            // Unlike GetMsgResult only one zero byte is appended here.
            byte[] strBytes = new byte[iBufLen + 1];
            System.Runtime.InteropServices.Marshal.Copy(pBuf, strBytes, 0, iBufLen);
            strBytes[iBufLen] = 0;
            String result = CShowWnd.IsUsedUnicode() ? System.Text.Encoding.Unicode.GetString(strBytes) : System.Text.Encoding.UTF8.GetString(strBytes);

            using (JsonReader reader = new JsonReader(result))
            {
                try
                {
                    // Any exception while reading the name or writing JSON is swallowed, and the
                    // callback reports 0 whatever the message held.
                    dynamic dict = reader.ReadValue() as IDictionary<string, Object>;
                    String strName = dict.name;

                    StringBuilder sb = new StringBuilder();
                    StringWriter sw = new StringWriter(sb);
                    JsonWriter writer = new JsonWriter(sw);
                    Dictionary<string, object> writer_dict = new Dictionary<string, object>();
                    writer_dict["foo"] = "bar";
                    writer.WriteValue(writer_dict);
                    strName = sb.ToString();
                }
                catch (Exception)
                {
                }
            }
            return iRet;
        }

    }
}
