using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using FTD2XX_NET;

namespace ALVOTOR.Communication
{
	/// <summary>
	/// FTDI USB-serial adapter driving the RS-485 bus. One instance per serial number is shared by
	/// every device on that bus: Create counts the users and opens on the first, Destroy closes
	/// after the last, so a port already in use keeps its baud rate.
	/// </summary>
	public class FtdiPort : FTDI, ISerialPort
	{
		/// <summary>
		/// Ports that have been created and not yet destroyed by all their users.
		/// </summary>
		static List<FtdiPort> Opened = new List<FtdiPort>();

		/// <summary>
		/// Every port made in this run, by serial number: callers compare port objects, so an
		/// adapter keeps one port after it was closed.
		/// </summary>
		static Dictionary<string, FtdiPort> All = new Dictionary<string, FtdiPort>();

		/// <summary>
		/// Adapters found by the last GetAvailables, without the "All" entry.
		/// </summary>
		public static ObservableCollection<ComPort> Available { get; } = new ObservableCollection<ComPort>();

		// Silence on the line after the last received byte ends a frame (more than the adapter's 16 ms latency timer)
		const int FrameGap = 20;

		string sn;
		string com;
		uint baud;
		uint timeout = 256;
		byte stopBits = FT_STOP_BITS.FT_STOP_BITS_2;
		int count = 0;
		// Line of the last user that joined the open port (a device found or opened on it); the
		// port gets it back when its last user leaves, so a search or flash that set other rates
		// leaves the devices' line for the next open.
		uint usedBaud, usedTimeout;
		byte usedStopBits;

		FtdiPort(string sn, uint baud)
		{
			this.sn = sn;
			this.baud = baud;
			com = "";
			foreach (ComPort p in Available)
				if (p.SN == sn) com = p.Name;
		}

		/// <summary>
		/// task generic
		/// </summary>
		public Task<bool> WorkTask { get; set; }

		/// <summary>
		/// The shared port of an adapter, the same object for the whole run: its baud rate stays,
		/// a port made now opens at baud.
		/// </summary>
		public static FtdiPort GetPortBySN(string sn, uint baud)
		{
			lock (Opened)
			{
				FtdiPort p;
				if (!All.TryGetValue(sn, out p))
					All.Add(sn, p = new FtdiPort(sn, baud));
				return p;
			}
		}

		/// <summary>
		/// Refreshes list in place (and Available) with the adapters now plugged in. Entries keep
		/// their objects while the adapter stays; addAll puts the "All" entry first. Throws when the
		/// driver cannot list the adapters.
		/// </summary>
		public static void GetAvailables(ObservableCollection<ComPort> list, bool addAll)
		{
			FTDI ftdi = new FTDI();
			uint n = 0;
			if (ftdi.GetNumberOfDevices(ref n) != FT_STATUS.FT_OK)
				throw new InvalidOperationException("FTDI: GetNumberOfDevices");
			FT_DEVICE_INFO_NODE[] nodes = new FT_DEVICE_INFO_NODE[n];
			if (n > 0 && ftdi.GetDeviceList(nodes) != FT_STATUS.FT_OK)
				throw new InvalidOperationException("FTDI: GetDeviceList");

			List<ComPort> found = new List<ComPort>();
			foreach (FT_DEVICE_INFO_NODE node in nodes)
			{
				if (node == null || string.IsNullOrEmpty(node.SerialNumber)) continue;
				string name = null;
				lock (Opened)
				{
					foreach (FtdiPort p in Opened)
						if (p.sn == node.SerialNumber && p.com != "")
							name = p.com;
				}
				// The driver gives the COM name only for an open adapter
				if (name == null)
				{
					FTDI tmp = new FTDI();
					if (tmp.OpenBySerialNumber(node.SerialNumber) != FT_STATUS.FT_OK) continue;
					tmp.GetCOMPort(out name);
					tmp.Close();
				}
				if (string.IsNullOrEmpty(name)) continue;
				found.Add(new ComPort(name, node.SerialNumber));
			}
			Refresh(Available, found);
			if (addAll)
				found.Insert(0, new ComPort("All", "All"));
			Refresh(list, found);
		}

		/// <summary>
		/// Mark and sweep: entries not found again are removed, new ones are inserted in port order.
		/// </summary>
		static void Refresh(ObservableCollection<ComPort> list, List<ComPort> found)
		{
			foreach (ComPort p in list)
				p.use = false;
			foreach (ComPort f in found)
			{
				ComPort old = null;
				foreach (ComPort p in list)
					if (p.Equals(f)) old = p;
				if (old != null)
				{
					old.Name = f.Name;
					old.use = true;
					continue;
				}
				int i = 0;
				while (i < list.Count && (list[i].SN == "All" || (f.SN != "All" && list[i].CompareTo(f) < 0))) i++;
				list.Insert(i, new ComPort(f.Name, f.SN));
			}
			for (int i = list.Count - 1; i >= 0; i--)
				if (!list[i].use) list.RemoveAt(i);
		}

		/// <summary>
		/// Details of every port this program holds; closing (the diagnostics page closes) only clears.
		/// </summary>
		public static void GetOpened(ObservableCollection<ComPortDetail> list, bool closing)
		{
			list.Clear();
			if (closing) return;
			List<FtdiPort> ports;
			lock (Opened) ports = new List<FtdiPort>(Opened);
			foreach (FtdiPort p in ports)
				list.Add(new ComPortDetail(p));
		}

