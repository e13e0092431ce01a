// Stands in for the host program's row position type (the host program is not available here).
// Holds only what the gateway calls: it keeps a copy of the position's bytes, hands out copies, zeroes and compares them.
using System;

namespace com.magicsoftware.gatewaytypes.data
{
	public class DbPos
	{
		private byte[] buf;

		// starts with an empty buffer (Get returns no bytes); the host and the gateway create it with alloc true
		public DbPos(bool alloc)
		{
			buf = new byte[0];
		}

		// no position: no bytes, or all bytes zero
		public bool IsZero
		{
			get
			{
				foreach (byte b in buf)
					if (b != 0)
						return false;
				return true;
			}
		}

		// a copy of the position's bytes
		public byte[] Get()
		{
			return (byte[])buf.Clone();
		}

		// keeps a copy of the bytes
		public void Set(byte[] bytes)
		{
			buf = (byte[])bytes.Clone();
		}

		// zeroes the bytes, keeping their length
		public void SetZero()
		{
			Array.Clear(buf, 0, buf.Length);
		}

		// the same bytes
		public bool Equals(DbPos other)
		{
			if (other == null)
				return false;
			return buf.AsSpan().SequenceEqual(other.buf);
		}
	}
}
