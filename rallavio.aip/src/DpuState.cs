/*
 * Serializes a DPU state update as a version, one flags byte, the DPU ID and the state time, and
 * the setter reads them back in that order, decoding IsActive from the flags byte. The copy
 * constructor takes the three payload fields from another instance.
 */
using System.IO;
using System.Linq;

namespace rallavio.aip
{
	/// <summary>
	/// Обновление состояния DPU
	/// </summary>
	public class DpuState : Message
	{
		/// <summary>
		/// These are the bits of the byte written after the version. Only bit 0 is used, so the
		/// byte is 1 for an active DPU and 0 otherwise.
		/// </summary>
		[System.Flags]
		enum Flags : byte
		{
			/// <summary>
			/// Активен ли данный DPU
			/// </summary>
			IsActive = 1,
		}

		private const int _ncVersion = 1;

		public int DpuID { get; set; }
		public System.DateTime TimeState { get; set; }
		public bool IsActive { get; set; }

		public override byte[] Data
		{
			get
			{
				using (MemoryStream ms = new MemoryStream())
				{
					rallavio.stream.writePacked(ms, _ncVersion);
					Flags flags = IsActive ? Flags.IsActive : 0;
					ms.WriteByte((byte)flags);

					rallavio.stream.writePacked(ms, (ulong)DpuID);
					rallavio.stream.write(ms, TimeState);

					// ToArray still returns the contents after the MemoryStream is closed.
					ms.Close();
					return ms.ToArray();
				}
			}

			set
			{
				using (MemoryStream ms = new MemoryStream(value))
				{
					int version = (int)rallavio.stream.readPacked(ms);
					if (version > _ncVersion)
						throw new VersionException(version, _ncVersion);

					Flags flags = (Flags)ms.ReadByte();

					DpuID = (int)rallavio.stream.readPacked(ms);
					IsActive = flags.HasFlag(Flags.IsActive);
					TimeState = rallavio.stream.readDateTime(ms);
				}
			}
		}

		public DpuState()
		{ }

		public DpuState(MessageID id_) : base(id_)
		{ }

		/// <summary>
		/// Copies only DpuID, IsActive and TimeState; the base Message part comes from its default
		/// constructor.
		/// </summary>
		public DpuState(DpuState state_)
		{
			DpuID = state_.DpuID;
			IsActive = state_.IsActive;
			TimeState = state_.TimeState;
		}
	}
}
