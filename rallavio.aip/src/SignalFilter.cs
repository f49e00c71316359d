/*
 * Encodes a timed signal suppression for a device. The device ID and the set and cancel times are
 * mandatory, and optional fields are marked present by bits in one packed integer that also
 * carries the Options value. The setter reads the mask, restores Options from its upper bits,
 * reads each present field in bit order, and then forces the TTL mode option to match whether a
 * TTL was sent. Till and IsActive are derived from TimeCancel, Options and CancelReason, and the
 * copy constructor clones through the payload.
 */
using System;
using System.IO;

namespace rallavio.aip
{
	/// <summary>
	/// Описывает отключение на заданное время
	/// </summary>
	public class SignalFilter : Message
	{
		/// <summary>
		/// Bits 0 to 8 mark optional fields present in the payload, and Options occupies bit 9
		/// upward, so adding a presence flag above bit 8 would collide with Options unless Options
		/// is moved.
		/// </summary>
		[Flags]
		enum Flags : int
		{
			FilterID = 1 << 0,
			ZoneNo = 1 << 1,
			SignalID = 1 << 2,
			CancelReason = 1 << 3,
			UserID = 1 << 4,
			Remark = 1 << 5,
			EventID = 1 << 6,
			TTL = 1 << 7,
			CaseID = 1 << 8,
		}

		private const int _ncVersion = 1;
		
		public long? FilterID { get; set; }

		public int DeviceID { get; set; }
		public int? ZoneNo { get; set; }
		public int? DeviceTypeSignalID { get; set; }
		public int? EventID { get; set; }

		public System.DateTime TimeSet { get; set; }
		public System.DateTime TimeCancel { get; set; }
		public TimeSpan? TTL { get; set; }
		/// <summary>
		/// In TTL mode Till is null; otherwise it returns TimeCancel. Setting a date clears TTL
		/// mode and stores the date in TimeCancel, while setting null only turns TTL mode on and
		/// leaves TimeCancel and TTL as they were.
		/// </summary>
		public DateTime? Till { get => Options.HasFlag(SignalFilterOptions.TTLMode) ? null :(DateTime?)TimeCancel; set {
				if (value.HasValue)
				{
					Options = (Options & ~SignalFilterOptions.TTLMode);
					TimeCancel = value.Value;
				}
				else
					Options |= SignalFilterOptions.TTLMode;
			} }

		/// <summary>
		/// Причина отмены. Если не указана - отмены нет
		/// </summary>
		public SignalFilterCancelReason? CancelReason { get; set; }
		public SignalFilterOptions Options { get; set; }

		public int? UserID { get; set; }
		public string Remark { get; set; }
		public long? CaseID { get; set; }

