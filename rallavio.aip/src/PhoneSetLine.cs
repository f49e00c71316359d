/*
 * Serializes a list of phone lines with the AddLine flag as a version, the boolean, a line count
 * and each line string, and the setter reads the same sequence back.
 */
using System.Collections.Generic;
using System.IO;

namespace rallavio.aip
{
	/// <summary>
	/// Отображение новых линий на местах, чтобы диспетчер мог у них сразу взять/сбросить
	/// </summary>
	public class PhoneSetLine : Message
	{
		private const int _ncVersion = 1;
	
		/// <summary>
		/// The list starts empty and cannot be reassigned from outside, so both the written count
		/// and the decoded lines go through this one list.
		/// </summary>
		public List<string> Lines { get; private set; } = new List<string>();
		public bool AddLine { get; set; }	

		public override byte[] Data
		{
			get
			{
				using (MemoryStream ms = new MemoryStream())
				{
					using (BinaryWriter bw = new BinaryWriter(ms))
					{
						rallavio.stream.writePacked(ms, _ncVersion);
						rallavio.stream.write(ms, (bool)AddLine);
						if(Lines!=null)
						{
							rallavio.stream.writePacked(ms, (ulong)Lines.Count);
							foreach (var item in Lines)
							{
								rallavio.stream.write(ms, item);
							}
						}
						else
							rallavio.stream.writePacked(ms, (ulong)Lines.Count);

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

						// The flag is read before the count, matching the write order.
						AddLine = rallavio.stream.readBoolean(ms); 
						int n = (int)rallavio.stream.readPacked(ms);

						// Lines are appended, not replaced, so decoding into an instance that
						// already holds lines keeps them ahead of the new ones.
						while (n-- > 0)
							Lines.Add(rallavio.stream.readString(ms));
					}
				}
			}
		}

		public PhoneSetLine()
		{ }

		public PhoneSetLine(MessageID id_) : base(id_)
		{ }
	}


}