		/// <summary>
		/// A user joins; the adapter is opened (again, if it was closed under it) with the baud rate,
		/// stop bits and timeout last set. Only a successful call counts.
		/// </summary>
		public bool Create()
		{
			lock (Opened)
			{
				if (!IsOpen)
				{
					if (OpenBySerialNumber(sn) != FT_STATUS.FT_OK) return false;
					string name;
					if (GetCOMPort(out name) == FT_STATUS.FT_OK) com = name;
					if (!ApplyLine())
					{
						Close();
						return false;
					}
				}
				if (count == 0)
					Opened.Add(this);
				else
				{
					usedBaud = baud;
					usedTimeout = timeout;
					usedStopBits = stopBits;
				}
				count++;
				return true;
			}
		}

		public void Destroy()
		{
			lock (Opened)
			{
				if (count == 0) return;
				count--;
				if (count == 0)
				{
					if (IsOpen) Close();
					Opened.Remove(this);
					if (usedBaud != 0)
						SetBaudRate(usedBaud, usedTimeout, usedStopBits);
				}
			}
		}

		bool ApplyLine()
		{
			if (SetBaudRate(baud) != FT_STATUS.FT_OK) return false;
			if (SetDataCharacteristics(FT_DATA_BITS.FT_BITS_8, stopBits, FT_PARITY.FT_PARITY_NONE) != FT_STATUS.FT_OK) return false;
			return SetTimeouts(timeout, timeout) == FT_STATUS.FT_OK;
		}

		public uint GetBaudRate()
		{
			return baud;
		}

		/// <summary>
		/// Baud rate, reply timeout in ms and stop bits (FT_STOP_BITS: 0 one, 2 two) of the line;
		/// kept for the next open when the port is closed.
		/// </summary>
		public bool SetBaudRate(uint baud, uint timeout, byte stopBits)
		{
			this.baud = baud;
			this.timeout = timeout;
			this.stopBits = stopBits;
			if (!IsOpen) return true;
			return ApplyLine();
		}

		/// <summary>
		/// The pages give mode 0 with their CBUS pin patterns, but in the driver mode 0 resets the
		/// bit mode and ignores the mask, so those patterns are sent in CBUS bit-bang mode.
		/// </summary>
		public new FT_STATUS SetBitMode(byte mask, byte mode)
		{
			return base.SetBitMode(mask, mode == FT_BIT_MODES.FT_BIT_MODE_RESET ? FT_BIT_MODES.FT_BIT_MODE_CBUS_BITBANG : mode);
		}

		public bool Purge()
		{
			return Purge(FT_PURGE.FT_PURGE_RX | FT_PURGE.FT_PURGE_TX) == FT_STATUS.FT_OK;
		}

		public string GetConnectionName()
		{
			return com.ToUpper();
		}

		public string GetConnectionFull()
		{
			return com.ToUpper() + " (" + sn + ")";
		}

		/// <summary>
		/// Writes write and, when a reply is expected, reads back the echo of the bus (only its first
		/// byte is compared), then the reply: up to read.Length bytes within the timeout, ended early
		/// by a pause on the line. readCount = 0 means no reply.
		/// </summary>
		public bool WriteReadMB(byte[] write, byte[] read, ref uint readCount)
		{
			readCount = 0;
			if (Purge(FT_PURGE.FT_PURGE_RX | FT_PURGE.FT_PURGE_TX) != FT_STATUS.FT_OK) return false;
			uint n = 0;
			if (Write(write, write.Length, ref n) != FT_STATUS.FT_OK || n != write.Length) return false;
			if (read == null || read.Length == 0) return true;

			byte[] echo = new byte[write.Length];
			if (Read(echo, (uint)echo.Length, ref n) != FT_STATUS.FT_OK || n != echo.Length || echo[0] != write[0])
				return false;

			Stopwatch sw = Stopwatch.StartNew();
			long last = 0;
			while (readCount < read.Length)
			{
				uint avail = 0;
				if (GetRxBytesAvailable(ref avail) != FT_STATUS.FT_OK) return false;
				if (avail > 0)
				{
					byte[] buf = new byte[Math.Min(avail, (uint)read.Length - readCount)];
					if (Read(buf, (uint)buf.Length, ref n) != FT_STATUS.FT_OK) return false;
					Array.Copy(buf, 0, read, readCount, n);
					readCount += n;
					last = sw.ElapsedMilliseconds;
					continue;
				}
				if (readCount > 0 ? sw.ElapsedMilliseconds - last > FrameGap : sw.ElapsedMilliseconds > timeout)
					break;
				Thread.Sleep(1);
			}
			return true;
		}

		public bool WriteByteEcho(byte data)
		{
			uint n = 0;
			byte[] b = new byte[] { data };
			if (Write(b, 1, ref n) != FT_STATUS.FT_OK || n != 1) return false;
			b[0] = (byte)~data;
			if (Read(b, 1, ref n) != FT_STATUS.FT_OK || n != 1) return false;
			return b[0] == data;
		}

		/// <summary>
		/// Sends data byte by byte, each checked against its echo (the ROM boot loader of the CPU
		/// echoes every byte). Progress goes from prog.GetValue(0) to prog.GetValue(1); prog.cancel
		/// stops the transfer with false.
		/// </summary>
		public Task<bool> WriteBytesEcho(byte[] data, ProgressValue prog)
		{
			var save = WorkTask;
			WorkTask = Task.Run(() =>
			{
				if (save != null) save.Wait();
				if (Purge(FT_PURGE.FT_PURGE_RX | FT_PURGE.FT_PURGE_TX) != FT_STATUS.FT_OK) return false;
				int step = Math.Max(1, data.Length / 100);
				for (int i = 0; i < data.Length; i++)
				{
					if (prog != null && prog.cancel) return false;
					if (!WriteByteEcho(data[i])) return false;
					if (prog != null && ((i + 1) % step == 0 || i + 1 == data.Length))
						prog.progress.Report(prog.GetValue((i + 1) / (double)data.Length));
				}
				return true;
			});
			return WorkTask;
		}
	}
}