		public override byte[] Data
		{
			get
			{
				using (MemoryStream ms = new MemoryStream())
				{
							   rallavio.stream.writePacked(ms, _ncVersion);
					
					// A Remark that is null, empty or only whitespace gets no bit and is not sent,
					// so it reads back as null.
					Flags flags = (FilterID.HasValue ? Flags.FilterID : 0) |
						(ZoneNo.HasValue ? Flags.ZoneNo : 0) |
						(DeviceTypeSignalID.HasValue ? Flags.SignalID : 0) |
						(CancelReason.HasValue ? Flags.CancelReason : 0) |
						(UserID.HasValue ? Flags.UserID : 0) |
						(!string.IsNullOrWhiteSpace(Remark) ? Flags.Remark : 0) |
						(EventID.HasValue ? Flags.EventID : 0) |
						(TTL.HasValue ? Flags.TTL : 0) |
						(CaseID.HasValue ? Flags.CaseID : 0);

					
					// Options is packed above the nine presence bits. For example, ZoneNo and
					// UserID give 2 | 16 = 18, and an Options value of 3 adds 3 << 9 = 1536, so
					// 1554 is written.
					flags = flags | (Flags)((int)Options << 9);
					
					rallavio.stream.writePacked(ms, (ulong)flags);
					
					rallavio.stream.writePacked(ms, (ulong)DeviceID);

					rallavio.stream.write(ms, TimeSet);
					rallavio.stream.write(ms, TimeCancel);

					if (flags.HasFlag(Flags.FilterID))
						rallavio.stream.writePacked(ms, (ulong)FilterID.Value);

					if (flags.HasFlag(Flags.ZoneNo))
						rallavio.stream.writePacked(ms, (ulong)ZoneNo.Value);

					if (flags.HasFlag(Flags.SignalID))
						rallavio.stream.writePacked(ms, (ulong)DeviceTypeSignalID.Value);

					if (flags.HasFlag(Flags.CancelReason))
						rallavio.stream.writePacked(ms, (ulong)CancelReason.Value);

					if (flags.HasFlag(Flags.UserID))
						rallavio.stream.writePacked(ms, (ulong)UserID.Value);

					if (flags.HasFlag(Flags.Remark))
						rallavio.stream.write(ms, Remark);

					if (flags.HasFlag(Flags.EventID))
						rallavio.stream.writePacked(ms, (ulong)EventID.Value);

					// TTL is sent as whole seconds, so a TTL of 90.7 seconds is written as 90 and
					// reads back as 90 seconds.
					if (flags.HasFlag(Flags.TTL))
						rallavio.stream.writePacked(ms, (ulong)TTL.Value.TotalSeconds);

					if (flags.HasFlag(Flags.CaseID))
						rallavio.stream.writePacked(ms, (ulong)CaseID.Value);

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

					Flags flags = (Flags)rallavio.stream.readPacked(ms);

					DeviceID = (int)rallavio.stream.readPacked(ms);
					TimeSet = rallavio.stream.readDateTime(ms);
					TimeCancel = rallavio.stream.readDateTime(ms);
					// This restores Options from the bits above the presence flags, and the TTL
					// mode option is overwritten again at the end of the setter.
					Options = (SignalFilterOptions)((int)flags >> 9);

					FilterID = flags.HasFlag(Flags.FilterID) ? (long?)rallavio.stream.readPacked(ms) : null;
					ZoneNo = flags.HasFlag(Flags.ZoneNo) ? (int?)rallavio.stream.readPacked(ms) : null;
					DeviceTypeSignalID = flags.HasFlag(Flags.SignalID) ? (int?)rallavio.stream.readPacked(ms) : null;
					CancelReason = flags.HasFlag(Flags.CancelReason) ? (SignalFilterCancelReason?)rallavio.stream.readPacked(ms) : null;
					UserID = flags.HasFlag(Flags.UserID) ? (int?)rallavio.stream.readPacked(ms) : null;
					Remark = flags.HasFlag(Flags.Remark) ? rallavio.stream.readString(ms) : null;
					EventID = flags.HasFlag(Flags.EventID) ? (int?)rallavio.stream.readPacked(ms) : null;
					TTL = flags.HasFlag(Flags.TTL) ? (TimeSpan?)TimeSpan.FromSeconds((int)rallavio.stream.readPacked(ms)) : null;
					CaseID = flags.HasFlag(Flags.CaseID) ? (long?)rallavio.stream.readPacked(ms) : null;
					
					// After decoding, the TTL mode option always matches whether TTL is present,
					// whatever Options bit was sent.
					if (!TTL.HasValue)
						Options &= ~SignalFilterOptions.TTLMode;
					else
						Options |= SignalFilterOptions.TTLMode;
				}
			}
		}

		/// <summary>
		/// A filter is active only when it has no cancel reason and the current UTC time lies
		/// strictly between TimeSet and TimeCancel, so both times are compared as UTC.
		/// </summary>
		public bool IsActive => !CancelReason.HasValue && TimeCancel > DateTime.UtcNow && TimeSet < DateTime.UtcNow;

		public SignalFilter()
		{ }

		public SignalFilter(MessageID id_) : base(id_)
		{ }

		/// <summary>
		/// Clones through a full write and read, so the copy gets exactly the serialized fields,
		/// including the TTL mode adjustment made on read.
		/// </summary>
		public SignalFilter(SignalFilter filter_)
		{
			Data = filter_.Data;
		}
	}

	
}
