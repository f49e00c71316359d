/*
 * Encodes an event as a version, the event type, the time, a presence bit mask, then only the
 * values whose bits are set, and finally an optional list of typed parameters. The mask lets each
 * optional ID be left out entirely, and the setter walks the same bits in the same order to find
 * each value. Parameter bodies are handled by Parameter.write and Parameter.read on instances made
 * per type by Parameter.createInstance.
 */
using rallavio;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace rallavio.aip
{
	/// <summary>
	/// Сообщение о событии
	/// </summary>
	public class Event : Message
	{
		private Dictionary<ParameterType, Parameter> _dicParameters;

		private const int _ncVersion = 1;

		public EventType Type { get; set; }
		public int? ObjectID { get; set; }
		public int? DeviceID { get; set; }
		public int? PartitionNo { get; set; }
		public int? ZoneNo { get; set; }

		public System.DateTime Time { get; set; }

		/// <summary>
		/// The dictionary is created on first access, so reading Parameters or serializing an event
		/// never sees null. It is keyed by type, so an event holds at most one parameter of each
		/// type.
		/// </summary>
		public IDictionary<ParameterType, Parameter> Parameters { get { return _dicParameters ?? (_dicParameters = new Dictionary<ParameterType, Parameter>()); } }

		public override byte[] Data
		{
			get
			{
				using (MemoryStream ms = new MemoryStream())
				{
					using (BinaryWriter bw = new BinaryWriter(ms))
					{
						rallavio.stream.writePacked(ms, _ncVersion);
						rallavio.stream.writePacked(ms, (ulong)Type);
						rallavio.stream.write(ms, Time);

						// Bit 0 is DeviceID, bit 1 PartitionNo, bit 2 ObjectID, bit 3 ZoneNo and
						// bit 4 the parameter list. For example, DeviceID 5 and ZoneNo 2 with
						// nothing else give 1 | 8 = 9, followed by 5 and then 2.
						ulong flags =
								(DeviceID.HasValue ? 1UL << 0 : 0) |
								(PartitionNo.HasValue ? 1UL << 1 : 0) |
								(ObjectID.HasValue ? 1UL << 2 : 0) |
								(ZoneNo.HasValue ? 1UL << 3 : 0) |
								(Parameters.Any() ? 1UL << 4 : 0)
							;

						rallavio.stream.writePacked(ms, flags);

						// Values follow in bit order, and the setter reads them in exactly this
						// order, so a new field needs a new bit and a matching position on both
						// sides.
						if (DeviceID.HasValue)
							rallavio.stream.writePacked(ms, (ulong)DeviceID.Value);

						if (PartitionNo.HasValue)
							rallavio.stream.writePacked(ms, (ulong)PartitionNo.Value);

						if (ObjectID.HasValue)
							rallavio.stream.writePacked(ms, (ulong)ObjectID.Value);

						if (ZoneNo.HasValue)
							rallavio.stream.writePacked(ms, (ulong)ZoneNo.Value);

						if (Parameters.Any())
						{
							rallavio.stream.writePacked(ms, (ulong)Parameters.Count);
							foreach (Parameter p in Parameters.Values)
							{
								rallavio.stream.writePacked(ms, (ulong)p.Type);
								// The body is written through a BinaryWriter over the same stream,
								// directly after its packed type code.
								p.write(bw);
							}
						}
					}

					return ms.ToArray();
				}
			}

			set
			{
				using (MemoryStream ms = new MemoryStream(value))
				{
					using (BinaryReader br = new BinaryReader(ms))
					{
						int version = (int)rallavio.stream.readPacked(ms);

						if (version > _ncVersion)
							throw new VersionException(version, _ncVersion);

						Type = (EventType)(int)rallavio.stream.readPacked(ms);
						Time = rallavio.stream.readDateTime(ms);

						// Fields whose bit is clear are left untouched, so decoding into a fresh
						// instance leaves them null.
						ulong flags = rallavio.stream.readPacked(ms);

						if ((flags & (1UL << 0)) != 0)
							DeviceID = (int)rallavio.stream.readPacked(ms);

						if ((flags & (1UL << 1)) != 0)
							PartitionNo = (int)rallavio.stream.readPacked(ms);

						if ((flags & (1UL << 2)) != 0)
							ObjectID = (int)rallavio.stream.readPacked(ms);

						if ((flags & (1UL << 3)) != 0)
							ZoneNo = (int)rallavio.stream.readPacked(ms);

						if ((flags & (1UL << 4)) != 0)
						{
							int count = (int)rallavio.stream.readPacked(ms);
							for (; count > 0; count--)
							{
								ParameterType typ = (ParameterType)rallavio.stream.readPacked(ms);
								Parameter p = Parameter.createInstance(typ);
								// A body carries no length, so an unknown type ends the list: the
								// bodies after it cannot be found.
								if (p == null)
									break;
								else
								{
									p.read(br);
									// If a type repeats, the later entry replaces the earlier one.
									Parameters[typ] = p;
								}
							}
						}
					}
				}
			}
		}

		public Event(MessageID id_) : base(id_)
		{
		}
	}

}
