/*
 * A list of devices that opens each device's Source when it is added and destroys it when it is
 * removed or the list is cleared.
 */
using System.Collections.Generic;

namespace ALVOTOR.Params
{
    public class DeviceList : List<DeviceDef>
    {
        #region Device list funcs

        public DeviceList()
        { }

        public DeviceList(DeviceList old)
            : base(old)
        {}

        public bool AddDevice(DeviceDef item)
        {
            // Duplicates are found by reference, so the same object is not added or created twice.
            foreach (var d in this)
                if (d == item) return false;
            Add(item);
            item.Source.Create();
            return true;
        }

        public void AddDevices(DeviceList devs)
        {
            foreach (var d in devs)
                AddDevice(d);
        }

        public void RemoveDevice(DeviceDef item)
        {
            item.Source.Destroy();
            Remove(item);
        }

        /// <summary>
        /// Hides List.Clear, so a call made through a List&lt;DeviceDef&gt; reference skips the
        /// Destroy calls.
        /// </summary>
        new public void Clear()
        {
            foreach (var d in this)
                d.Source.Destroy();
            base.Clear();
        }

        #endregion
    }
}
