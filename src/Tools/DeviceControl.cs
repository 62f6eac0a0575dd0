using ALVOTOR.Params;

namespace ALVOTOR.Tools
{
    /// <summary>
    /// Base of the pages inside a device tab (Home, Tree, History, Dlog, EnDat, Cam, Bms, Fpga).
    /// The owning Device page hands over the device with SetDeviceDef and switches the page with
    /// SetState; only the page that is shown polls.
    /// </summary>
    public class DeviceControl : Item
    {
        public DeviceDef def;
        /// <summary>
        /// Set by Init when the device supports the page; the Device toolbar shows only such pages.
        /// </summary>
        public bool isUse = false;
        /// <summary>
        /// "Poll now": the page tick returns at once while it is false, and Device adds parList to
        /// its own poll only while it is true.
        /// </summary>
        public bool ready = false;
        /// <summary>
        /// Parameters the page wants polled online by the Device page (duplicates are dropped).
        /// </summary>
        public ParamList parList = new ParamList(true);
        /// <summary>
        /// The owning Device page; setting its Changing marks the tab as unsaved.
        /// </summary>
        protected Item device;

        public DeviceControl() : base()
        {
        }

        public virtual void Init()
        {
        }

        /// <summary>
        /// Stores the owner and the device, builds the page and starts its timer. The timer runs
        /// from here on (ticks return while not ready), so closing the tab does not wait for it.
        /// </summary>
        public void SetDeviceDef(Item device, DeviceDef def)
        {
            this.device = device;
            this.def = def;
            Init();
            dispatcherTimer.Start();
        }

        public void SetState(bool run, bool active)
        {
            Run = run;
            Active = active;
            ChangeState();
        }

        public override void ChangeState()
        {
            ready = Run && Active && isUse;
        }
    }
}
