/*
 * Issues integer IDs from one static counter shared by all instances, and each AddDW call takes
 * three consecutive values.
 */
using System.Collections.Generic;

namespace LiveConnectDesktopSample
{
    class CDWServerMgr
    {
        private static int s_id = 0;

        private IDictionary<int, object> m_data;

        public CDWServerMgr()
        {
            m_data = new Dictionary<int, object>();
        }

        public int AddDW(ref int iEvent, ref int iCancel, ref int id)
        {
            // From a fresh counter, the first call gives id 0, iCancel 1 and iEvent 2, and the
            // next gives 3, 4 and 5.
            id = CDWServerMgr.s_id++;
            iCancel = CDWServerMgr.s_id++;
            iEvent = CDWServerMgr.s_id++;
            return 0;
        }
    }
}
