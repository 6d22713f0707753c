/*
 * Holds listings of items under integer handles and hands them out in pages, turning each dynamic
 * item into a dictionary of file fields and removing the returned items from the stored list so
 * the next call continues where the last one stopped.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LiveConnectDesktopSample
{
    class CMyFileFinder : System.Collections.DictionaryBase
    {
        int m_iIndex = 0;
        public CMyFileFinder()
        {
        }

        public Int32 AddItem(List<Object> list)
        {
            Int32 i;
            // Handles are 0, 1, 2 and so on in order of addition; RemoveItem frees one but its
            // number is not reused.
            i = m_iIndex++;
            Dictionary.Add(i, list);
            return i;
        }

        public static bool IsFolderItem(string sType)
        {
            bool bRet = false;
            switch (sType)
            {
                // Albums count as folders as well; any other type string, including null, is not a
                // folder.
                case "album":
                case "folder":
                {
                    bRet = true;
                    break;
                }
                default:
                {
                    bRet = false;
                    break;
                }
            }

            return bRet;
        }

        /// <summary>
        /// Returns -1 for an unknown handle, else 0. With five stored items and iNumber 3, three
        /// dictionaries are appended to list and two items remain; the next call appends those two
        /// and empties the list, and later calls add nothing.
        /// </summary>
        public Int32 GetItem(Int32 index, List<Object> list, Int32 iNumber)
        {
            int iRet = -1;
            if (!Dictionary.Contains(index))
            {
                return iRet;
            }
            List<Object> arrayList = Dictionary[index] as List<Object>;
            int iGetNow = 0;
            Dictionary<string, Object> item;
            foreach (dynamic o in arrayList)
            {
                if (iGetNow >= iNumber)
                {
                    break;
                }
                item = new Dictionary<string, Object>();
                item["bIsFolder"] = IsFolderItem(o.type);
                item["ID"] = o.id;
                item["FileName"] = o.name;
                item["CreateTime"] = MainForm.TransTimeString(o.created_time);
                item["ModifyTime"] = MainForm.TransTimeString(o.client_updated_time);
                item["FileLen"] = o.size;
                
                item["md5"] = "";
                list.Add(item);
                ++iGetNow;
            }

            iGetNow = 0;
            while (iGetNow < iNumber && arrayList.Count > 0)
            {
                arrayList.RemoveAt(0);
                ++iGetNow;
            }

            iRet = 0;

            return iRet;
        }

        public void RemoveItem(Int32 index)
        {
            Dictionary.Remove(index);
        }
    }
}
