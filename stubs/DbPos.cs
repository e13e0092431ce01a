// Stands in for the host program's row position type (the host program is not available here).
// Holds only what the gateway calls: it keeps a copy of the position's bytes, hands out copies, zeroes and compares them.
using System;

namespace com.magicsoftware.gatewaytypes.data
{
	public class DbPos : IEquatable<DbPos>
	{
		private byte[] buf;

		// alloc: start with an empty buffer (Get returns no bytes); otherwise with none (Get returns null until Set)
		public DbPos(bool alloc)
		{
			buf = alloc ? new byte[0] : null;
		}

		// no position: no bytes, or all bytes zero
		public bool IsZero
		{
			get
			{
				if (buf == null)
					return true;
				foreach (byte b in buf)
					if (b != 0)
						return false;
				return true;
			}
		}

		// a copy of the position's bytes
		public byte[] Get()
		{
			return buf == null ? null : (byte[])buf.Clone();
		}

		// keeps a copy of the bytes
		public void Set(byte[] bytes)
		{
			buf = bytes == null ? null : (byte[])bytes.Clone();
		}

		// zeroes the bytes, keeping their length
		public void SetZero()
		{
			if (buf != null)
				Array.Clear(buf, 0, buf.Length);
		}

		// the same bytes (no bytes and an empty buffer are the same)
		public bool Equals(DbPos other)
		{
			if (other == null)
				return false;
			byte[] a = buf ?? new byte[0];
			byte[] b = other.buf ?? new byte[0];
			return a.AsSpan().SequenceEqual(b);
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as DbPos);
		}

		public override int GetHashCode()
		{
			HashCode hash = new HashCode();
			if (buf != null)
				hash.AddBytes(buf);
			return hash.ToHashCode();
		}
	}
}
