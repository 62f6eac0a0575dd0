/*
 * Maps connection-type names to CONNECT_TYPE values and each type to display text looked up
 * through ToolFuncs.GetText. It also gives a base connection whose Create and Destroy do nothing
 * and succeed, plus a WorkTask slot for pending work.
 */
using System.Threading.Tasks;

using ALVOTOR.Tools;

namespace ALVOTOR.Communication
{
	public class Connection
	{
		/// <summary>
		/// The trimmed text must equal a member name exactly, case included; "TCP" gives TCP and
		/// true, while "tcp" gives COM and false, so the return value, not eType, tells whether it
		/// matched.
		/// </summary>
		public static bool GetConnectType(string sType, out CONNECT_TYPE eType)
		{
			// sType must not be null, as Trim is called on it directly.
			sType = sType.Trim();
            foreach (CONNECT_TYPE a in System.Enum.GetValues(typeof(CONNECT_TYPE)))
            {
                if (System.Enum.GetName(typeof(CONNECT_TYPE), a) == sType)
                {
                    eType = a;
                    return true;
                }
            }
			eType = CONNECT_TYPE.COM;
			return false;
		}

		public static string GetConnectName(CONNECT_TYPE type)
		{
			// Any type other than these four falls through to the "NoUse" text.
			if (type == CONNECT_TYPE.CSV)      return ToolFuncs.GetText("CSVFile");
			else if (type == CONNECT_TYPE.COM) return ToolFuncs.GetText("COMPort");
			else if (type == CONNECT_TYPE.PLC) return ToolFuncs.GetText("PLCS7");
			else if (type == CONNECT_TYPE.TCP) return ToolFuncs.GetText("TCP");
			else                               return ToolFuncs.GetText("NoUse");
		}

        // task generic
        public Task<bool> WorkTask { get; set; } = null;

        public Connection()
		{
        }

		/// <summary>
		/// The base has nothing to open or release, so both hooks report success; derived classes
		/// override them.
		/// </summary>
		public virtual bool Create()
		{
			return true;
		}
		
		public virtual bool Destroy()
		{
			return true;
		}

	}
}
